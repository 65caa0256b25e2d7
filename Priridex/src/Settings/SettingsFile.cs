using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;

namespace Priridex.Settings
{
    /// <summary>
    /// Provides storage/retrieval of SystemConfig properties within
    /// an .xml configuration file
    /// </summary>
    public class SettingsFile : ISettingsStorage
    {
        private const string SettingsFileName = "OptSettings.settings";
        private List<SettingsSchema> settings = new List<SettingsSchema>();
        private bool settingsLoaded;

        /// <summary>
        /// Creates and initialises an .xml settings file with default values
        /// </summary>
        public void CreateDefault()
        {
            SetProperty(ConfigProperties.MacUID, string.Empty);
            SetProperty(ConfigProperties.ActionRequestPeriod, 30);
            SetProperty(ConfigProperties.ActionRequestDither, 5);
            SetProperty(ConfigProperties.NoReplyRequestPeriod, 2);
            SetProperty(ConfigProperties.InvalidRequestPeriod, 15);
            SetProperty(ConfigProperties.ErrorRequestPeriod, 1);
            SetProperty(ConfigProperties.MinRequestPeriod, 1);
            SetProperty(ConfigProperties.iVueDisplayDomain, "http://display-host.example/");
            SetProperty(ConfigProperties.PrimaryURI, string.Empty);
            SetProperty(ConfigProperties.iVueContentDomain, "http://display-host.example/");
            SetProperty(ConfigProperties.ContentServerURI, string.Empty);
            SetProperty(ConfigProperties.InstallURI, string.Empty);
            SetProperty(ConfigProperties.UnInstallURI, string.Empty);
            SetProperty(ConfigProperties.iVueSplashURI, "splash01.jpg");
            SetProperty(ConfigProperties.iVueNoWebCommsURI, "splash404.jpg");
            SetProperty(ConfigProperties.MaxCommsRetries, 30);
            SetProperty(ConfigProperties.EncryptionID, string.Empty);
            SetProperty(ConfigProperties.UpdateExecutable, string.Empty);
            SetProperty(ConfigProperties.UpdateCheckPeriod, 1);
            SetProperty(ConfigProperties.ExpiredLoginPeriod, 30);
            SetProperty(ConfigProperties.UnlockerEnabled, 1);
            SetProperty(ConfigProperties.BrowserMaxHours, 15);
            SetProperty(ConfigProperties.BrowserRestartFrom, 1);
            SetProperty(ConfigProperties.BrowserRestartTo, 5);
            SetProperty(ConfigProperties.CmsAccessTimeout, 5);
            SetProperty(ConfigProperties.MediaLocation, "Media\\");
            SetProperty(ConfigProperties.LoggingLevel, 1);
            SetProperty(ConfigProperties.ApplicationVersion, "4.0.0.0");
            SetProperty(ConfigProperties.DownloadProgressTimeout, 4);
            SetProperty(ConfigProperties.Captiv8Domain, "http://www.media-host.example/");
            SetProperty(ConfigProperties.MediaServerURI, string.Empty);
            SetProperty(ConfigProperties.Captiv8SplashURI, "pleaseWait.html");
            SetProperty(ConfigProperties.Captiv8NoWebCommsURI, "404.html");
            SetProperty(ConfigProperties.TemplateLocation, "Templates\\");
            SetProperty(ConfigProperties.TamperTimeStamp, string.Empty);
            SetProperty(ConfigProperties.ActivationKey, string.Empty);
            SetProperty(ConfigProperties.InstallStatus, "register");
            SetProperty(ConfigProperties.XMLUploadURI, string.Empty);
            SetProperty(ConfigProperties.XMLDownloadURI, string.Empty);
            SetProperty(ConfigProperties.WindowBorder, "false");
            SetProperty(ConfigProperties.AppType, string.Empty);
            SetProperty(ConfigProperties.InstallType, "online");
            SetProperty(ConfigProperties.EncryptionKey, string.Empty);
            SetProperty(ConfigProperties.TemplateURI, string.Empty);
            SetProperty(ConfigProperties.UpdateTime, string.Empty);
            SetProperty(ConfigProperties.LicenseExpiryDate, string.Empty);
            SetProperty(ConfigProperties.Captiv8StartPage, "index.html");
            SetProperty(ConfigProperties.Captiv8MinimalSplashLocation, "splash_NoWWW.png");
            SetProperty(ConfigProperties.ActionListSchemaURI, "http://updates.example/updateXML.xsd");
            SaveSettings(false);
        }

        /// <summary>
        /// Reads settings from the settings file
        /// </summary>
        private void LoadSettings()
        {
            bool fileCreationRequired = false;

            if (this.settingsLoaded)
            {
                return;
            }

            XmlSerializer serializer = new XmlSerializer(this.settings.GetType());

            if (File.Exists(Path.Combine(AppController.ApplicationFolder, SettingsFile.SettingsFileName)))
            {
                FileInfo finfo = new FileInfo(Path.Combine(AppController.ApplicationFolder, SettingsFile.SettingsFileName));
                if (finfo.Length == 0)
                {
                    fileCreationRequired = true;
                }

                try
                {
                    using (FileStream fs = new FileStream(Path.Combine(AppController.ApplicationFolder, SettingsFile.SettingsFileName), FileMode.OpenOrCreate))
                    {
                        this.settings = (List<SettingsSchema>)serializer.Deserialize(fs);
                    }
                }
                catch
                {
                    fileCreationRequired = true;
                }
            }
            else
            {
                fileCreationRequired = true;
            }

            if (fileCreationRequired)
            {
                if (File.Exists(Path.Combine(AppController.ApplicationFolder, "LKG_" + SettingsFile.SettingsFileName)))
                {
                    using (FileStream fs = new FileStream(Path.Combine(AppController.ApplicationFolder, "LKG_" + SettingsFile.SettingsFileName), FileMode.OpenOrCreate))
                    {
                        this.settings = (List<SettingsSchema>)serializer.Deserialize(fs);
                    }
                }
                else
                {
                    settings = new List<SettingsSchema>();
                }
            }
            else
            {
                // save file as last known good
                SaveSettings(true);
            }

            settingsLoaded = true;
        }

