/*
 * Lists the .smi files in the media folder, one full path per line, in smiFiles.list beside the
 * executable, then hands that list to Unlocker. Failures while building the list are only logged.
 */
using System;
using System.Text;
using System.IO;

using Priridex.Logging;
using Priridex.FileHandling;
using Priridex.Settings;

namespace Priridex.Controller
{
    public static class SamiHandler
    {
        public static void UnlockSamiFiles()
        {
            string smiListPath = System.Windows.Forms.Application.StartupPath + "\\smiFiles.list";
            //create list of smi files 
            try
            {
                //delete the list first if exists
                if (File.Exists(smiListPath))
                {
                    File.Delete(smiListPath);
                }
                using (StreamWriter smiList = new StreamWriter(smiListPath, false))
                {
                    // Only the top folder is searched; a relative MediaLocation resolves against
                    // the current directory.
                    string[] smiFiles = Directory.GetFiles(SettingsManager.Settings.GetString(ConfigProperties.MediaLocation), "*.smi", SearchOption.TopDirectoryOnly);
                    int k = smiFiles.Length;
                    // Paths are written last to first.
                    while (k-- > 0)
                    {
                        smiList.WriteLine(smiFiles[k]);
                    }
                    smiList.Flush();
                }

            }
            catch (Exception ex)
            {
                LogManager.Log(LoggingLevel.LOG_INFO, "Exception getting list of SAMI files : " + ex.Message);
            }
            // The unlock runs after an exception too, on whatever list was written.
            if (File.Exists(smiListPath) == true)
            {
                Unlocker.UnlockObject(smiListPath, true);
            }
        }
    }

}
