/*
 * Works out which Windows release and bitness the process runs on, and exposes this as an enum, a
 * display name and two yes/no checks. HostOS and HostOSName each cache their first answer in a
 * private static field, and Is64Bit and VistaOrNewer are derived from HostOS. The release comes
 * from the major and minor numbers of Environment.OSVersion, while bitness is guessed from folders
 * on drive C. An UNKNOWN result is treated as not yet computed, so HostOS reruns the detection on
 * every read while the OS maps to UNKNOWN.
 */
using System;
using System.IO;

namespace Priridex.SystemServices
{
    public static class OS
    {
        /// <summary>
        /// HostOperatingSystem set based on running os
        /// </summary>
        public static HostOperatingSystem HostOS {
            get {
                if (hostOS == HostOperatingSystem.UNKNOWN)
                    hostOS = GetOSVersion();
                return hostOS;
            }
        }

        public static string HostOSName
        {
            get
            {
                // Fills its own cache by calling GetOSVersion directly, not through HostOS, so it
                // neither reads nor fills the hostOS field.
                if(string.IsNullOrEmpty(hostOSName))
                    hostOSName = GetOSVersionName();
                return hostOSName;
            }
        }

        /// <summary>
        /// Is the OS a 64 bit OS
        /// </summary>
        public static bool Is64Bit {
            get {
                return ( HostOS == HostOperatingSystem.SEVEN_64
                      || HostOS == HostOperatingSystem.EIGHT_64
                      || HostOS == HostOperatingSystem.VISTA_64
                      || HostOS == HostOperatingSystem.UNKNOWN_64 );
            }
        }

        /// <summary>
        /// Is this Vista?  Is it XP?
        /// </summary>
        public static bool VistaOrNewer
        {
            get
            {
                // Returns false only for XP, XP_64 and any value not listed; both unknown values
                // count as Vista or newer.
                return ( HostOS == HostOperatingSystem.SEVEN
                      || HostOS == HostOperatingSystem.SEVEN_64
                      || HostOS == HostOperatingSystem.VISTA
                      || HostOS == HostOperatingSystem.VISTA_64
                      || HostOS == HostOperatingSystem.EIGHT
                      || HostOS == HostOperatingSystem.EIGHT_64
                      || HostOS == HostOperatingSystem.UNKNOWN
                      || HostOS == HostOperatingSystem.UNKNOWN_64);
            }
        }

        private static HostOperatingSystem hostOS = HostOperatingSystem.UNKNOWN;
        private static string hostOSName = String.Empty;

        /// <summary>
        /// Get the Host OS using environment variables
        /// </summary>
        /// <returns></returns>
        private static HostOperatingSystem GetOSVersion()
        {
            // This local and the hostOS local below hide the static property and field of the same
            // names; the result reaches the cache only through the HostOS getter.
            bool Is64Bit = false;
            // 64-bit is assumed only when both the Program Files (x86) and SysWOW64 folders exist
            // on drive C; a system installed on another drive reads as 32-bit.
            if (System.IO.Directory.Exists(@"C:\Program Files (x86)") && System.IO.Directory.Exists(@"C:\Windows\SysWOW64"))
                Is64Bit = true;

            HostOperatingSystem hostOS = HostOperatingSystem.UNKNOWN;
            OperatingSystem os = System.Environment.OSVersion;
            int major = os.Version.Major;

            switch (major)
            {
                case 5:
                    // Under major 5, version 5.1 maps to XP and 5.2 to XP_64 without looking at
                    // the folder check; any other minor stays UNKNOWN.
                    switch(os.Version.Minor)
                    {
                        case 1:
                            hostOS = HostOperatingSystem.XP;
                            break;
                        case 2:
                            hostOS = HostOperatingSystem.XP_64;
                            break;
                        default:
                            break;
                    }
                    break;

                case 6:
                    switch(os.Version.Minor)
                    {
                        case 0:
                            if (Is64Bit)
                                hostOS = HostOperatingSystem.VISTA_64;
                            else
                                hostOS = HostOperatingSystem.VISTA;
                            break;

                        case 1:
                            if (Is64Bit)
                                hostOS = HostOperatingSystem.SEVEN_64;
                            else
                                hostOS = HostOperatingSystem.SEVEN;
                            break;

                        case 2:
                            if (Is64Bit)
                                hostOS = HostOperatingSystem.EIGHT_64;
                            else
                                hostOS = HostOperatingSystem.EIGHT;
                            break;
                        // A minor above 2, for example version 6.3, lands here and stays UNKNOWN
                        // even on a 64-bit system, because only the outer default looks at
                        // Is64Bit.
                        default:
                            break;
                    }
                    break;

                // Any other major number, for example 10, gives UNKNOWN_64 when both folders exist
                // and UNKNOWN otherwise.
                default:
                    if(Is64Bit)
                        hostOS = HostOperatingSystem.UNKNOWN_64;
                    break;
            }

            return hostOS;
        }

        private static string GetOSVersionName()
        {
            string retVal = "Unknown";
            // Runs the detection again rather than reading HostOS; UNKNOWN falls to the default
            // and keeps "Unknown".
            switch(GetOSVersion())
            {
                case HostOperatingSystem.XP :
                    retVal = "32-bit Windows XP";
                    break;
                case HostOperatingSystem.XP_64 :
                    retVal = "64-bit Windows XP";
                    break;
                case HostOperatingSystem.VISTA :
                    retVal = "32-bit Windows Vista";
                    break;
                case HostOperatingSystem.VISTA_64 :
                    retVal = "64-bit Windows Vista";
                    break;
                case HostOperatingSystem.SEVEN :
                    retVal = "32-bit Windows 7";
                    break;
                case HostOperatingSystem.SEVEN_64 :
                    retVal = "64-bit Windows 7";
                    break;
                case HostOperatingSystem.EIGHT :
                    retVal = "32-bit Windows 8";
                    break;
                case HostOperatingSystem.EIGHT_64 :
                    retVal = "64-bit Windows 8";
                    break;
                case HostOperatingSystem.UNKNOWN_64 :
                    retVal = "64-bit Unknown";
                    break;
                default :
                    break;
            }

            return retVal;
        }
    }
}
