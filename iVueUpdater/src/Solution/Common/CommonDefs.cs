/*
 * Shared constants for the main application and its updater: millisecond time units, the named
 * mutexes each process creates, the updater's file name and a registry path, plus one shared
 * instance exposing the current-user registry root.
 */
using System.Windows.Forms;

namespace Solution.Common
{
    public sealed class CommonDefs
    {
        #region Singletons
        private static readonly CommonDefs instance = new CommonDefs();
        #endregion

        #region Constants
        /// <summary>
        /// Units are milliseconds, so a count of seconds times T_SECOND gives a wait timeout; T_DAY
        /// is 86,400,000, which still fits in an int.
        /// </summary>
        public const int T_SECOND = 1000;
        public const int T_MINUTE = 60 * T_SECOND;
        public const int T_HOUR = 60 * T_MINUTE;
        public const int T_DAY = 24 * T_HOUR;

        public const string AppMutexName      = "IVUE_Application_MUTEX";
        public const string AppRegKeyName     = "SOFTWARE\\Priridex\\i-Vue";

        public const string UpdaterAppFileName = "iVueUpdater.exe";
        public const string UpdaterAppMutexName = "IVUE_Updater_MUTEX";
        #endregion

        #region Properties
        public static CommonDefs inst { get { return instance; } }
        public Microsoft.Win32.RegistryKey AppParentRegKey { get { return Microsoft.Win32.Registry.CurrentUser; } }
        #endregion
    }
}
