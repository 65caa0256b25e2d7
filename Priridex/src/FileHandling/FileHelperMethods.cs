/*
 * Small static helpers for working with file names and for running an external program and logging
 * its exit code. The name helpers parse paths with FileInfo, so a path must be well-formed but the
 * file need not exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using Priridex.Logging;
using Priridex.SystemServices;

namespace Priridex.FileHandling
{
	/// <summary>
	/// Collection of helper functions.
	/// </summary>
	public class FileHelperMethods
	{
        public static string ProgramFilesFolderName
        {
            get
            {
                string strPFFolder = Environment.GetEnvironmentVariable("ProgramFiles");

                // On a 64-bit OS the 32-bit folder from ProgramFiles(x86) is returned; otherwise
                // ProgramFiles is used.
                if (OS.Is64Bit)
                {
                    strPFFolder = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                }

                return strPFFolder;
            }
        }

        public static string GetFileName(string fullName)
        {
            FileInfo file = new FileInfo(fullName);

            return file.Name;
        }

        public static string GetFileNameNoExt(string fullName)
        {
            FileInfo file = new FileInfo(fullName);

            // Cuts the extension's length off the end of the name: dir\clip.opt gives clip, and a
            // name with no extension stays whole.
            return file.Name.Substring(0, file.Name.Length - file.Extension.Length);
        }

        public static string GetFileExtension(string fullName)
        {
            FileInfo file = new FileInfo(fullName);

            return file.Extension;
        }

        public static int ExecuteCommand(string executable, string args, LoggingLevel logLevel)
        {
            // UInt16.MaxValue (65535) is returned when starting or waiting throws; callers such as
            // Unlocker treat any non-zero code as failure.
            int exCode = UInt16.MaxValue;
            try
            {
                using (Process proc = new Process())
                {
                    proc.StartInfo.FileName = executable;
                    proc.StartInfo.Arguments = args;
                    proc.Start();

                    proc.WaitForExit();
                    exCode = proc.ExitCode;
                    LogManager.Log(logLevel, executable + " " + args + " : Excode = " + exCode.ToString());
                }
            }
            catch (Exception e)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception for " + executable + " " + args + " : " + e.Message);
            }

            return exCode;
        }
    }
}
