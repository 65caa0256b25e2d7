/*
 * Static file helpers: resolving a path against the application folder, moving a directory tree
 * with progress reports, counting the files in a tree, and creating an empty file. CountAll and
 * CopyAll go together: CountAll's count over all subfolders serves as the numFiles total when
 * CopyAll turns its running filesDone count into a percentage. CopyAll passes that count through
 * its recursion and returns it, so progress keeps climbing across subfolders.
 */
using System;
using System.IO;

using Priridex.Logging;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Priridex.UserContent
{
    public static class Files
    {

        public static string ResolveRelativePath(string relativePath)
        {
            // Path.Combine returns relativePath unchanged when it is rooted, and GetFullPath
            // collapses ".." parts; for example, an application folder of C:\App and "..\data"
            // give C:\data.
            return Path.GetFullPath(Path.Combine(AppController.ApplicationFolder, relativePath));
        }

        public static int CopyAll(DirectoryInfo source, DirectoryInfo target, int numFiles, BackgroundWorker bgWorker, int filesDone)
        {
            // Returns 0 here rather than the filesDone passed in, so a recursive caller would
            // restart its running count.
            if ((source == null) || (target == null) || (bgWorker == null)) return 0;

            // Local to each call, so every subfolder call starts again at -1 and reports its first
            // file even if the percentage has not risen.
            int perCentDone = -1;

            try
            {

                // Check if the target directory exists, if not, create it.
                if (Directory.Exists(target.FullName) == false)
                {
                    Directory.CreateDirectory(target.FullName);
                }

                // Copy each file into it's new directory.
                foreach (FileInfo fi in source.GetFiles())
                {
                    try
                    {
                        fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
                        // The source file is deleted only after the copy succeeds, so the net
                        // effect is a move; if the copy throws, the original stays, and if only
                        // the delete throws, the file ends up in both places and is logged as a
                        // failed copy.
                        fi.Delete();
                    }
                    catch (Exception)
                    {
                        LogManager.Log(LoggingLevel.LOG_INFO, "Copying file failed: " + fi.Name);
                    }
                    // Uses the count from before this file is added; with numFiles 200 and
                    // filesDone 50 it gives (100.0/200)*50 = 25, and a value is reported only when
                    // it is higher than the last one sent, clamped to the 0 to 100 range.
                    int perCent = (int)((100.00 / numFiles) * filesDone);
                    if (perCent > perCentDone)
                    {
                        perCentDone = Math.Min(perCent, 100);
                        perCentDone = Math.Max(perCentDone, 0);
                        bgWorker.ReportProgress(perCentDone);
                    }
                    filesDone++;
                }

                // Copy each subdirectory using recursion.
                foreach (DirectoryInfo sourceSubDir in source.GetDirectories())
                {
                    DirectoryInfo destinationSubDir = target.CreateSubdirectory(sourceSubDir.Name);
                    // The recursive call returns the updated running count, which replaces
                    // filesDone so later files keep counting from there.
                    filesDone = CopyAll(sourceSubDir, destinationSubDir, numFiles, bgWorker, filesDone);
                }
            }
            catch (IOException ex)
            {
                // Only IOException is caught at this level, so other exception types propagate to
                // the caller; after a caught error the count reached so far is still returned.
                LogManager.Log(LoggingLevel.LOG_INFO, "Coping file " + source.FullName + " to " + target.FullName + " failed: " + ex.Message);
            }
            return filesDone;

        }

        public static int CountAll(DirectoryInfo dir)
        {
            if (dir.Exists == false) return 0;

            // AllDirectories counts files in every nested folder, the same set CopyAll walks, so
            // the total matches its numFiles use.
            return dir.GetFiles("*.*", SearchOption.AllDirectories).Length;
        }

        public static void CreateEmptyFile(string fileName)
        {
            try
            {
                // File.Create makes the file or cuts an existing one to zero length, and the empty
                // using block closes it at once; the path is based on Application.StartupPath, and
                // any failure is swallowed without logging.
                using (FileStream fs = File.Create(Path.Combine(Application.StartupPath, fileName)))
                {
                }
            }
            catch
            {
            }
        }
    }
}
