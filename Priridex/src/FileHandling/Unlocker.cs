/*
 * Runs the bundled Unlocker.exe on a path, choosing the x86 or x64 copy in the application folder
 * by OS bitness. It reports success only when the program exits with code 0; a null or empty name
 * returns false without running anything.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Resources;

using Microsoft.Win32;
using Priridex.Logging;

namespace Priridex.FileHandling
{
    public class Unlocker
    {
        public static bool UnlockObject(string objectName)
        {
            return UnlockObject(objectName, false);
        }

        public static bool UnlockObject(string objectName, bool listFileObject)
        {
            bool success = false;

            if (!string.IsNullOrEmpty(objectName))
            {
                // Forward slashes become backslashes and the path is quoted, so C:/m/a.opt becomes
                // "C:\m\a.opt" /S /O, with /L added for list-file objects.
                string strCommandLine = "\"" + objectName.Replace("/", "\\") + "\" ";

                // Clean up the file.
                if (listFileObject)
                {
                    strCommandLine += "/S /L /O";
                }
                else
                {
                    strCommandLine += "/S /O";
                }

                string strUnlocker = "x86\\Unlocker.exe";

                if (SystemServices.OS.Is64Bit)
                {
                    strUnlocker = "x64\\Unlocker.exe";
                }

                success = (FileHelperMethods.ExecuteCommand(Path.Combine(AppController.ApplicationFolder, strUnlocker), strCommandLine, LoggingLevel.LOG_IMPORTANT) == 0);
            }

            return success;
        }
    }
}
