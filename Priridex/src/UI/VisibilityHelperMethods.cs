/*
 * Brings a window to the front through user32 calls: both public methods show it normally and then
 * request foreground focus, and SetWindowUppermost also zeroes the system foreground lock timeout
 * around those calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Priridex.UI
{
    public static class VisibilityHelperMethods
    {
        private const int SW_SHOWNORMAL = 1;

        [DllImport("user32.dll")]
        public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, uint pvParam, uint fWinIni);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("User32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

        public static void SetWindowUppermost(IntPtr myHandle)
        {
            const uint SPI_SETFOREGROUNDLOCKTIMEOUT = 0x2001;
            const uint SPIF_UPDATEINIFILE = 0x1;
            const uint SPIF_SENDWININICHANGE = 0x2;
            const uint CURRENT_TIMEOUT = 200000;

            // Zeroing the timeout, saved to the user profile and broadcast to other windows,
            // removes the wait Windows imposes before another process may take the foreground.
            SystemParametersInfo(
                SPI_SETFOREGROUNDLOCKTIMEOUT,
                0,
                (0),
                SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);

            ShowWindowAsync(myHandle, SW_SHOWNORMAL);  // Show the window
            SetForegroundWindow(myHandle); // Then bring it to the foreground

            // Afterwards the timeout is set to the fixed 200000 milliseconds of CURRENT_TIMEOUT,
            // passed in pvParam, where this action reads its value.
            SystemParametersInfo(
                SPI_SETFOREGROUNDLOCKTIMEOUT,
                CURRENT_TIMEOUT,
                (CURRENT_TIMEOUT),
                SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);
        }

        public static void SetWindowNormal(IntPtr myHandle)
        {
            ShowWindowAsync(myHandle, SW_SHOWNORMAL);  // Show the window
            SetForegroundWindow(myHandle); // Then bring it to the foreground

        }
    }
}
