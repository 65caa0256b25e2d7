using System;
using System.Diagnostics;
using System.IO;
using Priridex;
using Priridex.Settings;

namespace Priridex.Tests
{
    /// <summary>
    /// Shared set-up: a fresh settings file beside Priridex.dll, paths of the built programs, and
    /// a process runner.
    /// </summary>
    public static class TestSupport
    {
        public static string AppFolder { get { return AppController.ApplicationFolder; } }

        public static string RepoRoot
        {
            get
            {
                string dir = AppFolder;
                while (!File.Exists(Path.Combine(dir, "Priridex.sln")))
                    dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static string OutFolder { get { return Path.Combine(RepoRoot, "out"); } }

        /// <summary>Removes the settings files and installs a new default SettingsFile.</summary>
        public static ISettingsStorage FreshSettings()
        {
            AppController.RunningAppType = AppType.APP_BROWSER;
            foreach (string name in new[] { "OptSettings.settings", "LKG_OptSettings.settings" })
                File.Delete(Path.Combine(AppFolder, name));
            SettingsManager.Settings = new SettingsFile();
            SettingsManager.Settings.CreateDefault();
            return SettingsManager.Settings;
        }

        public static string NewTempFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ivue-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Starts a program under mono as run-ivue.sh does: MONO_IOMAP and the tool stand-ins on PATH.</summary>
        public static Process StartMono(string exe, string arguments)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["PATH"] = Path.Combine(OutFolder, "winbin") + ":" + Environment.GetEnvironmentVariable("PATH");
            return Process.Start(info);
        }

        /// <summary>Runs a program under mono and returns its exit code, or -1 if it was killed.</summary>
        public static int RunMono(string exe, string arguments, int timeoutSeconds)
        {
            using (Process process = StartMono(exe, arguments))
            {
                if (process.WaitForExit(timeoutSeconds * 1000))
                    return process.ExitCode;
                process.Kill();
                return -1;
            }
        }

        /// <summary>Writes a shell script that records its arguments in a file and exits with a code.</summary>
        public static string RecordingScript(string path, string record, int exitCode)
        {
            File.WriteAllText(path, "#!/bin/sh\necho \"$*\" >> \"" + record + "\"\nexit " + exitCode + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }
    }
}
