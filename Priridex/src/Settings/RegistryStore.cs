/*
 * Holds the application's configuration as a fixed table of named registry values, each with a
 * default and flags for blanks, dynamic reloading and UI read-only status, and serves them from
 * memory by ConfigID. Reads come from the application key under HKEY_LOCAL_MACHINE, optionally
 * falling back to any HKEY_USERS profile, while writes go to the current-user key and are then
 * repeated under HKEY_LOCAL_MACHINE. Callers typically call Read or ReadAnyUser, query with
 * GetString or GetInt, then persist edits with SetValue plus write, or with WriteValue.
 * ISettingsStorage members address values by ConfigProperties name, and a static routine edits a
 * binary value under HKEY_CLASSES_ROOT.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using Priridex.Logging;
using Priridex.Properties;
using System.Configuration;
using System.Security.Policy;

namespace Priridex.Settings
{
    /// <summary>
    /// Every lookup in this class is a linear scan of registryCollection that stops at the first
    /// match, so the order of table entries only matters if two entries share an ID or a name.
    /// </summary>
    public class RegistryStore : ISettingsStorage
    {
        // Our RegistrySettings object
        public static RegistryStore inst = new RegistryStore();

        // Configuration enumeration
        public enum ConfigID
        {
            /// <summary>
            /// E_CONFIG_UNKNOWN and E_CONFIG_END_OF_LIST have no table entry, so GetString returns
            /// an empty string for them and SetValue returns false.
            /// </summary>
            E_CONFIG_UNKNOWN = 0,
            E_CONFIG_APP_VERSION,
            E_CONFIG_ACTREQ_PERIOD,
            E_CONFIG_ACTREQ_DITHER,
            E_CONFIG_NOREPREQ_PERIOD,
            E_CONFIG_ERRREQ_PERIOD,
            E_CONFIG_MINREQ_PERIOD,
            E_CONFIG_DISPLAY_DOMAIN,
            E_CONFIG_DISPLAY_URI,
            E_CONFIG_CONTENT_DOMAIN,
            E_CONFIG_CONTENT_URI,
            E_CONFIG_CONTENT_ACCESS_TIMEOUT,
            E_CONFIG_NOWEBCOM_URI,
            E_CONFIG_MAXCOM_RETRIES,
            E_CONFIG_DOWNLOAD_PROGRESS_TIMEOUT,
            E_CONFIG_ENCRYPTION_ID,
            E_CONFIG_LOGGING_LEVEL,
            E_CONFIG_UPDATE_NAME,
            E_CONFIG_UPDATE_TIME,
            E_CONFIG_UPDATE_CHECK_PERIOD,
            E_CONFIG_EXPIRED_LOGIN_PERIOD,
            E_CONFIG_UNLOCK_ENABLED,
            E_CONFIG_BROWSER_MAX_HOURS,
            E_CONFIG_BROWSER_RESTART_FROM,
            E_CONFIG_BROWSER_RESTART_TO,
            E_CONFIG_INVREQ_PERIOD,
            E_CONFIG_INSTALL_URI,
            E_CONFIG_UNINSTALL_URI,
            E_CONFIG_MEDIA_DIRECTORY,
            E_CONFIG_SPLASH_URI,
            E_CONFIG_END_OF_LIST	// dummy value
        };

        // Private registry item structure
        private struct RegistryItem
        {
            /// <summary>
            /// The key callers use with GetString, GetInt, SetValue and WriteValue(ConfigID).
            /// </summary>
            public ConfigID ValueID;
            /// <summary>
            /// The registry value name; WriteValue(string) matches it case-insensitively, but
            /// GetIDFromString matches it case-sensitively.
            /// </summary>
            public string ValueName;
            /// <summary>
            /// The current in-memory value. LoadDefaults copies ValueDefault into it, ReadSettings
            /// overlays registry data, and SetValue and WriteValue change it.
            /// </summary>
            public string ValueData;
            public string ValueDefault;
            /// <summary>
            /// When false, ReadSettings replaces a stored null or empty value with ValueDefault.
            /// </summary>
            public bool BlankAllowed;
            /// <summary>
            /// Only entries with this flag set are refreshed by ReadDynamicSettings.
            /// </summary>
            public bool DynamicSetting;
            /// <summary>
            /// Entries with this flag are skipped by write(), so their registry values are never
            /// overwritten by a bulk write; WriteValue still writes them when asked by name.
            /// </summary>
            public bool ReadOnly;            
        };

        /// <summary>
        /// Built once in the constructor; its length never changes afterwards.
        /// </summary>
        private RegistryItem[] registryCollection = null;

        /// <summary>
        /// Set by SetValue, by LoadDefaults when a registry value differs from its default, and by
        /// OpenRegistryBranch on an exception; cleared by Read, ReadAnyUser and each pass of write
        /// that opened the key.
        /// </summary>
        private bool dataChanged;

        /// <summary>
        /// The defaults that use Application.StartupPath and Application.ProductVersion are
        /// computed once, when this constructor runs.
        /// </summary>
        public RegistryStore()
        {
            // Entry order does not follow the ConfigID order. ApplicationVersion has BlankAllowed
            // false, so a blank stored version is read back as the running product version.
            registryCollection = new RegistryItem[]
            {			// Value name                   // Stored Value ID                     // Default Data   	// Blank is Allowed 	// Dynamic 		// Read Only (from UI)
               new RegistryItem {ValueName = "ActionRequestPeriod", ValueID = ConfigID.E_CONFIG_ACTREQ_PERIOD, ValueDefault = "30", BlankAllowed = true, DynamicSetting = true, ReadOnly = false},
               new RegistryItem {ValueName = "ActionRequestDither", ValueID = ConfigID.E_CONFIG_ACTREQ_DITHER, ValueDefault = "5", BlankAllowed = true, DynamicSetting = true, ReadOnly = false},
               new RegistryItem {ValueName = "NoReplyRequestPeriod", ValueID = ConfigID.E_CONFIG_NOREPREQ_PERIOD, ValueDefault = "2", BlankAllowed = true, DynamicSetting = true, ReadOnly = false},
                new RegistryItem {ValueName = "InvalidRequestPeriod", ValueID = ConfigID.E_CONFIG_INVREQ_PERIOD, ValueDefault = "15", BlankAllowed = true, DynamicSetting = false, ReadOnly = false},
               new RegistryItem {ValueName = "ErrorRequestPeriod", ValueID = ConfigID.E_CONFIG_ERRREQ_PERIOD, ValueDefault = "1", BlankAllowed = true, DynamicSetting = true, ReadOnly = false},
               new RegistryItem {ValueName = "MinRequestPeriod", ValueID = ConfigID.E_CONFIG_MINREQ_PERIOD, ValueDefault = "1", BlankAllowed = true, DynamicSetting = true, ReadOnly = false},
               new RegistryItem {ValueName = "DisplayDomain", ValueID = ConfigID.E_CONFIG_DISPLAY_DOMAIN, ValueDefault = "http://portal.example/", BlankAllowed = false, DynamicSetting = false, ReadOnly = true},
               new RegistryItem {ValueName = "PrimaryURI", ValueID = ConfigID.E_CONFIG_DISPLAY_URI, ValueDefault = String.Empty, BlankAllowed = true, DynamicSetting = false, ReadOnly = false},
               new RegistryItem {ValueName = "ContentDomain", ValueID = ConfigID.E_CONFIG_CONTENT_DOMAIN, ValueDefault = "https://portal.example/", BlankAllowed = false, DynamicSetting = false, ReadOnly = true},
               new RegistryItem {ValueName = "ContentServerURI", ValueID = ConfigID.E_CONFIG_CONTENT_URI, ValueDefault = String.Empty, BlankAllowed = true, DynamicSetting = false, ReadOnly = false},
               new RegistryItem {ValueName = "InstallURI", ValueID = ConfigID.E_CONFIG_INSTALL_URI, ValueDefault = String.Empty, BlankAllowed = false, DynamicSetting = false, ReadOnly = false},
               new RegistryItem {ValueName = "UnInstallURI", ValueID = ConfigID.E_CONFIG_UNINSTALL_URI, ValueDefault = String.Empty, BlankAllowed = false, DynamicSetting = false, ReadOnly = false},
               new RegistryItem {ValueName = "SplashURI", ValueID = ConfigID.E_CONFIG_SPLASH_URI, ValueDefault = Application.StartupPath + @"\splash01.jpg", BlankAllowed = true, DynamicSetting = false, ReadOnly = true},
               new RegistryItem {ValueName = "NoWebCommsURI", ValueID = ConfigID.E_CONFIG_NOWEBCOM_URI, ValueDefault = Application.StartupPath + @"\splash404.jpg", BlankAllowed = true, DynamicSetting = false, ReadOnly = true},
               new RegistryItem {ValueName = "MaxCommsRetries", ValueID = ConfigID.E_CONFIG_MAXCOM_RETRIES, ValueDefault = "30", BlankAllowed = true, DynamicSetting = true, ReadOnly = false},
               new RegistryItem {ValueName = "EncryptionID", ValueID = ConfigID.E_CONFIG_ENCRYPTION_ID, ValueDefault = String.Empty, BlankAllowed = true, DynamicSetting = false, ReadOnly = false},       // not in UI
               new RegistryItem {ValueName = "UpdateExecutable", ValueID = ConfigID.E_CONFIG_UPDATE_NAME, ValueDefault = String.Empty, BlankAllowed = true, DynamicSetting = true, ReadOnly = false},
               new RegistryItem {ValueName = "UpdateTime", ValueID = ConfigID.E_CONFIG_UPDATE_TIME, ValueDefault = String.Empty, BlankAllowed = true, DynamicSetting = true, ReadOnly = false},       // not in UI
               new RegistryItem {ValueName = "UpdateCheckPeriod", ValueID = ConfigID.E_CONFIG_UPDATE_CHECK_PERIOD, ValueDefault = "1", BlankAllowed = true, DynamicSetting = true, ReadOnly = false},
               new RegistryItem {ValueName = "ExpiredLoginPeriod", ValueID = ConfigID.E_CONFIG_EXPIRED_LOGIN_PERIOD, ValueDefault = "30", BlankAllowed = true, DynamicSetting = false, ReadOnly = false},
               new RegistryItem {ValueName = "UnlockerEnabled", ValueID = ConfigID.E_CONFIG_UNLOCK_ENABLED, ValueDefault = "1", BlankAllowed = false, DynamicSetting = true, ReadOnly = false},
               new RegistryItem {ValueName = "BrowserMaxHours", ValueID = ConfigID.E_CONFIG_BROWSER_MAX_HOURS, ValueDefault = "16", BlankAllowed = false, DynamicSetting = true, ReadOnly = false},
               new RegistryItem {ValueName = "BrowserRestartFrom", ValueID = ConfigID.E_CONFIG_BROWSER_RESTART_FROM, ValueDefault = "1", BlankAllowed = false, DynamicSetting = true, ReadOnly = false},
               new RegistryItem {ValueName = "BrowserRestartTo", ValueID = ConfigID.E_CONFIG_BROWSER_RESTART_TO, ValueDefault = "5", BlankAllowed = false, DynamicSetting = true, ReadOnly = false},
               new RegistryItem {ValueName = "CmsAccessTimeout", ValueID = ConfigID.E_CONFIG_CONTENT_ACCESS_TIMEOUT, ValueDefault = "0", BlankAllowed = false, DynamicSetting = true, ReadOnly = false},
               new RegistryItem {ValueName = "MediaLocation", ValueID = ConfigID.E_CONFIG_MEDIA_DIRECTORY, ValueDefault = @"C:\Program Files\I-Vue\Media", BlankAllowed = false, DynamicSetting = false, ReadOnly = true},	// not used at the moment but could support reg keys in the future.
               new RegistryItem {ValueName = "LoggingLevel", ValueID = ConfigID.E_CONFIG_LOGGING_LEVEL, ValueDefault = "0", BlankAllowed = true, DynamicSetting = true, ReadOnly = false},
                // Application Version must always EXIST!
               new RegistryItem {ValueName = "ApplicationVersion", ValueID = ConfigID.E_CONFIG_APP_VERSION , ValueDefault =  Application.ProductVersion, BlankAllowed = false, DynamicSetting = false, ReadOnly = false},
               new RegistryItem {ValueName = "DownloadProgressTimeout", ValueID = ConfigID.E_CONFIG_DOWNLOAD_PROGRESS_TIMEOUT, ValueDefault = "4", BlankAllowed = false, DynamicSetting = true, ReadOnly = false}
            };
        }

        /// <summary>
        /// True when in-memory values may differ from what is stored. A write() whose machine pass
        /// cannot open or create the key leaves this true, because that pass sets the flag and
        /// never clears it.
        /// </summary>
        public bool Changed
        {
            get
            {
                return dataChanged;
            }
        }


        /// <summary>
        /// Method to initialise the registry settings. The values are set to defaults and then
        /// replaced by those present in the registry.
        /// </summary>
        public void Read()
        {
            // Defaults come first so that any value missing from the registry keeps its default
            // after the overlay.
            LoadDefaults();
            // forceAll reads every entry, not just dynamic ones; anyUser false limits the lookup
            // to the HKEY_LOCAL_MACHINE key.
            ReadSettings(true, false);
            // This clears the flag LoadDefaults may have set, so Changed is false right after a
            // read whatever the comparison found.
            dataChanged = false;
        }

        /// <summary>
        /// Same as Read, except that when the machine key is missing the first HKEY_USERS profile
        /// holding the application key is used.
        /// </summary>
        public void ReadAnyUser()
        {
            LoadDefaults();
            ReadSettings(true, true);
            dataChanged = false;
        }

        /// <summary>
        /// Refreshes only DynamicSetting entries. It does not reload defaults or reset Changed, so
        /// static entries and pending SetValue edits stay as they are.
        /// </summary>
        public void ReadDynamicSettings()
        {
            ReadSettings(false, false);
        }

        /// <summary>
        /// Resets every entry to its default, then reports through Changed whether the stored
        /// machine values differ from those defaults.
        /// </summary>
        public void LoadDefaults()
        {
            RegistryKey iVueKey;

            // start by loading default settings
            for (int x = 0; x < registryCollection.Length; x++)
            {
                // Overwrites any unsaved SetValue edits as well as values read earlier.
                registryCollection[x].ValueData = registryCollection[x].ValueDefault;
            }

            dataChanged = false;

            // Opens the HKEY_LOCAL_MACHINE branch read-only without creating it; if it is missing,
            // Changed stays false.
            iVueKey = OpenRegistryBranch(false, false, true);
            if (iVueKey != null)
            {
                for (int i = 0; i < registryCollection.Length; i++)
                {
                    try
                    {
                        string value = (string)iVueKey.GetValue(registryCollection[i].ValueName);
                        // A value absent from the registry reads as null, which never equals a
                        // default string, so a missing value counts as a change. A non-string
                        // value makes the cast above throw, which is logged and skipped.
                        if (!registryCollection[i].ValueData.Equals(value))
                        {
                            dataChanged = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.Log(LoggingLevel.LOG_ERROR, string.Format(LogMessages.RegistryComparisionException, registryCollection[i].ValueName, ex.Message));
                    }
                }
                iVueKey.Close();
            }
        }


        #region WRITE REGISTRY SETTINGS

        /// <summary>
        /// Persists all non-read-only entries to the current-user key and then to the machine key.
        /// </summary>
        public void write()
        {
            write(false);
        }


        /// <summary>
        /// Called first with false for HKEY_CURRENT_USER and then recursively with true for
        /// HKEY_LOCAL_MACHINE. The branch is created when missing, which for the machine hive needs
        /// administrative rights.
        /// </summary>
        private void write(bool localMachine)
        {
            RegistryKey iVueKey = OpenRegistryBranch(true, false, localMachine);
            if (iVueKey != null)
            {
                for (int i = 0; i < registryCollection.Length; i++)
                {
                    // Read-only entries are never written here, so the registry keeps whatever
                    // value it already holds for them.
                    if (!registryCollection[i].ReadOnly)
                    {
                        // A null ValueData falls back to the default, so a null is never passed to
                        // SetValue.
                        string writeData = registryCollection[i].ValueDefault;
                        if (registryCollection[i].ValueData != null)
                        {
                            writeData = registryCollection[i].ValueData;
                        }

                        try
                        {
                            iVueKey.SetValue(registryCollection[i].ValueName, writeData);
                        }
                        catch (Exception ex)
                        {
                            LogManager.Log(LoggingLevel.LOG_ERROR, "Exception writing registry value '" + registryCollection[i].ValueName + "', (Data = '" + writeData + "') : " + ex.Message);
                        }
                    }
                }
                // Cleared even if some individual values failed to write, because those failures
                // are only logged.
                dataChanged = false;
                iVueKey.Close();
            }
            // write it to the HKLM as well...
            if (!localMachine)
            {
                // The machine pass reports nothing back; its failures are only logged.
                write(true);
            }
        }

        #endregion

        #region READ/WRITE STRING VALUES

        /// <summary>
        /// Returns the in-memory value only, without touching the registry. An ID with no table
        /// entry yields an empty string.
        /// </summary>
        public string GetString(ConfigID id)
        {
            string data;

            data = string.Empty;
            for (int i = 0; i < registryCollection.Length; i++)
            {
                if (registryCollection[i].ValueID == id)
                {
                    data = registryCollection[i].ValueData;
                    break;
                }
            }
            return data;
        }

        #endregion

        # region READ/WRITE INTEGERS

        /// <summary>
        /// Parses the in-memory value. An unknown ID or a blank stored value gives Convert.ToInt32
        /// an empty string, which throws FormatException, as does non-numeric text such as "abc".
        /// </summary>
        public int GetInt(ConfigID id)
        {
            string data;
            
            data = string.Empty;
            for (int i = 0; i < registryCollection.Length; i++)
            {
                if (registryCollection[i].ValueID == id)
                {
                    data = registryCollection[i].ValueData;
                    break;
                }
            }
            // A null ValueData would convert to 0, but ReadSettings and LoadDefaults fill every
            // entry with a string first.
            return Convert.ToInt32(data);
        }


        #endregion

        #region GENERAL WRITE FUNCTION

        /// <summary>
        /// Changes memory only and marks Changed; nothing reaches the registry until write() is
        /// called. Returns false when the ID has no table entry.
        /// </summary>
        public bool SetValue(ConfigID id, string newValue)
        {
            bool rv = false;
            for (int i = 0; i < registryCollection.Length; i++)
            {
                if (registryCollection[i].ValueID == id)
                {
                    registryCollection[i].ValueData = newValue;
                    dataChanged = true;
                    rv = true;
                    break;
                }
            }
            return rv;
        }


        /// <summary>
        /// Maps the ID to its value name and writes immediately to both hives and to memory. An ID
        /// missing from the table, or a failed current-user write, is logged and returns false.
        /// </summary>
        public bool WriteValue(ConfigID id, string newValue)
        {
            bool rv = false;
            for (int i = 0; i < registryCollection.Length; i++)
            {
                if (registryCollection[i].ValueID == id)
                {
                    rv = WriteValue(registryCollection[i].ValueName, newValue, false);
                    break;
                }
            }
            if (!rv)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "WriteValue failed for registry id " + id.ToString() );
            }
            return rv;
        }


        /// <summary>
        /// When localMachine is false this writes the current-user key, then calls itself once for
        /// the machine key. Only the current-user result is returned.
        /// </summary>
        public bool WriteValue(string valueName, string valueData, bool localMachine)
        {
            bool retval = false;
            RegistryKey iVueKey = OpenRegistryBranch(true, false, localMachine);

            if (iVueKey == null)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "WriteValue cannot access/create registry branch");
            } 
            else
            {
                try
                {
                    // The registry is written before memory, so a failed write leaves the
                    // in-memory value unchanged.
                    iVueKey.SetValue(valueName, valueData);
                    for (int i = 0; i < registryCollection.Length; i++)
                    {
                        // A name with no table entry is still written to the registry, but nothing
                        // in memory changes.
                        if (registryCollection[i].ValueName.Equals(valueName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            registryCollection[i].ValueData = valueData;
                            break;
                        }
                    }
                    retval = true;
                }
                catch (Exception ex)
                {
                    LogManager.Log(LoggingLevel.LOG_ERROR, string.Format(LogMessages.RegistryWriteFailureException, valueName, ex.Message));
                }
                iVueKey.Close();
            }
            // write it to the HKLM as well...
            if (!localMachine)
            {
                // Runs even when the current-user write failed, so the machine key can end up with
                // the new value while the caller gets false.
                WriteValue(valueName, valueData, true);
            }
            // The result of the machine pass above is discarded.
            return retval;
        }

        /// <summary>
        /// Case-sensitive match on the value name, so "loggingLevel" returns E_CONFIG_UNKNOWN while
        /// "LoggingLevel" returns E_CONFIG_LOGGING_LEVEL.
        /// </summary>
        public ConfigID GetIDFromString(string key)
        {
            ConfigID rv = ConfigID.E_CONFIG_UNKNOWN;

            for (int i = 0; i < registryCollection.Length; i++)
            {
                if (registryCollection[i].ValueName.Equals(key))
                {
                    rv = registryCollection[i].ValueID;
                    break;
                }
            }
            return rv;
        }

        #endregion

        #region ISettingsStorage

        /// <summary>
        /// Reads the value named after the setting from the branch ReadSettings reads. A missing
        /// branch throws (MigrateSettings then migrates nothing); a missing value is empty.
        /// </summary>
        public string GetString(ConfigProperties id)
        {
            RegistryKey iVueKey = OpenRegistryBranch(false, false, true);
            if (iVueKey == null)
            {
                throw new InvalidOperationException("Registry branch " + Priridex.Properties.Settings.Default.AppRegKeyName + " not found");
            }
            // The enum member name is used as the value name, so ConfigProperties members only
            // find data when their names match registry value names.
            object value = iVueKey.GetValue(id.ToString());
            iVueKey.Close();
            // ToString turns a DWORD value into its decimal text, so integer and string values
            // both come back as strings.
            return (value == null) ? string.Empty : value.ToString();
        }

        /// <summary>
        /// An empty or missing value gives 0; any other text must parse as an integer or int.Parse
        /// throws FormatException.
        /// </summary>
        public int GetInt(ConfigProperties id)
        {
            string val = GetString(id);
            return string.IsNullOrEmpty(val) ? 0 : int.Parse(val);
        }

        /// <summary>
        /// Goes to both hives through WriteValue and updates memory when the name matches a table
        /// entry; the boolean result is dropped.
        /// </summary>
        public void SetProperty(ConfigProperties id, string newValue)
        {
            WriteValue(id.ToString(), newValue, false);
        }

        public void SetProperty(ConfigProperties id, int newValue)
        {
            SetProperty(id, newValue.ToString());
        }

        /// <summary>
        /// Only the text returned by SettingsManager.Encrypt is stored, and GetEncryptedString
        /// reverses it with SettingsManager.Decrypt.
        /// </summary>
        public void SetEncryptedProperty(ConfigProperties id, string newValue)
        {
            SetProperty(id, SettingsManager.Encrypt(newValue));
        }

        public string GetEncryptedString(ConfigProperties id)
        {
            return SettingsManager.Decrypt(GetString(id));
        }

        /// <summary>
        /// Defaults are loaded into memory and then written to both hives; read-only entries keep
        /// their stored values because write() skips them.
        /// </summary>
        public void ResetToDefault()
        {
            LoadDefaults();
            write();
        }

        /// <summary>
        /// Creating defaults is the same operation as resetting to them.
        /// </summary>
        public void CreateDefault()
        {
            ResetToDefault();
        }

        #endregion

        #region DELETE REGISTRY SETTINGS

        /// <summary>
        /// Deletes the current-user profiles' keys first and then the machine key, returning only
        /// the first pass's result.
        /// </summary>
        public bool DeleteAll()
        {
            return DeleteAll(false);
        }

        /// <summary>
        /// Removes the application key under every HKEY_USERS profile. The machine pass removes
        /// the application key under HKEY_LOCAL_MACHINE itself. Only the first pass's result is
        /// returned.
        /// </summary>
        private bool DeleteAll(bool localMachine)
        {
            string appreg;
            RegistryKey baseRegKey;
            bool retval = true;
            bool changedconfig = false;

            try
            {
                // enumerate profiles (as users) for our settings

                baseRegKey = Registry.Users;
                if (localMachine)
                {
                    baseRegKey = Registry.LocalMachine;
                }

                // The machine pass uses a single null placeholder so the loop body runs exactly
                // once, with no profile prefix.
                string[] userKeys = localMachine ? new string[] { null } : baseRegKey.GetSubKeyNames();
                for (int i = 0; i < userKeys.Length; i++)
                {
                    // For a profile named S this builds the path S\ followed by AppRegKeyName,
                    // relative to HKEY_USERS.
                    appreg = (localMachine ? string.Empty : userKeys[i] + "\\") + Priridex.Properties.Settings.Default.AppRegKeyName;
                    RegistryKey appKey = baseRegKey.OpenSubKey(appreg, true);
                    if (appKey != null)
                    {
                        // The key is opened only to test that it exists and is closed before it is
                        // deleted.
                        appKey.Close();
                        try
                        {
                            // DeleteSubKey throws when the key still has subkeys, and touching
                            // other users' profiles needs the matching rights; either failure is
                            // logged per profile without stopping the loop.
                            baseRegKey.DeleteSubKey(appreg);
                        }
                        catch (Exception ex)
                        {
                            LogManager.Log(LoggingLevel.LOG_ERROR, string.Format(LogMessages.DeletingConfigurationKeyException, appreg , ex.Message));
                        }
                        // Set even when the delete above failed, so the summary message below can
                        // be logged without anything having been removed.
                        changedconfig = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception deleting configuration :" + ex.Message);
                retval = false;
            }

            if (changedconfig)
            {
                LogManager.Log(LoggingLevel.LOG_ALWAYS, "Deleted all configuration settings");
            }

            // delete it from HKLM as well...
            if (!localMachine)
            {
                DeleteAll(true);
            }
            return retval;
        }

        #endregion

        #region SAMI SUBTITLE bug removal

        //Apply the fix specified here:
        //http://support.microsoft.com/kb/2592358

        //The subtitle issue only seems to occur in XP
        //Its may also occur in older versions of Vista, but there is nothing earlier than SP2 deployed
        //Don't really know if anything different / new has to be done for Vista / 2008
        public static bool PromoteSamiRenderer()
        {
            // Returns true only when the second step rewrote the value. Any exception in either
            // step returns false, and a read failure means no write is attempted.
            bool bPromoted = false;		// holds if SAMI was promoted

            // Tracks the largest 32-bit integer found at byte offset 4 of any subkey's FilterData;
            // it starts at 0, so values of 0 or below never raise it.
            int highestMerit = 0;

            RegistryKey samiKey;

            Microsoft.Win32.RegistryKey subKey;

            Microsoft.Win32.RegistryKey classesKey;

            try
            {
                classesKey = Microsoft.Win32.Registry.ClassesRoot;

                // If this key is missing, OpenSubKey returns null and the foreach below throws
                // NullReferenceException, which the catch turns into a false result.
                samiKey = classesKey.OpenSubKey(@"CLSID\{083863F1-70DE-11D0-BD40-00A0C911CE86}\Instance", true);

                // The subkey rewritten in the second step sits under this same key, so its own
                // value is included in the maximum and it is only changed when another subkey's
                // value is strictly larger.
                foreach (var subKeyName in samiKey.GetSubKeyNames())
                {
                    subKey = samiKey.OpenSubKey(subKeyName);

                    foreach (string val in subKey.GetValueNames())
                    {
                        string strData = string.Empty;

                        switch (val)
                        {
                            case "FilterData":
                                int merit = 0;
                                
                                // Reads four bytes starting at index 4 in machine byte order. A
                                // value shorter than eight bytes or of another type throws, which
                                // aborts the whole scan.
                                merit = BitConverter.ToInt32((byte[])subKey.GetValue(val) , 4);

                                if (merit > highestMerit)
                                {
                                    highestMerit = merit;
                                    LogManager.Log(LoggingLevel.LOG_INFO, "New highest merit: " + highestMerit.ToString() + "\n");
                                }
                                break;
                            case "FriendlyName":
                                strData = (string)subKey.GetValue(val);
                                break;
                            default:
                                break;
                        }
                    }
                    subKey.Close();
                }
                samiKey.Close();
            }
            catch (Exception ex)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception reading registry value: " + ex.Message + "\n Unable to apply subtitle fix");
                //Must not continue as we will not then have the correct value to use, so simple return
                return false;
            }
            try
            {
                // Opened writable, so this step needs write access to HKEY_CLASSES_ROOT; without
                // it an exception is thrown and the method returns false.
                subKey = classesKey.OpenSubKey(@"CLSID\{083863F1-70DE-11D0-BD40-00A0C911CE86}\Instance\{48025243-2D39-11CE-875D-00608CB78066}", true);

                foreach (var val in subKey.GetValueNames())
                {
                    if (val == "FilterData")
                    {
                        // The same offset-4 integer is compared here, so a value equal to the
                        // maximum is left untouched.
                        byte[] value = (byte[])subKey.GetValue(val);

                        // Is the merit lower than the highest?
                        if (BitConverter.ToInt32(value, 4) < highestMerit)
                        {
                            //Convert the highestMerit to a byte array
                            byte[] highestmeritBytes = BitConverter.GetBytes(highestMerit);

                            string bitConv = BitConverter.ToString(value);
                            bitConv = bitConv.Replace("-", string.Empty);
                            LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Old Value: " + bitConv + "\n-------------------------------------\n");

                            // Update bytes that need modifying within the array
                            value[4] = highestmeritBytes[0];
                            // Bytes 4 to 7 are replaced with the maximum in the same byte order
                            // BitConverter.GetBytes produced, so reading them back with ToInt32 at
                            // offset 4 yields exactly highestMerit; every other byte is kept.
                            value[5] = highestmeritBytes[1];
                            value[6] = highestmeritBytes[2];
                            value[7] = highestmeritBytes[3];

                            bitConv = BitConverter.ToString(value);
                            bitConv = bitConv.Replace("-", string.Empty);
                            LogManager.Log(LoggingLevel.LOG_IMPORTANT, "New Value" + bitConv + "\n-------------------------------------\n");

                            // Write the new merit data
                            subKey.SetValue(val, value);

                            // Only reached after SetValue returned without throwing.
                            bPromoted = true;		// The subKey was promoted
                        }
                    }
                }
                subKey.Close();
            }
            catch (Exception ex)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception writing registry value: " + ex.Message + "\n Unable to apply subtitle fix");
                //Must not continue as we will still have the incorrect merit set, so simple return
                return false;
            }

            // return if it was promoted or not
            return bPromoted;

        }
        #endregion

        #region PRIVATE FUNCTIONS
        // Read the current stored configuration
	        private bool ReadSettings( bool forceAll, bool anyUser)
	        {
                // Nothing assigns this, so the method always returns false.
                bool retBool = false;
		        
		        //Get details
		        RegistryKey iVueKey = OpenRegistryBranch( false, anyUser, true );
		        // With anyUser false, a missing machine key leaves every entry as it was, whether
		        // defaults or earlier data.
		        if ( iVueKey != null )
		        {
			        for (int i = 0 ;i < registryCollection.Length ; i++)
			        {
				        // The non-short-circuit operator is harmless here because both operands
				        // are plain booleans.
				        if ( registryCollection[i].DynamicSetting | forceAll)
				        {
					        // Its a dynamic setting or we are forcing all...
					        try
					        {
						        // The default passed to GetValue is returned when the value is
						        // missing, so an absent value keeps its default. A non-string
						        // value makes the cast below throw, which is logged per entry.
						        if (iVueKey.GetValue(registryCollection[i].ValueName,registryCollection[i].ValueDefault) != null)
						        {
							        registryCollection[i].ValueData = (string)iVueKey.GetValue(registryCollection[i].ValueName,registryCollection[i].ValueDefault);

                                    // Example: BrowserMaxHours stored as an empty string is not
                                    // allowed blank, so it becomes "16". InstallURI is also not
                                    // allowed blank, but its default is empty, so it stays empty.
                                    if (!registryCollection[i].BlankAllowed && string.IsNullOrEmpty(registryCollection[i].ValueData))
                                    {
                                        registryCollection[i].ValueData = registryCollection[i].ValueDefault;
                                    }
						        }
					        }
					        catch (Exception ex)
					        {
						        LogManager.Log(LoggingLevel.LOG_ERROR, string.Format(LogMessages.RegistryReadFailureException,registryCollection[i].ValueName, ex.Message));
					        }
				        }
			        }
			        iVueKey.Close();
		        }

		        // Runs even when the branch could not be opened, so the logging level is applied
		        // after every read.
		        SetErrorLogging();
		        return retBool;
	        }

	        private void SetErrorLogging()
	        {
		        // The level is fetched through SettingsManager.Settings rather than from
		        // registryCollection; a blank or non-numeric value there is handled by that store.
		        LogManager.CurrentLoggingLevel = (LoggingLevel)SettingsManager.Settings.GetInt(ConfigProperties.LoggingLevel);
	        }

	        // Get the main application key
	        private RegistryKey OpenRegistryBranch(bool canCreate, bool anyUser, bool localMachine)
	        {
		        // Lookup order: the chosen branch first, then (only with anyUser) each HKEY_USERS
		        // profile in enumeration order, where the first match wins, then (only with
		        // canCreate) a new key in the chosen branch. Keys are opened writable only with
		        // canCreate, so reads need read access alone. Any exception returns null and marks
		        // the data as changed.
		        RegistryKey iVueKey = null;
		        try
		        {
			        // OpenSubKey returns null rather than throwing when the key does not exist,
			        // which lets the fallbacks below run.
			        iVueKey = GetParentRegKey(localMachine).OpenSubKey(Priridex.Properties.Settings.Default.AppRegKeyName, canCreate);
			        // The fallback only runs when the chosen branch has no key; the first profile
			        // that has one stops the loop.
			        if (iVueKey == null & anyUser)
			        {
                        RegistryKey parentKey = Registry.Users;
				        string[] subKeys = parentKey.GetSubKeyNames();
				        for (int i = 0; iVueKey == null && i < subKeys.Length; i++)
				        {
					        string subKeyName = subKeys[i] + "\\" + Priridex.Properties.Settings.Default.AppRegKeyName;
					        iVueKey = parentKey.OpenSubKey(subKeyName, canCreate);
				        }
			        }
			        // CreateSubKey both creates and opens the key for writing, and creating it
			        // under HKEY_LOCAL_MACHINE needs administrative rights.
			        if (iVueKey == null & canCreate)
			        {
                        iVueKey = GetParentRegKey(localMachine).CreateSubKey(Priridex.Properties.Settings.Default.AppRegKeyName);
			        }
		        }
		        catch (Exception ex)
		        {
			        LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Cannot open/create registry branch : " + ex.Message);
			        dataChanged = true;
		        }
		        return iVueKey;
	        }

            /// <summary>
            /// Chooses HKEY_LOCAL_MACHINE when localMachine is true and HKEY_CURRENT_USER
            /// otherwise; HKEY_USERS is reached only through the anyUser fallback and DeleteAll.
            /// </summary>
            private RegistryKey GetParentRegKey(bool localMachine)
            {
                if (localMachine)
                {
                    return Registry.LocalMachine;
                }
                else
                {
                    return Registry.CurrentUser;
                }
            }

            #endregion
    }
}
