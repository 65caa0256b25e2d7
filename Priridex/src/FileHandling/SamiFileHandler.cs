/*
 * Raises the merit of one registered filter entry to the highest merit found under a registry
 * Instance key, so that it ranks at least level with every other entry. The first pass reads each
 * FilterData value under the Instance subkeys and keeps the largest merit. The second pass opens
 * the one named instance and patches its merit bytes if they are lower. A registry error in either
 * pass ends the method with false.
 */
using System;
using Microsoft.Win32;
using Priridex.Logging;

namespace Priridex.FileHandling
{
    public static class SamiFileHandler
    {
        #region Public Methods
        /// <summary>
        /// The version of DirectShowFilters included in the Captiv8 installations breaks the Filter Merit SMI's (Customised sami only?)
        /// This method is used to patch this issue and ensures these files play correctly
        /// </summary>
        /// <returns>Succes</returns>
        public static bool PromoteSamiRenderer()
        {
            bool success = false;
            int highestMerit = 0;
            RegistryKey root;
            RegistryKey instanceKey;

            // Read the InstanceCLSIDs.
            try
            {
                root = Registry.ClassesRoot;
                // If the key is missing, OpenSubKey gives null and the next call throws, which
                // ends in the catch with false.
                instanceKey = root.OpenSubKey("CLSID\\{083863F1-70DE-11D0-BD40-00A0C911CE86}\\Instance", true);
                foreach (String rootSubKey in instanceKey.GetSubKeyNames())
                {
                    RegistryKey theKey = instanceKey.OpenSubKey(rootSubKey);

                    foreach (String value in theKey.GetValueNames())
                    {
                        String val = string.Empty;
                        switch (value)
                        {
                            case "FriendlyName":
                                val = (String)theKey.GetValue(value);
                                break;

                            case "FilterData":
                                int thisMerit = 0;
                                byte[] filterData = (byte[])theKey.GetValue(value);
                                // The merit is the 32-bit integer at bytes 4 to 7 of FilterData,
                                // read in machine byte order; because highestMerit starts at 0,
                                // zero or negative merits never count.
                                thisMerit = BitConverter.ToInt32(filterData, 4);
                                if (thisMerit > highestMerit)
                                {
                                    highestMerit = thisMerit;
                                    LogManager.Log(LoggingLevel.LOG_INFO, "New highest merit: " + highestMerit.ToString() + "\n");
                                }
                                break;
                        }
                    }
                    theKey.Close();
                }
                instanceKey.Close();
            }
            catch (Exception e)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception reading registry value: " + e.Message + "\n Unable to apply subtitle fix (pt1)");
                return false;
            }

            // Fix dll merit (Subtitle fix)
            try
            {
                // This instance is also one of the subkeys scanned above, so highestMerit is at
                // least its own merit, and the update can only raise it to a tie with the top
                // entry.
                instanceKey = root.OpenSubKey("CLSID\\{083863F1-70DE-11D0-BD40-00A0C911CE86}\\Instance\\{48025243-2D39-11CE-875D-00608CB78066}", true);

                foreach (String value in instanceKey.GetValueNames())
                {
                    if (value == "FilterData")
                    {
                        byte[] filterData = (byte[])instanceKey.GetValue(value);
                        // A target merit of 0x00600000 against a highest of 0x00800000 is lifted;
                        // an equal or greater merit is left alone, and the method then returns
                        // false.
                        if (BitConverter.ToInt32(filterData, 4) < highestMerit)
                        {
                            string hexData;

                            byte[] meritData = BitConverter.GetBytes(highestMerit);
                            hexData = BitConverter.ToString(filterData);
                            hexData = hexData.Replace("-", string.Empty);
                            LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Old Value: " + hexData + "\n-------------------------------------\n");

                            // Only the four merit bytes are replaced, in the byte order
                            // BitConverter read them; the rest of FilterData is written back
                            // unchanged and logged before and after as hex without dashes.
                            filterData[4] = meritData[0];
                            filterData[5] = meritData[1];
                            filterData[6] = meritData[2];
                            filterData[7] = meritData[3];

                            hexData = BitConverter.ToString(filterData);
                            hexData = hexData.Replace("-", string.Empty);
                            LogManager.Log(LoggingLevel.LOG_IMPORTANT, "New Value" + hexData + "\n-------------------------------------\n");
                            instanceKey.SetValue(value, filterData);
                            success = true;
                        }
                    }
                }
                instanceKey.Close();
            }
            catch (Exception e)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception writing registry value: " + e.Message + "\n Unable to apply subtitle fix (pt2)");
                return false;
            }
            return success;
        }
        #endregion
    }
}
