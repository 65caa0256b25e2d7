/*
 * Tracks restart state for the app: a flag callers set and read, the time this run started, and
 * whether Windows has shut down since the previous run. HasSystemShutdownSinceLastCheck reads the
 * last shutdown time from the registry and compares it with the launch time that the previous call
 * saved in the user settings. It then saves this run's launch time. RestartPC asks WMI to restart
 * the machine.
 */
using System;
using System.Management;
using Microsoft.Win32;

namespace Priridex.SystemServices
{
    public static class ShutdownServices
    {
        private static bool systemRestartRequired = false;
        /// <summary>
        /// Set once, in local time, when this class's static fields are initialized; nothing
        /// refreshes it later.
        /// </summary>
        private static DateTime applicationLaunchTime = DateTime.Now;

        public static bool RestartRequired
        {
            get { return systemRestartRequired; }
            set { systemRestartRequired = value; }
        }

        public static DateTime LaunchDateTime
        {
            get { return applicationLaunchTime; }
        }

        /// <summary>
        /// Returns the time the last system shutdown was completed 
        /// </summary>
        /// <returns>pcLastShutdown</returns>
        public static DateTime GetLastSystemShutdown()
        {
            string subKey = @"System\CurrentControlSet\Control\Windows";
            RegistryKey rkLastShutdown = Registry.LocalMachine.OpenSubKey(subKey);

            object shutdownTime = rkLastShutdown.GetValue("ShutdownTime");
            rkLastShutdown.Close();

            DateTime lastShutdown = DateTime.MinValue;
            // Anything other than an 8-byte binary value, including a missing value, leaves the
            // result at DateTime.MinValue.
            if (shutdownTime is byte[] && ((byte[])shutdownTime).Length == 8)
            {
                System.Runtime.InteropServices.ComTypes.FILETIME systemTime = new System.Runtime.InteropServices.ComTypes.FILETIME();

                byte[] shutdownInt = (byte[])shutdownTime;
                // The bytes are little-endian, with bytes 0 to 3 forming the low half and 4 to 7
                // the high half. A top byte of 0x80 or more overflows int, so 128*256*256*256
                // wraps to -2147483648 in the default unchecked context.
                int lowDateTime = shutdownInt[0] + shutdownInt[1] * 256 + shutdownInt[2] * 256 * 256 + shutdownInt[3] * 256 * 256 * 256;
                int highDateTime = shutdownInt[4] + shutdownInt[5] * 256 + shutdownInt[6] * 256 * 256 + shutdownInt[7] * 256 * 256 * 256;

                systemTime.dwLowDateTime = lowDateTime;
                systemTime.dwHighDateTime = highDateTime;
                // The uint cast maps the low half back into 0 to 4294967295 (-2147483648 becomes
                // 2147483648), so its sign does not spread over the high half. The shift pushes
                // the high half's sign bits out.
                long sysTime = (long)systemTime.dwHighDateTime << 32 | (uint)systemTime.dwLowDateTime;

                DateTime shutdownTimeUtc = DateTime.FromFileTimeUtc(sysTime);

                TimeZoneInfo localZone = TimeZoneInfo.Local;
                TimeZoneInfo utcZone = TimeZoneInfo.Utc;

                // Converted to local time so it can be compared with LastAppLaunch, which is saved
                // from the local-time launch stamp.
                lastShutdown = TimeZoneInfo.ConvertTime(shutdownTimeUtc, utcZone, localZone);
            }

            return lastShutdown;
        }

        /// <summary>
        /// Tell whether there has been a system shutodwn since the last application launch
        /// </summary>
        /// <returns>has restart occurred since app launch</returns>
        public static bool HasSystemShutdownSinceLastCheck()
        {
            bool hasShutdown = false;

            // True only when the last shutdown is strictly later than the saved launch; an equal
            // time or a MinValue shutdown time yields false.
            if (GetLastSystemShutdown().CompareTo(Properties.Settings.Default.LastAppLaunch) == 1)
                hasShutdown = true;

            // The launch time must be saved after the comparison. Saving it first would compare
            // against this run's own launch time.
            SetLastApplicationLaunch();
            return hasShutdown;
        }

        /// <summary>
        /// Winodws shutdown
        /// </summary>
        public static void RestartPC()
        {
            /*********************************************** 
             * Shutdown flags ( http://msdn.microsoft.com/en-us/library/windows/desktop/aa394058(v=vs.85).aspx ) 
             *    0 = Log Off
             *    1 = Shutdown
             *    2 = Restart
             *    4 = Force Log Off
             *    5 = Force Shutdown
             *    6 = Force Restart
             * *********************************************/
            ManagementClass win32_os = new ManagementClass("Win32_OperatingSystem");

            // Privileges are enabled on the class's scope before the instances are fetched,
            // because Win32Shutdown needs the shutdown privilege.
            win32_os.Get();
            win32_os.Scope.Options.EnablePrivileges = true;

            ManagementBaseObject args = win32_os.GetMethodParameters("Win32Shutdown");

            args["Flags"] = "2";
            args["Reserved"] = "0";

            foreach (ManagementObject o in win32_os.GetInstances())
            {
                o.InvokeMethod("Win32Shutdown", args, null);
            }
        }

        private static void SetLastApplicationLaunch()
        {
            Properties.Settings.Default.LastAppLaunch = LaunchDateTime;
            Properties.Settings.Default.Save();
        }
    }
}
