using System;
namespace Priridex.Controller
{
    #region Static Class 'CMSManager'

    /// <summary>
    /// Static class managing general API actions.
    /// </summary>
    public static class CMSManager
    {
        /// <summary>
        /// Get the amount of time to wait until the next "allowed" attempt to access the CMS.
        /// </summary>
        /// <param name="sleepTime">Sleep between accesses.</param>
        /// <param name="minTime">Minimum time to sleep.</param>
        public static TimeSpan CalculateCMSAccessWait(TimeSpan sleepTime, TimeSpan minTime)
        {
            // Confirm sane values.
            if (minTime.TotalMinutes < 0) { minTime = TimeSpan.FromMinutes(1); }
            if (sleepTime.TotalMinutes < 0) { sleepTime = TimeSpan.FromMinutes(1); }
            // Negative inputs become one minute and the result is never shorter than minTime:
            // sleep 30 s with min 2 min gives 2 min, while sleep 5 min with min 2 min stays 5 min.
            if (sleepTime < minTime) { sleepTime = minTime; }

            // Return the sleep time (which is allowed to stretch out beyond the minimum).
            return sleepTime;
        }
    }
    #endregion
}