        /// <summary>
        /// Writes settings to the settings file
        /// </summary>
        private void SaveSettings(bool saveAsLastKnownGood)
        {
            XmlSerializer serializer = new XmlSerializer(this.settings.GetType());
            string fileName = SettingsFile.SettingsFileName;
            if (saveAsLastKnownGood)
            {
                fileName = "LKG_" + fileName;
            }

            using (FileStream fs = new FileStream(Path.Combine(AppController.ApplicationFolder, fileName), FileMode.Create))
            {
                serializer.Serialize(fs, this.settings);
            }
        }

        /// <summary>
        /// Sets the specified property within the settings file with the
        /// specified string value. If a setting with the specified ID does not
        /// exist then a new element will be created and inserted at the end.
        /// </summary>
        /// <param name="id">The Enum ID of the setting to change</param>
        /// <param name="newValue">The new string value to save</param>
        public void SetProperty(ConfigProperties id, string newValue)
        {
            this.LoadSettings();

            try
            {
                SettingsSchema setting = this.settings.FirstOrDefault(s => s.Key.Equals(id.ToString()));

                if (setting != null)
                {
                    setting.Value = newValue;
                }
                else
                {
                    this.settings.Add(new SettingsSchema() { Key = id.ToString(), Value = newValue });
                }
            }
            catch
            {
                this.settings.Add(new SettingsSchema() { Key = id.ToString(), Value = newValue });
            }

            this.SaveSettings(false);
        }

        /// <summary>
        /// Sets the specified property within the settings file with the
        /// specified int value. Refer to SetProperty(string, string)
        /// </summary>
        /// <param name="id">The Enum ID of the setting to change</param>
        /// <param name="newValue">The new value to save</param>
        public void SetProperty(ConfigProperties id, int newValue)
        {
            this.SetProperty(id, newValue.ToString());
        }

        /// <summary>
        /// Gets the string value for the specified property within the
        /// settings file.
        /// </summary>
        /// <param name="id">The Enum ID of the setting</param>
        /// <returns>A string object containing the value of the property</returns>
        public string GetString(ConfigProperties id)
        {
            this.LoadSettings();

            string value = string.Empty;

            try
            {
                SettingsSchema setting = this.settings.FirstOrDefault(s => s.Key.Equals(id.ToString()));
                if (setting != null)
                {
                    value = setting.Value;
                }
            }
            catch
            {
                // Don't handle any upstream errors from trying to read a 
                // non-existent setting, need to be able to add to the
                // settings file on a per-revision basis
            }

            return value;
        }

        /// <summary>
        /// Gets the int value for the specified property within the
        /// settings file.
        /// </summary>
        /// <param name="id">The Enum ID of the setting</param>
        /// <returns>An int object containing the value of the property</returns>
        public int GetInt(ConfigProperties id)
        {
            string val = GetString(id);
            if (string.IsNullOrEmpty(val))
            {
                return 0;
            }

            return int.Parse(val);
        }

        /// <summary>
        /// Sets the specified property within the settings file with the
        /// newly encrypted string value of the settings in a BCD buffer.
        /// If a setting with the specified ID does not exist then a new
        /// element will be created and inserted at the end.
        /// </summary>
        /// <param name="id">The Enum ID of the setting to change</param>
        /// <param name="newValue">The new string value to save</param>
        public void SetEncryptedProperty(ConfigProperties id, string newValue)
        {
            this.SetProperty(id, SettingsManager.Encrypt(newValue));
        }

        /// <summary>
        /// Gets the encrypted property by the specified id and
        /// returns it in a decrypted version.
        /// </summary>
        /// <param name="id">The id of the setting to return</param>
        /// <returns>A decrypted string value</returns>
        public string GetEncryptedString(ConfigProperties id)
        {
            return SettingsManager.Decrypt(this.GetString(id));
        }

        public void ResetToDefault()
        {
            this.SetProperty(ConfigProperties.ActivationKey, string.Empty);
            this.SetProperty(ConfigProperties.EncryptionID, string.Empty);
            this.SetProperty(ConfigProperties.EncryptionKey, string.Empty);
            this.SetProperty(ConfigProperties.TemplateURI, string.Empty);
            this.SetProperty(ConfigProperties.MediaServerURI, string.Empty);
            this.SetProperty(ConfigProperties.XMLDownloadURI, string.Empty);
            this.SetProperty(ConfigProperties.XMLUploadURI, string.Empty);
            this.SetProperty(ConfigProperties.InstallStatus, "register");
        }
    }
}
