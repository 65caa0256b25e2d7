/*
 * Brings a window to the front with three user32 calls through one shared instance.
 * SetWindowUppermost also changes a system parameter before and after; SetWindowNormal only
 * restores the window and brings it forward.
 */
using System;
using System.Runtime.InteropServices;


using Priridex.Logging;

namespace Priridex.Controller
{
    public sealed class FileStructManager
    {
        #region Constants

        /// <summary>
        /// The value ShowWindowAsync takes to restore a window to its normal size and position.
        /// </summary>
        const int SW_SHOWNORMAL = 1;
        #endregion Constants
        #region DLLImports

        [DllImport("user32.dll")]
        public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, uint pvParam, uint fWinIni);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// ShowWindowAsync posts the request to the window's thread without waiting, so the
        /// foreground call may run before the restore finishes.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

        #endregion DLLImports

        #region Properties

        /// <summary>
        /// The one instance comes from the static field initialiser; neither method uses instance
        /// state.
        /// </summary>
        public static FileStructManager Instance
        {
            get
            {
                return instance;
            }
        }


        #endregion Properties

        #region Methods
        public void SetWindowUppermost(IntPtr myHandle)
        {
            // Clear the foreground lock timeout
            SystemParametersInfo(0x2001, 0, 0, 3);

            // Set our window to be normal
            FileStructManager.ShowWindowAsync(myHandle, SW_SHOWNORMAL);
            FileStructManager.SetForegroundWindow(myHandle);

            // Restore the foreground lock timeout
            SystemParametersInfo(0x2001, 200000, 200000, 3);

        }

        public void SetWindowNormal(IntPtr myHandle)
        {
            // Set our window to be normal
            FileStructManager.ShowWindowAsync(myHandle, SW_SHOWNORMAL);
            FileStructManager.SetForegroundWindow(myHandle);
        }

        #endregion Methods

        #region Member Variables

        static FileStructManager instance = new FileStructManager();


        #endregion
    }
}
