/*
 * Deletes one file from FilePath, forcing its lock open between failed attempts, and confirms to
 * the response URL only if the delete worked.
 */
using System;
using System.IO;
using System.Threading;
using Priridex.Logging;
using System.Xml.Serialization;

using Priridex.Controller;
using Priridex.FileHandling;
using Priridex.Settings;

namespace Priridex.Actions
{
    public class ActionDelete : ActionFile
    {
        public Boolean Run()
        {
            Boolean success = false;
            Boolean timedOut = false;
            const int tries = 3;
            int attempts = 0;

            TimeSpan pauseTime = new TimeSpan(0, 0, 1);

            LogManager.Log(LoggingLevel.LOG_DEBUG, "Processing delete of file '" + Filename + "'");

            if (Cancelled) return false;

            // With tries at 3, each of the first three failures unlocks the file and sleeps one
            // second, and the fourth sets timedOut, so at most four delete attempts run; only the
            // first exception is logged.
            do
            {
                try
                {
                    File.Delete(Path.Combine(FilePath, Filename));
                    success = true;
                }
                catch (Exception ex)
                {
                    // log the first one
                    if (attempts == 0)
                    {
                        LogManager.Log(LoggingLevel.LOG_INFO, "Exception deleting '" + Filename + "' : reason: " + ex.Message);
                    }

                    attempts++;

                    if (attempts > tries)
                    {
                        timedOut = true;
                    }
                    else
                    {
                        Unlocker.UnlockObject(Path.Combine(FilePath, Filename));

                        Thread.Sleep(pauseTime);
                    }
                    continue;
                }
                // Reached only on success; continue in the catch jumps to the loop condition
                // instead.
                break;
            } while (!Cancelled && (!success && !timedOut));

            if (!success)
            {
                LogManager.Log(LoggingLevel.LOG_INFO, "Unable to delete file '" + Filename + "'");
            }
            else if (attempts > 0)
            {
                // Success with attempts above zero means an unlock came before the delete that
                // worked.
                LogManager.Log(LoggingLevel.LOG_INFO, "Unlocked file '" + Filename + "'");
            }

            // File.Delete does not throw for a missing file, so that counts as deleted; the
            // short-circuit skips confirmation after a failure.
            success = success && SendConfirmation(SettingsManager.Settings.GetInt(ConfigProperties.MaxCommsRetries), 1);
            if (success)
            {
                LogManager.Log(LoggingLevel.LOG_DEBUG, "Deleted file '" + Filename + "'");
            }
            return (success && !Cancelled);
        }
    }
}
