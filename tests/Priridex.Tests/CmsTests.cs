using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Priridex.Actions;
using Priridex.MediaCaching;
using Priridex.Settings;
using Xunit;

namespace Priridex.Tests
{
    /// <summary>
    /// The client's own code against the CMS stand-in on 127.0.0.1.
    /// </summary>
    public class CmsTests : IDisposable
    {
        private const string Key = "VALIDKEY";
        private readonly string data = TestSupport.NewTempFolder();
        private readonly string baseUrl;
        private readonly CmsServer.CmsServer server;

        public CmsTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUrl = "http://127.0.0.1:" + port + "/";
            server = new CmsServer.CmsServer(port, data, Path.Combine(TestSupport.AppFolder, "updateXML.xsd"));
            server.Start();
            File.WriteAllText(Path.Combine(data, "keys"), Key + " valid\nOLDKEY expired\nBADKEY invalid\n");

            ISettingsStorage settings = TestSupport.FreshSettings();
            settings.SetProperty(ConfigProperties.iVueContentDomain, baseUrl);
            settings.SetProperty(ConfigProperties.ActionListSchemaURI, baseUrl + "updateXML.xsd");
            settings.SetProperty(ConfigProperties.MaxCommsRetries, 2);
            SetKey(Key);
        }

        public void Dispose()
        {
            server.Stop();
        }

        /// <summary>The settings LoginDetails writes for a key.</summary>
        private static void SetKey(string key)
        {
            SettingsManager.Settings.SetProperty(ConfigProperties.ActivationKey, key);
            SettingsManager.Settings.SetProperty(ConfigProperties.XMLDownloadURI, "installations/play/" + key);
            SettingsManager.Settings.SetProperty(ConfigProperties.XMLUploadURI, "installations/update/" + key);
            SettingsManager.Settings.SetProperty(ConfigProperties.InstallURI, "installations/installed/" + key);
            SettingsManager.Settings.SetProperty(ConfigProperties.UnInstallURI, "installations/uninstalled/" + key);
        }

        private void Serve(string name, byte[] content)
        {
            File.WriteAllBytes(Path.Combine(data, "files", name), content);
        }

        [Fact]
        public void RegistrationGivesTheKeysState()
        {
            var install = new InstallActions();
            Assert.Equal(Program.LoginSetting.LOGIN_VALID, install.RegisterInstall(new Comm()));
            SetKey("OLDKEY");
            Assert.Equal(Program.LoginSetting.LOGIN_EXPIRED, install.RegisterInstall(new Comm()));
            SetKey("NOSUCHKEY");
            Assert.Equal(Program.LoginSetting.LOGIN_INVALID, install.RegisterInstall(new Comm()));

            // Nothing listens on loopback port 1, so the request fails and the result stays
            // LOGIN_UNKNOWN.
            SettingsManager.Settings.SetProperty(ConfigProperties.iVueContentDomain, "http://127.0.0.1:1/");
            Assert.Equal(Program.LoginSetting.LOGIN_UNKNOWN, install.RegisterInstall(new Comm()));
        }

