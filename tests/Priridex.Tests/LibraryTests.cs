/*
 * Tests for the library's logging, .opt file tagging, CMS wait, machine UID and launch-time
 * services. They call the library in-process and check results through files, the registry and the
 * library's own settings class. Logging and settings live in shared static state: the logging test
 * resets both settings and the log file before writing. It also puts the logging level back to
 * LOG_ERROR after raising it. The launch-time test reads its saved value through a new settings
 * instance rather than the one held in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Priridex.Controller;
using Priridex.FileHandling;
using Priridex.Logging;
using Priridex.Settings;
using Priridex.SystemServices;
using Microsoft.Win32;
using Xunit;

namespace Priridex.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Sixteen characters: the tag test shows these are written as the first 16 bytes of the
        /// file, followed by the 8-byte marker.
        /// </summary>
        private const string Key = "0123456789ABCDEF";

        [Fact]
        public void LinesAboveTheCurrentLevelAreSkipped()
        {
            TestSupport.FreshSettings();
            string log = Path.Combine(TestSupport.AppFolder, "I-Vue.log");
            // The log is deleted so the lines read back come only from this test.
            File.Delete(log);
            // At LOG_ERROR, the asserts show LOG_IMPORTANT and LOG_DEBUG lines are dropped while
            // LOG_ALWAYS is written whatever the level.
            LogManager.CurrentLoggingLevel = LoggingLevel.LOG_ERROR;

            LogManager.Log(LoggingLevel.LOG_ERROR, "error line");
            LogManager.Log(LoggingLevel.LOG_IMPORTANT, "highlight line");
            LogManager.Log(LoggingLevel.LOG_DEBUG, "debug line");
            LogManager.Log(LoggingLevel.LOG_ALWAYS, "always line");
            string[] lines = File.ReadAllLines(log);

            // Error lines carry an "ERROR: " prefix, while LOG_ALWAYS lines end with just a space
            // and the text.
            Assert.Contains(lines, l => l.EndsWith("ERROR: error line"));
            Assert.Contains(lines, l => l.EndsWith(" always line"));
            Assert.DoesNotContain(lines, l => l.Contains("highlight line") || l.Contains("debug line"));

            // The level is raised only for one call and then put back, since the static level
            // would otherwise stay at LOG_DEBUG.
            LogManager.CurrentLoggingLevel = LoggingLevel.LOG_DEBUG;
            LogManager.Log(LoggingLevel.LOG_DEBUG, "debug line");
            LogManager.CurrentLoggingLevel = LoggingLevel.LOG_ERROR;
            Assert.Contains(File.ReadAllLines(log), l => l.EndsWith(" debug line"));
        }

        [Fact]
        public void OptFileIsTaggedOnceAndUntagged()
        {
            string opt = Path.Combine(TestSupport.NewTempFolder(), "clip.opt");
            File.WriteAllBytes(opt, new byte[2048]);

            // A key shorter than 16 characters is refused; the longer one is accepted, yet only
            // its first 16 characters reach the header.
            Assert.False(OptFileHandler.TagFile(opt, "short"));
            Assert.True(OptFileHandler.TagFile(opt, Key + "XYZ"));
            byte[] header = File.ReadAllBytes(opt);
            Assert.Equal(Key, System.Text.Encoding.ASCII.GetString(header, 0, 16));
            Assert.Equal("PririDex", System.Text.Encoding.ASCII.GetString(header, 16, 8));
            // The tag is confined to the first 1024 bytes; the rest of the 2048-byte file stays
            // zero.
            Assert.All(header.Skip(1024), b => Assert.Equal(0, b));
            // A file already tagged is refused, even with the same key.
            Assert.False(OptFileHandler.TagFile(opt, Key));

            // Untagging zeroes the header again, so the whole file matches its starting content.
            Assert.True(OptFileHandler.UnTagFile(opt));
            Assert.All(File.ReadAllBytes(opt), b => Assert.Equal(0, b));
        }

        [Fact]
        public void OptCheckTagsWithTheStoredKeyAndDeletesWhatItCannotTag()
        {
            // Paths here are built by appending names to dir, so it ends with a slash.
            string dir = TestSupport.NewTempFolder() + "/";
            File.WriteAllBytes(dir + "a.OPT", new byte[2048]);
            File.WriteAllBytes(dir + "b.opt", new byte[10]);
            File.WriteAllBytes(dir + "c.wmv", new byte[10]);
            // OptCheck takes its key from EncryptionID in the settings, not from a parameter.
            TestSupport.FreshSettings().SetProperty(ConfigProperties.EncryptionID, Key);

            // The upper-case extension is still treated as an .opt file and tagged with the stored
            // key.
            Assert.True(OptFileHandler.OptCheck("a.OPT", dir));
            Assert.Equal(Key, System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(dir + "a.OPT"), 0, 16));
            // A 10-byte file is too small to tag, so OptCheck returns false and deletes it.
            Assert.False(OptFileHandler.OptCheck("b.opt", dir));
            Assert.False(File.Exists(dir + "b.opt"));
            // A file that is not .opt is accepted as it is.
            Assert.True(OptFileHandler.OptCheck("c.wmv", dir));
        }

        [Fact]
        public void CmsWaitIsNeverBelowTheMinimum()
        {
            // The minimum wins when larger: 30 s against 2 min gives 2 min, while 5 min against 2
            // min gives 5 min.
            Assert.Equal(TimeSpan.FromMinutes(2), CMSManager.CalculateCMSAccessWait(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2)));
            Assert.Equal(TimeSpan.FromMinutes(5), CMSManager.CalculateCMSAccessWait(TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(2)));
            // With both inputs negative, -3 min and -1 min, the result is 1 minute, neither input.
            Assert.Equal(TimeSpan.FromMinutes(1), CMSManager.CalculateCMSAccessWait(TimeSpan.FromMinutes(-3), TimeSpan.FromMinutes(-1)));
        }

        [Fact]
        public void MachineUidIsStableAndAChangedUidIsRefused()
        {
            string uid = MachineUID.GetMachineUID();
            // The UID is 32 upper-case hex characters.
            Assert.Matches("^[0-9A-F]{32}$", uid);
            Assert.True(MachineUID.IsValidUID(uid));
            // Validation is case-sensitive, and a different well-formed UID is refused.
            Assert.False(MachineUID.IsValidUID(uid.ToLower()));
            Assert.False(MachineUID.IsValidUID("6B2FB76C873DCA46D91F6C85F78D76C3"));
        }

        [Fact]
        public void LaunchTimeIsSavedForTheNextStart()
        {
            Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Control\Windows");
            ShutdownServices.HasSystemShutdownSinceLastCheck();

            // The settings class is reached by reflection. A new instance, built through its
            // non-public constructor, shows the persisted LastAppLaunch; the "s" format compares
            // to the second.
            Type settingsType = typeof(ShutdownServices).Assembly.GetType("Priridex.Properties.Settings");
            object fresh = Activator.CreateInstance(settingsType, true);
            DateTime saved = (DateTime)settingsType.GetProperty("LastAppLaunch").GetValue(fresh);
            Assert.Equal(ShutdownServices.LaunchDateTime.ToString("s"), saved.ToString("s"));
        }
    }
}
