using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Priridex.Settings;
using Xunit;

namespace Priridex.Tests
{
    /// <summary>
    /// The install job and the switches and updater as a user runs them.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The client is taken from the folder beside the library; the updater from the out folder
        /// at the repository root.
        /// </summary>
        private static string ClientExe { get { return Path.Combine(TestSupport.AppFolder, "iVue.exe"); } }

        private static string UpdaterExe { get { return Path.Combine(TestSupport.OutFolder, "iVueUpdater.exe"); } }

        [Fact]
        public void InstallCreatesTheMediaFolderAndRunsItsTools()
        {
            string toolLog = Path.Combine(TestSupport.NewTempFolder(), "tools.log");
            Environment.SetEnvironmentVariable("WINTOOL_LOG", toolLog);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestSupport.OutFolder, "winbin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            TestSupport.FreshSettings();
            string media = Path.Combine(TestSupport.AppFolder, "Media");
            // The Media folder is removed first so its presence afterwards can only come from
            // DoInstall.
            if (Directory.Exists(media))
                Directory.Delete(media, true);

            Assert.True(new InstallActions().DoInstall(true));

            Assert.True(Directory.Exists(media));
            string[] calls = File.ReadAllLines(toolLog);
            // Exact match: the app folder is granted full access for everyone, recursively,
            // continuing past errors.
            Assert.Contains("cacls.exe " + TestSupport.AppFolder + " /e /t /c /p everyone:F", calls);
            Assert.Contains(calls, c => c.StartsWith("sdbinst -q ") && c.Contains("iVueUAC"));
            Assert.Contains(calls, c => c.StartsWith("regsvr32 /s ") && c.EndsWith("VSFilter.dll"));
        }

        [Fact]
        public void TagAndCommandSwitchesRunAndExit()
        {
            string dir = TestSupport.NewTempFolder();
            string opt = Path.Combine(dir, "some.opt");
            File.WriteAllBytes(opt, new byte[2048]);

            // "/TAG +" takes the path and key and tags the file; "/TAG -" takes only the path and
            // untags it. RunMono returns -1 on timeout, so 0 means a normal exit.
            Assert.Equal(0, TestSupport.RunMono(ClientExe, "/TAG + \"" + opt + "\" 0123456789ABCDEF", 60));
            Assert.Equal("0123456789ABCDEFPririDex", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(opt), 0, 24));
            Assert.Equal(0, TestSupport.RunMono(ClientExe, "/TAG - \"" + opt + "\"", 60));
            Assert.All(File.ReadAllBytes(opt), b => Assert.Equal(0, b));

            // /COMMAND runs the rest of the line as a command; the probe file only exists if touch
            // was run.
            Assert.Equal(0, TestSupport.RunMono(ClientExe, "/COMMAND touch \"" + Path.Combine(dir, "probe") + "\"", 60));
            Assert.True(File.Exists(Path.Combine(dir, "probe")));
        }

        /// <summary>Runs the updater with a recording script as the client; returns what the client was started with.</summary>
        private static string[] RunUpdater(string clientRecord, string arguments)
        {
            // The loop polls every 200 ms until the updater exits, the client record appears, or
            // 40 s pass; it waits one more second before any kill.
            using (Process updater = TestSupport.StartMono(UpdaterExe, arguments))
            {
                // on failure the updater shows its error box after the restart: end it there
                DateTime end = DateTime.Now.AddSeconds(40);
                while (!updater.HasExited && !File.Exists(clientRecord) && DateTime.Now < end)
                    Thread.Sleep(200);
                Thread.Sleep(1000);
                if (!updater.HasExited)
                    updater.Kill();
            }
            // An empty result means the client was never restarted.
            return File.Exists(clientRecord) ? File.ReadAllLines(clientRecord) : new string[0];
        }

        [Fact]
        public void UpdaterRestartsTheClientWithItsResult()
        {
            string dir = TestSupport.NewTempFolder();
            string record = Path.Combine(dir, "client.log");
            string client = TestSupport.RecordingScript(Path.Combine(dir, "client.exe"), record, 0);

            string good = TestSupport.RecordingScript(Path.Combine(dir, "good.exe"), Path.Combine(dir, "update.log"), 0);
            // Arguments are the client, two empty strings and the update. An update exiting 0
            // restarts the client with /UPDATED=0. The update has run, its file is gone, and no
            // copy is left in the out folder.
            Assert.Equal(new[] { "/UPDATED=0" }, RunUpdater(record, "\"" + client + "\" \"\" \"\" \"" + good + "\""));
            Assert.True(File.Exists(Path.Combine(dir, "update.log")));
            Assert.False(File.Exists(good));
            Assert.False(File.Exists(Path.Combine(TestSupport.OutFolder, "update.exe")));

            File.Delete(record);
            // An update exiting with 3 still yields /UPDATED=4, not its own exit code.
            string bad = TestSupport.RecordingScript(Path.Combine(dir, "bad.exe"), Path.Combine(dir, "update.log"), 3);
            Assert.Equal(new[] { "/UPDATED=4" }, RunUpdater(record, "\"" + client + "\" \"\" \"\" \"" + bad + "\""));

            // the update cannot be copied beside the updater: its target leads into a missing folder
            File.Delete(record);
            string copyTarget = Path.Combine(TestSupport.OutFolder, "update.exe");
            // A symlink at the copy target points into a folder that does not exist; the finally
            // block removes the link whatever the outcome.
            Process.Start("ln", "-s \"" + Path.Combine(dir, "missing", "update.exe") + "\" \"" + copyTarget + "\"").WaitForExit();
            try
            {
                string update = TestSupport.RecordingScript(Path.Combine(dir, "update.exe"), Path.Combine(dir, "update.log"), 0);
                Assert.Equal(new[] { "/UPDATED=4" }, RunUpdater(record, "\"" + client + "\" \"\" \"\" \"" + update + "\""));
            }
            finally
            {
                File.Delete(copyTarget);
            }

            File.Delete(record);
            // A missing .msi file yields /UPDATED=1.
            Assert.Equal(new[] { "/UPDATED=1" }, RunUpdater(record, "\"" + client + "\" \"\" \"\" \"" + Path.Combine(dir, "missing.msi") + "\""));

            File.Delete(record);
            // With only the client and one empty argument, the client is not started at all.
            Assert.Empty(RunUpdater(record, "\"" + client + "\" \"\""));
        }
    }
}