        /// <summary>Delivers posted events half a second late, on another thread.</summary>
        private class LateContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state)
            {
                // Never runs the callback on the posting thread: each callback is queued to the
                // thread pool and delayed by 500 ms. Send is not overridden and keeps its base
                // behaviour.
                ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(500); callback(state); });
            }
        }

        /// <summary>Polls the stand-in for the key's action list and runs it.</summary>
        private bool RunPolledActions()
        {
            string list = string.Empty;
            var login = Program.LoginSetting.LOGIN_UNKNOWN;
            // Fetches the raw list from the play route with a 5 s timeout. The list is then parsed
            // and run directly, and the bool that Run returns is what the tests assert on.
            Assert.Equal(Comm.CommResult.SUCCESS, new Comm().GetXmlDoc(baseUrl + "installations/play/" + Key, TimeSpan.FromSeconds(5), ref list));
            // myList is static, so it is emptied first to keep earlier parses out of this run.
            ActionList.myList.Clear();
            Assert.True(XMLReaderManager.Instance.ReadActionList(list, ref login));
            return ActionList.myList.Run();
        }

        [Fact]
        public void PolledActionsAreCarriedOutAndConfirmed()
        {
            string target = TestSupport.NewTempFolder();
            // The subtitles are UTF-8 with a BOM and a non-ASCII é, so the utf8_to_ansi conversion
            // has something to change.
            byte[] subtitles = new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes("<SAMI>caf\u00e9</SAMI>")).ToArray();
            Serve("sub.smi", subtitles);
            Serve("clip.opt", new byte[4096]);
            Serve("setup.msi", Encoding.ASCII.GetBytes("msi"));
            File.WriteAllText(Path.Combine(target, "old.jpg"), "old");
            // Removing Media means the clip.opt read below can only come from this run.
            if (Directory.Exists(Path.Combine(TestSupport.AppFolder, "Media")))
                Directory.Delete(Path.Combine(TestSupport.AppFolder, "Media"), true);
            string[] queue = {
                "FILE_DOWNLOAD sub.smi " + target + " utf8_to_ansi",
                "MEDIA_DOWNLOAD clip.opt FEDCBA9876543210",
                "UPDATE_DOWNLOAD setup.msi 03:30",
                "FILE_DELETE old.jpg " + target,
                "SET_CONFIGURATION MinRequestPeriod 3" };
            File.WriteAllLines(Path.Combine(data, "queue", Key), queue);

            // the downloads' completion events come late, as from a busy thread
            SynchronizationContext.SetSynchronizationContext(new LateContext());
            try
            {
                Assert.True(RunPolledActions());
            }
            finally
            {
                // Resetting the context keeps the delaying context from reaching other code on
                // this thread.
                SynchronizationContext.SetSynchronizationContext(null);
            }

            // The expected bytes are the preamble and text in Encoding.Default, so this
            // expectation changes with the host's default encoding.
            Assert.Equal(Encoding.Default.GetPreamble().Concat(Encoding.Default.GetBytes("<SAMI>caf\u00e9</SAMI>")), File.ReadAllBytes(Path.Combine(target, "sub.smi")));
            byte[] media = File.ReadAllBytes(Path.Combine(TestSupport.AppFolder, "Media", "clip.opt"));
            Assert.Equal("FEDCBA9876543210PririDex", Encoding.ASCII.GetString(media, 0, 24));
            Assert.EndsWith("setup.msi", SettingsManager.Settings.GetString(ConfigProperties.UpdateExecutable));
            Assert.True(File.Exists(SettingsManager.Settings.GetString(ConfigProperties.UpdateExecutable)));
            DateTime updateTime = DateTime.Parse(SettingsManager.Settings.GetString(ConfigProperties.UpdateTime));
            Assert.Equal(new[] { 3, 30 }, new[] { updateTime.Hour, updateTime.Minute });
            // With a time of 03:30 and the requirement that it lie in the future, a run after
            // 03:30 must schedule the update for the next day.
            Assert.True(updateTime > DateTime.Now);
            Assert.False(File.Exists(Path.Combine(target, "old.jpg")));
            Assert.Equal(3, SettingsManager.Settings.GetInt(ConfigProperties.MinRequestPeriod));
            // Confirm appends each line to done in the order the lines are confirmed. So done
            // equal to the queue shows that all five actions were confirmed, and in queue order.
            Assert.Equal(queue, File.ReadAllLines(Path.Combine(data, "done", Key)));
            Assert.Empty(File.ReadAllLines(Path.Combine(data, "queue", Key)));
        }

        [Fact]
        public void FailedActionsAreNotConfirmed()
        {
            string target = TestSupport.NewTempFolder();
            Serve("a.txt", Encoding.ASCII.GetBytes("abc"));
            // The MD5Checksum "00" cannot match the bytes "abc", so the download fails and must
            // leave no file in the target. The confirm URL names no queued line.
            var download = new ActionDownload { AccessUrl = baseUrl + "files/a.txt", Filename = "a.txt", FilePath = target, MD5Checksum = "00", ResponseUrl = baseUrl + "confirm/x/y" };
            Assert.False(download.Run());
            Assert.False(File.Exists(Path.Combine(target, "a.txt")));

            // A setting name that does not exist makes Run return false.
            var config = new ActionSetConfig { ValueName = "NoSuchSetting", ValueData = "1", ResponseUrl = baseUrl + "confirm/x/y" };
            Assert.False(config.Run());

            // a file that cannot be deleted (here a folder) is not confirmed as deleted
            Directory.CreateDirectory(Path.Combine(target, "folder"));
            File.WriteAllLines(Path.Combine(data, "queue", Key), new[] { "FILE_DELETE folder " + target });
            Assert.False(RunPolledActions());
            Assert.True(Directory.Exists(Path.Combine(target, "folder")));
            Assert.False(Directory.Exists(Path.Combine(data, "done")));
        }

        [Fact]
        public void StartupReportCarriesKeyScreenAndVendorManifest()
        {
            Comm.SendXmlDoc();
            var report = new XmlDocument();
            report.Load(Path.Combine(data, "reports", Key + ".xml"));
            Assert.Equal(Key, report.SelectSingleNode("/action_list/license_details/key").InnerText);
            Assert.True(int.Parse(report.SelectSingleNode("/action_list/screen_resolution/width").InnerText) > 0);
            Assert.Equal("EMPTY_FOLDER", report.SelectSingleNode("/action_list/add_video/file_name").InnerText);

            // with no server the report is still written
            SettingsManager.Settings.SetProperty(ConfigProperties.iVueContentDomain, "http://127.0.0.1:1/");
            SettingsManager.Settings.SetProperty(ConfigProperties.ActivationKey, "OTHERKEY");
            // Deleting the local copy first means the file loaded below can only come from this
            // second call.
            File.Delete(Comm.XmlName);
            Comm.SendXmlDoc();
            var written = new XmlDocument();
            written.Load(Comm.XmlName);
            Assert.Equal("OTHERKEY", written.SelectSingleNode("/action_list/license_details/key").InnerText);
        }

        [Fact]
        public void CleanTellsTheCmsDeletesMediaAndResetsTheSettings()
        {
            Directory.CreateDirectory(Path.Combine(TestSupport.AppFolder, "Media"));
            new InstallActions().DoUninstall(new Comm());

            Assert.Equal(new[] { Key }, File.ReadAllLines(Path.Combine(data, "uninstalled")));
            Assert.False(Directory.Exists(Path.Combine(TestSupport.AppFolder, "Media")));
            Assert.Equal(string.Empty, SettingsManager.Settings.GetString(ConfigProperties.ActivationKey));
        }

        [Fact]
        public void LockedMediaIsCachedAndMovedIntoPlaceLater()
        {
            string source = Path.Combine(TestSupport.NewTempFolder(), "new.jpg");
            File.WriteAllText(source, "new");
            string target = TestSupport.NewTempFolder();
            var action = new ActionMedia { AccessUrl = baseUrl + "files/new.jpg", Filename = "new.jpg", FilePath = target };

            MediaCacheManager.CreateCacheEntry(action, source);
            // The entry folder is named by the AccessUrl's GetHashCode as eight hex digits. The
            // test rebuilds that name the same way, which works because both calls run in one
            // process, where a string's hash code stays the same.
            var entry = new DirectoryInfo(Path.Combine(MediaCacheManager.CacheDirectory, action.AccessUrl.GetHashCode().ToString("X8")));
            Assert.True(File.Exists(Path.Combine(entry.FullName, "Manifest.xml")));

            Assert.True(MediaCacheManager.ProcessAction(entry));
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "new.jpg")));
            Assert.False(entry.Exists && Directory.Exists(entry.FullName));

            // the next startup report lists the placed update once
            Comm.SendXmlDoc();
            var report = new XmlDocument();
            report.Load(Path.Combine(data, "reports", Key + ".xml"));
            Assert.Equal("new.jpg", report.SelectSingleNode("/action_list/action_completed/file_name").InnerText);
            // 3 is the length of the text "new" written to the source file, and the MD5 on the
            // next line is the checksum the report gives for that content.
            Assert.Equal("3", report.SelectSingleNode("/action_list/action_completed/size").InnerText);
            Assert.Equal("22AF645D1859CB5CA6DA0C484F1F37EA", report.SelectSingleNode("/action_list/action_completed/md5_checksum").InnerText);
            Assert.False(File.Exists(MediaCacheManager.CacheXML));
        }
    }
}
