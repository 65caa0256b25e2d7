using System;
using System.Linq;
using System.Text;
using Priridex.Logging;
using System.ComponentModel;

namespace Priridex.Settings
{
    /// <summary>
    /// Provides an interface to read and write the settings
    /// through ISettingsStorage object - persistent storage.
    /// </summary>
    public static class SettingsManager
    {
        private static ISettingsStorage settings = new SettingsFile();

        /// <summary>
        /// Gets and sets the ISettingsStorage - default is SettingsFile
        /// </summary>
        public static ISettingsStorage Settings
        {
            get { return settings; }
            set { settings = value; }
        }

        private const long mask1 = unchecked((long)0xFFFFFFFF00000000);
        private const long mask2 = 0x00000000FFFFFFFF;

        /// <summary>
        /// Performs an encryption algorithm on the string data passed
        /// </summary>
        /// <param name="data">string data to encrypt</param>
        /// <returns>Encrypted string</returns>
        public static string Encrypt(string data)
        {
            string ret = string.Empty;

            // Convert string into byte array
            byte[] bytes = Encoding.UTF8.GetBytes(data);

            string enc = Settings.GetString(ConfigProperties.EncryptionID);
            if(!string.IsNullOrEmpty(enc))
            {
                try
                {
                    // Split encryption ID into two random seeds 
                    long s = Convert.ToInt64(enc, 16);
                    Random random1 = new Random((int)((s & mask1) >> 32));
                    Random random2 = new Random((int)(s & mask2));

                    // Adjust the bytes by random amount
                    for (int i = 0; i < bytes.Length; ++i)
                    {
                        bytes[i] -= (byte)random1.Next(-13, 13);
                        bytes[i] += 6;
                        bytes[i] += (byte)random2.Next(-7, 5);
                    }

                    // Convert byte array back into a string
                    try
                    {
                        ret = Encoding.UTF8.GetString(bytes);
                    }
                    catch (Exception ex)
                    {
                        LogManager.Log(LoggingLevel.LOG_ERROR, "Error setting encrypted registry string: " + ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Log(LoggingLevel.LOG_ERROR, "Error parsing encryption ID:" + ex.Message);
                }
            }

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(ret));
        }

        /// <summary>
        /// Performs a decryption algorithm on the string data passed
        /// </summary>
        /// <param name="data">string data to decrypt</param>
        /// <returns>Decrypted string</returns>
        public static string Decrypt(string data)
        {
            string enc = Settings.GetString(ConfigProperties.EncryptionID);

            string licenseExpDate = Settings.GetString(ConfigProperties.LicenseExpiryDate);

            string ret = string.Empty;

            string decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(data));

            if ((!string.IsNullOrEmpty(data)) && (!string.IsNullOrEmpty(enc)) && (!string.IsNullOrEmpty(licenseExpDate)))
            {
                // Convert string into byte array
                byte[] bytes = Encoding.UTF8.GetBytes(decoded);

                try
                {
                    // Split encryption ID into two random seeds
                    long s = Convert.ToInt64(enc, 16);
                    Random random1 = new Random((int)((s & mask1) >> 32));
                    Random random2 = new Random((int)(s & mask2));

                    // Adjust the bytes by random amount
                    for (int i = 0; i < bytes.Length; ++i)
                    {
                        bytes[i] += (byte)random1.Next(-13, 13);
                        bytes[i] -= 6;
                        bytes[i] -= (byte)random2.Next(-7, 5);
                    }

                     // Convert byte array back into a string
                    try
                    {
                        ret = Encoding.UTF8.GetString(bytes);
                    }
                    catch (Exception ex)
                    {
                        LogManager.Log(LoggingLevel.LOG_ERROR, "Error parsing decrypted value: " + ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Log(LoggingLevel.LOG_ERROR, "Error parsing encryption ID:" + ex.Message);
                }
            }

            if (licenseExpDate == "EXPIRED")
            {
                ret = licenseExpDate;
            }

            return ret;
        }

        /// <summary>
        /// Copies settings from src to dest setting implementations
        /// </summary>
        /// <param name="src">Source ISettingsStorage Implementation</param>
        /// <param name="dest">Destination ISettingsStorage Implementation</param>
        public static void MigrateSettings(ISettingsStorage src, ISettingsStorage dest)
        {
            try
            {
                var types = Enum.GetValues(typeof(ConfigProperties));
                foreach(ConfigProperties property in types)
                {
                    string type = string.Empty;

                    var memInfo = property.GetType().GetField(property.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
                    if(memInfo.Length != 0)
                    {
                        type = (memInfo[0] as DescriptionAttribute).Description;
                    }

                    // Only migrate what the source holds; an empty value leaves the setting as it is
                    string value = src.GetString(property);
                    if (string.IsNullOrEmpty(value))
                    {
                        continue;
                    }
                    
                    switch(type)
                    {
                        case "Int":
                            // Cannot guarantee version numbering when reading from registry, so translate to string value
                            // when migrating
                            dest.SetProperty(property, src.GetInt(property));
                            break;
                        case "String":
                        case "Encrypted":
                            dest.SetProperty(property, value);
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // Exception will be thrown if source does not actually exist
            }
        }
    }
}
