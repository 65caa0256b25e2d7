/*
 * Tests SettingsFile and RegistryStore through ISettingsStorage. Each test starts from
 * TestSupport.FreshSettings, which deletes both settings files and writes defaults. Persistence is
 * checked by creating new SettingsFile instances, which read the file again. The tests cover the
 * last-known-good fallback, ResetToDefault, encrypted values and migration from the registry
 * branch. The registry test finds the branch's key name by reflection on the library's settings
 * class.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Priridex.Settings;
using Xunit;

namespace Priridex.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void DefaultsAreWrittenAndValuesReadBack()
        {
            ISettingsStorage settings = TestSupport.FreshSettings();
            // Defaults after CreateDefault: a request period of 30 and the splash image name.
            Assert.Equal(30, settings.GetInt(ConfigProperties.ActionRequestPeriod));
            Assert.Equal("splash01.jpg", settings.GetString(ConfigProperties.iVueSplashURI));

            settings.SetProperty(ConfigProperties.MinRequestPeriod, 7);
            // A new instance reads the file, so this shows SetProperty saved the value straight
            // away.
            Assert.Equal(7, new SettingsFile().GetInt(ConfigProperties.MinRequestPeriod));
        }

        [Fact]
        public void EmptiedSettingsFileFallsBackToLastKnownGood()
        {
            TestSupport.FreshSettings().SetProperty(ConfigProperties.ActivationKey, "KEY1");
            // a new instance loads the file and saves it as last known good
            Assert.Equal("KEY1", new SettingsFile().GetString(ConfigProperties.ActivationKey));

            // An emptied settings file makes a new instance load the last-known-good copy instead.
            File.WriteAllText(Path.Combine(TestSupport.AppFolder, "OptSettings.settings"), string.Empty);
            Assert.Equal("KEY1", new SettingsFile().GetString(ConfigProperties.ActivationKey));
        }

        [Fact]
        public void ResetToDefaultClearsTheActivation()
        {
            ISettingsStorage settings = TestSupport.FreshSettings();
            settings.SetProperty(ConfigProperties.ActivationKey, "KEY1");
            settings.SetProperty(ConfigProperties.XMLDownloadURI, "installations/play/KEY1");
            settings.SetProperty(ConfigProperties.MinRequestPeriod, 9);

            // The reset clears the activation key and download URI and sets the install status
            // back to "register", yet MinRequestPeriod keeps its value of 9.
            settings.ResetToDefault();

            Assert.Equal(string.Empty, settings.GetString(ConfigProperties.ActivationKey));
            Assert.Equal(string.Empty, settings.GetString(ConfigProperties.XMLDownloadURI));
            Assert.Equal("register", settings.GetString(ConfigProperties.InstallStatus));
            Assert.Equal(9, settings.GetInt(ConfigProperties.MinRequestPeriod));
        }

        [Fact]
        public void EncryptedSettingRoundTripsUntilTheLicenceIsExpired()
        {
            ISettingsStorage settings = TestSupport.FreshSettings();
            settings.SetProperty(ConfigProperties.EncryptionID, "0123456789ABCDEF");
            settings.SetProperty(ConfigProperties.LicenseExpiryDate, "2030-01-01");

            // The stored string differs from the plain text; GetEncryptedString returns the plain
            // text while EncryptionID is set and the licence has not expired.
            settings.SetEncryptedProperty(ConfigProperties.TamperTimeStamp, "2026-12-13 10:00");
            Assert.NotEqual("2026-12-13 10:00", settings.GetString(ConfigProperties.TamperTimeStamp));
            Assert.Equal("2026-12-13 10:00", settings.GetEncryptedString(ConfigProperties.TamperTimeStamp));

            settings.SetProperty(ConfigProperties.LicenseExpiryDate, "EXPIRED");
            // Once LicenseExpiryDate is "EXPIRED", the encrypted getter returns "EXPIRED" instead
            // of the decrypted value.
            Assert.Equal("EXPIRED", settings.GetEncryptedString(ConfigProperties.TamperTimeStamp));
        }

        [Fact]
        public void MigrateSettingsCopiesFromTheRegistryBranchAndNothingWithoutIt()
        {
            // Passing false means no exception if the branch is already absent, so the first
            // migration runs with no branch.
            Registry.LocalMachine.DeleteSubKeyTree(AppRegKeyName, false);
            ISettingsStorage settings = TestSupport.FreshSettings();
            settings.SetProperty(ConfigProperties.MacUID, "UID");
            settings.SetProperty(ConfigProperties.ActivationKey, "MYKEY");

            // With no branch, migration changes nothing.
            SettingsManager.MigrateSettings(new RegistryStore(), settings);
            Assert.Equal("MYKEY", settings.GetString(ConfigProperties.ActivationKey));

            var registry = new RegistryStore();
            // Writes through RegistryStore create the branch; a separate RegistryStore instance
            // then reads it during migration.
            registry.SetProperty(ConfigProperties.ActionRequestPeriod, 12);
            registry.SetProperty(ConfigProperties.iVueContentDomain, "http://127.0.0.1:1/");
            SettingsManager.MigrateSettings(new RegistryStore(), settings);

            Assert.Equal(12, settings.GetInt(ConfigProperties.ActionRequestPeriod));
            Assert.Equal("http://127.0.0.1:1/", settings.GetString(ConfigProperties.iVueContentDomain));
            // values absent from the branch are left as they are
            Assert.Equal("UID", settings.GetString(ConfigProperties.MacUID));
            Assert.Equal("MYKEY", settings.GetString(ConfigProperties.ActivationKey));

            // DeleteAll's machine pass removes the branch itself
            Assert.True(new RegistryStore().DeleteAll());
            // OpenSubKey returns null once the key is gone.
            Assert.Null(Registry.LocalMachine.OpenSubKey(AppRegKeyName));
        }

        /// <summary>The application's registry key, as the library's settings name it.</summary>
        private static string AppRegKeyName
        {
            get
            {
                // AppRegKeyName is read from the settings class's static Default instance.
                Type type = typeof(RegistryStore).Assembly.GetType("Priridex.Properties.Settings");
                object settings = type.GetProperty("Default").GetValue(null);
                return (string)type.GetProperty("AppRegKeyName").GetValue(settings);
            }
        }
    }
}
