/*
 * Downloads an update file, then records its path and next run time in settings and confirms. If
 * the file cannot be moved into place it is cached for a later move and still counts as a success.
 */
using System;
using System.IO;
using System.Windows.Forms;

using Priridex.Logging;
using Priridex.Settings;
using Priridex.MediaCaching;

namespace Priridex.Actions
{
    public class ActionUpdate : ActionDownload
    {
		public String ActionTime { get; set; }

		public Boolean Run()
		{
			LogManager.Log(LoggingLevel.LOG_DEBUG, "Processing update download for '" + Filename + "'");

			// download the file
			Boolean success = DownloadFile(SettingsManager.Settings.GetInt(ConfigProperties.MaxCommsRetries), 1);
			if (success)
			{
				success = MoveFile(3, 1);
				if (!success)
				{
					MediaCacheManager.CreateCacheEntry(this, Path.Combine(TempPath, Filename));
					success = true;
				}
			}

			if (success)
			{
				try
				{
					// A null ActionTime, a missing colon, a non-number or an out-of-range hour or
					// minute throws, which the catch turns into failure; parts after the minute
					// are ignored.
					string[] items = ActionTime.Split(':');
					int hour = Convert.ToInt32(items[0]);
					int minute = Convert.ToInt32(items[1]);

					// format of expected ActionTime is 24 hour HH:MM
					DateTime now = DateTime.Now;

					// Seconds come from now: at 14:30:20 with ActionTime 02:00, today's 02:00:20
					// has passed, so the run is set for 02:00:20 tomorrow.
					DateTime nextUpdateTime = new DateTime(now.Year, now.Month, now.Day, hour, minute, now.Second);
					if (DateTime.Now.CompareTo(nextUpdateTime) >= 0)
					{
						nextUpdateTime = nextUpdateTime.AddDays(1.0);
					}

					SettingsManager.Settings.SetProperty(ConfigProperties.UpdateExecutable, Path.Combine(FilePath, Filename));
					SettingsManager.Settings.SetProperty(ConfigProperties.UpdateTime, nextUpdateTime.ToString(@"s"));
				}
				catch
				{
					success = false;
				}
			}


			if (success && !Cancelled)
			{
				// send confirmation of successful send
				success = SendConfirmation(SettingsManager.Settings.GetInt(ConfigProperties.MaxCommsRetries), 1);
				if (success)
				{
					LogManager.Log(LoggingLevel.LOG_DEBUG, "Successfully downloaded update file '" + Filename + "'");
				}
			}
			return (success && !Cancelled);
		}



    }
}
