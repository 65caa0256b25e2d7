/*
 * Finds and caches the installer GUID of the running Priridex client. It scans the products WMI
 * reports through Win32_Product and matches each name against one built from
 * AppController.RunningAppName. The result is kept in a static field, so after one successful
 * lookup every later read returns it without querying again. While the field is still empty, each
 * read repeats the whole query. Lookup failures are logged, not thrown, and the caller then gets
 * an empty string.
 */
using System;
using System.Management;
using Priridex.Logging;

namespace Priridex.SystemServices
{
    public static class Installation
    {
        /// <summary>
        /// Empty means not found yet; nothing clears it once set, so a later change of
        /// RunningAppType leaves the cached GUID in place.
        /// </summary>
        private static string productGUID = string.Empty;

        /// <summary>
        /// Returns the PRODUCT_GUID for the specified app from CommonCores
        /// </summary>
        public static string InstalledProductGUID
        {
            get
            {
                if (string.IsNullOrEmpty(productGUID))
                {
                    try
                    {
                        ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT * FROM Win32_Product");
                        if (search != null)
                        {
                            foreach (ManagementObject mo in search.Get())
                            {
                                LogManager.Log(LoggingLevel.LOG_DEBUG, "ProductID Search found " + Convert.ToString(mo.GetPropertyValue("Name")));
                                // The match is case-insensitive against "Priridex <app name>
                                // Client". With an empty app name this becomes "Priridex  Client"
                                // with two spaces.
                                if (Convert.ToString(mo.GetPropertyValue("Name")).ToLower() == ("Priridex " + AppController.RunningAppName + " Client").ToLower())
                                {
                                    // IdentifyingNumber is stored and the loop stops, so only the
                                    // first matching product counts.
                                    productGUID = mo.Properties["IdentifyingNumber"].Value.ToString();
                                    break;
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(productGUID))
                        {
                            LogManager.Log(LoggingLevel.LOG_ALWAYS, "Unable to find installed application GUID");
                        }
                    }
                    catch (Exception e)
                    {
                        LogManager.Log(LoggingLevel.LOG_ERROR, "Exception getting app GUID : " + e.Message);
                    }
                }

                return productGUID;
            }
        }
    }
}
