/*
 * Builds a manifest of usable video files found in a "Vendor Media" folder on the desktop and
 * saves it as a hidden XML file beside the executable. ScanVendorMediaFolder checks each top-level
 * file in that folder: a file with an accepted extension whose dimensions pass VideoReader's
 * aspect-ratio test becomes an add_video fragment, and every decision is written to vmLog.log in
 * the application folder. The fragments are built in memory, then compared with the saved
 * manifest, and the file is rewritten only when the hash codes differ. Two static flags are shared
 * with other classes: ScanRequired starts true and is cleared once a scan has built its XML, and
 * VendorMediaFolderUpdated tells whether the latest scan replaced the manifest.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Xml;
using Priridex.Logging;
using System.Drawing;
using Priridex.FileHandling;

namespace Priridex.UserContent
{
    public static class VendorMedia
    {
        //To ensure that we don't need to scan the Vendor Media folder every single update loop
        //a flag is set during the startup to indicate if a scan is required
        public static bool VendorMediaFolderUpdated { get; set; }
        //This flag can be set externally (from other classes) to indicate that when the next check
        //for updates is done, the vendor media folder should be scanned
        public static bool ScanRequired { get; set; }

        /// <summary>
        /// Reading this property can create the folder as a side effect, each time it is found
        /// missing; if creation fails, this is logged and the path is still returned.
        /// </summary>
        public static string VendorMediaDirectory
        {
            get
            {
                string storageDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Vendor Media");

                if (!Directory.Exists(storageDir))
                {
                    try
                    {
                        Directory.CreateDirectory(storageDir);
                    }
                    catch
                    {
                        LogManager.Log(LoggingLevel.LOG_INFO, "Unable to create Vendor media Folder");
                    }
                }

                return storageDir;
            }
        }

        public static string VendorMediaManifestFile
        {
            get
            {
                // Placed beside the executing assembly's file, not under
                // AppController.ApplicationFolder, which the scan log uses.
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "VmManifest.xml");
            }
        }

        /// <summary>
        /// Runs before first use, so the first check after startup always asks for a scan and
        /// reports no update yet.
        /// </summary>
        static VendorMedia()
        {
            VendorMediaFolderUpdated = false;
            ScanRequired = true;
        }

        public static void ScanVendorMediaFolder()
        {
            // The VendorMediaDirectory getter has just tried to create the folder, so this branch
            // runs only when that failed; the manifest is then deleted and both flags stay as they
            // were, so ScanRequired remains set.
            if (!Directory.Exists(VendorMediaDirectory))
            {
                if (File.Exists(VendorMediaManifestFile))
                {
                    try
                    {
                        File.Delete(VendorMediaManifestFile);
                    }
                    catch
                    {
                        LogManager.Log(LoggingLevel.LOG_INFO, "Unable to delete Vendor Media manifest XML");
                    }
                }
                return;
            }

            DirectoryInfo dInfo = new DirectoryInfo(VendorMediaDirectory);
            // GetFiles lists only the top level, so videos in subfolders never reach the manifest.
            FileInfo[] fileNames = dInfo.GetFiles();

            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.Indent = false;
            xmlSettings.IndentChars = "\t";
            xmlSettings.Encoding = Encoding.UTF8;
            xmlSettings.NewLineChars = Environment.NewLine;
            // Fragment conformance allows several add_video elements at top level with no
            // enclosing root; with Indent off, the entries are written one after another without
            // line breaks.
            xmlSettings.ConformanceLevel = ConformanceLevel.Fragment;

            // Not disposed here because the StreamReader below takes it over and closes it when
            // its using block ends.
            MemoryStream ms = new MemoryStream();

            // File.CreateText overwrites the log, so it only ever holds the most recent scan.
            using (TextWriter logWriter = File.CreateText(Path.Combine(AppController.ApplicationFolder, "vmLog.log")))
            using (XmlWriter xmlwriter = XmlWriter.Create(ms, xmlSettings))
            {
                bool haveEntries = false;

                logWriter.WriteLine("Last Check for Vendor Media: " + DateTime.Now.ToString());
                logWriter.WriteLine(fileNames.Length.ToString() + " Files detected in the Vendor Media Directory");
                logWriter.WriteLine();

                foreach (FileInfo fInfo in fileNames)
                {
                    logWriter.WriteLine();
                    logWriter.WriteLine("Testing File: " + fInfo.Name);

                    // The comparison is exact and case-sensitive, so "clip.AVI" or "clip.Mp4"
                    // fails the extension test and is only logged.
                    if ((fInfo.Extension == ".avi") || (fInfo.Extension == ".wmv") || (fInfo.Extension == ".mp4") || (fInfo.Extension == ".m4v") || (fInfo.Extension == ".mov"))
                    {
                        logWriter.WriteLine(" - Extension: Success");

                        Rectangle videoDimensions = VideoReader.GetVideoDimensions(fInfo.FullName);
                        logWriter.WriteLine(" - Dimensions: " + videoDimensions.Width.ToString() + "x" + videoDimensions.Height.ToString());

                        LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Found a video with extension: " + fInfo.Extension);
                        // A file that fails this test is logged as a warning and left out of the
                        // manifest.
                        if (VideoReader.IsAspectRatioValid(videoDimensions))
                        {
                            logWriter.WriteLine(" - Aspect Ratio: Success");

                            logWriter.WriteLine(" - File added to VM Cache");

                            // Each entry holds file_name, file_location and file_type, an event of
                            // "created", and video_dimensions with height before width.
                            xmlwriter.WriteStartElement("add_video");
                            xmlwriter.WriteStartElement("file_name");
                            xmlwriter.WriteString(fInfo.Name);
                            xmlwriter.WriteEndElement();
                            xmlwriter.WriteStartElement("file_location");
                            xmlwriter.WriteString(fInfo.DirectoryName);
                            xmlwriter.WriteEndElement();
                            xmlwriter.WriteStartElement("file_type");
                            xmlwriter.WriteString(fInfo.Extension);
                            xmlwriter.WriteEndElement();
                            xmlwriter.WriteStartElement("event");
                            xmlwriter.WriteString("created");
                            xmlwriter.WriteEndElement();
                            xmlwriter.WriteStartElement("video_dimensions");
                            xmlwriter.WriteStartElement("height");
                            xmlwriter.WriteString(videoDimensions.Height.ToString());
                            xmlwriter.WriteEndElement();
                            xmlwriter.WriteStartElement("width");
                            xmlwriter.WriteString(videoDimensions.Width.ToString());
                            xmlwriter.WriteEndElement();
                            xmlwriter.WriteEndElement();
                            xmlwriter.WriteEndElement();

                            LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Media added to Vendor Media Manifest: " + fInfo.Name);

                            haveEntries = true;
                        }
                        else
                        {
                            logWriter.WriteLine(" - Aspect Ratio: Failure");
                            LogManager.Log(LoggingLevel.LOG_WARNING, "Aspect Ratio Incorrect. 16:9 Required: " + fInfo.FullName);
                        }
                    }
                    else logWriter.WriteLine(" - Extension: Failure: " + fInfo.Extension);
                }

                //Write a placeholder entry so the manifest is never empty
                if (!haveEntries)
                {
                    xmlwriter.WriteStartElement("add_video");
                    xmlwriter.WriteStartElement("file_name");
                    // Also written when the folder has files but none of them pass, because
                    // haveEntries is set only for accepted videos.
                    xmlwriter.WriteString("EMPTY_FOLDER");
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("file_location");
                    xmlwriter.WriteString("");
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("file_type");
                    xmlwriter.WriteString("");
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("event");
                    xmlwriter.WriteString("created");
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("video_dimensions");
                    xmlwriter.WriteStartElement("height");
                    xmlwriter.WriteString("0");
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("width");
                    xmlwriter.WriteString("0");
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteEndElement();
                }
            }

            // Cleared after the using blocks have disposed the XmlWriter, which flushes its
            // pending output into the memory stream.
            ScanRequired = false;

            string resultXml;

            // The writer left the stream position at the end; XmlWriterSettings.CloseOutput keeps
            // its default of false, so the stream is still open to rewind and read.
            ms.Seek(0, System.IO.SeekOrigin.Begin);
            resultXml = string.Empty;

            using (StreamReader reader = new StreamReader(ms))
            {
                resultXml = reader.ReadToEnd();
            }

            if (File.Exists(VendorMediaManifestFile))
            {
                //If the new generated XML is exactly the same as the one we have on the disk
                //just exit.
                if (resultXml.GetHashCode() == File.ReadAllText(VendorMediaManifestFile).GetHashCode())
                {
                    // Reports no change to callers and leaves the existing file and its attributes
                    // untouched.
                    VendorMediaFolderUpdated = false;
                    return;
                }

                try
                {
                    // Hidden is cleared first because File.WriteAllText throws
                    // UnauthorizedAccessException on an existing hidden file; if clearing fails,
                    // the error is ignored and the write below logs it.
                    File.SetAttributes(VendorMediaManifestFile, FileAttributes.Normal);
                }
                catch
                {
                }
            }

            try
            {

                File.WriteAllText(VendorMediaManifestFile, resultXml);
                // Hidden is set again after every successful write.
                File.SetAttributes(VendorMediaManifestFile, FileAttributes.Hidden);
            }
            catch (Exception ex)
            {
                LogManager.Log(LoggingLevel.LOG_WARNING, "Unable to write VM Manifest File: " + ex.Message);
            }

            // Reached after the catch as well, so the flag is true even when writing the manifest
            // failed.
            VendorMediaFolderUpdated = true;
        }

    }
}
