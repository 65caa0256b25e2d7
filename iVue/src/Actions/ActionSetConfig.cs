/*
 * Stores one setting, named by ValueName, with ValueData, and confirms to the response URL only
 * after it was stored.
 */
using System;
using System.Windows.Forms;
using Priridex.Logging;
using System.Xml.Serialization;
using Priridex.Controller;

using Priridex.Settings;

namespace Priridex.Actions
{
	public class ActionSetConfig : Action
	{
		public String KeyName { get; set; }

		public String ValueName { get; set; }

		public String ValueData { get; set; }

		public ActionSetConfig()
		{
			KeyName = String.Empty;
			ValueName = String.Empty;
			ValueData = String.Empty;
		}

		public Boolean Run()
		{
			LogManager.Log(LoggingLevel.LOG_DEBUG, String.Format(LogMessages.SettingChangeProcessing, ValueName, ValueData));

			Boolean success = false;

			if (!Cancelled)
			{
				// ValueName names the setting, as a ConfigProperties member
				if (Enum.IsDefined(typeof(ConfigProperties), ValueName))
				{
					// IsDefined with a string matches member names exactly, case included, so
					// Parse cannot fail here; a numeric string is not accepted as a name.
					SettingsManager.Settings.SetProperty((ConfigProperties)Enum.Parse(typeof(ConfigProperties), ValueName), ValueData);
					success = true;
				}
				else
				{
					LogManager.Log(LoggingLevel.LOG_INFO, "Unknown setting '" + ValueName + "'");
				}

				if (success)
				{
					// MaxCommsRetries is read after the store, so a new value for that setting
					// already governs this confirmation.
					success = SendConfirmation(SettingsManager.Settings.GetInt(ConfigProperties.MaxCommsRetries), 1);
				}
            }
			return (success && !Cancelled);
		}
	}
}
