using System;
using System.IO;
using System.Windows.Forms;

using Priridex.Logging;
using Priridex.Settings;
using Priridex.FileHandling;
using Priridex.MediaCaching;

namespace Priridex.Actions
{
	public class ActionMedia : ActionDownload
	{
		public String Encryption { get; set; }

		public ActionMedia()
		{
			Encryption = String.Empty;
			// without a LOCATION the media goes to the media folder (see Run)
			FilePath = String.Empty;
		}

		public Boolean Run()
		{
			LogManager.Log(LoggingLevel.LOG_DEBUG, "Processing download of media file '" + Filename + "'");

			// download the file
			Boolean success = DownloadFile(SettingsManager.Settings.GetInt(ConfigProperties.MaxCommsRetries), 1);
			if (success)
			{
				// if it is an OPT file then check it and stamp it
				success = OptCheck();
				if (success)
				{
					// move the file to the configured location
					if (String.IsNullOrEmpty(FilePath))
					{
						FilePath = Path.Combine(AppController.ApplicationFolder, SettingsManager.Settings.GetString(ConfigProperties.MediaLocation)) + @"\";
					}

					success = MoveFile(3, 1);
					if (!success)
					{
						MediaCacheManager.CreateCacheEntry(this, Path.Combine(TempPath, Filename));
						success = true;
					}
				}
			}

			// remove the temp directory
			RemoveTempDirectory();

			if (success)
			{
				// send confirmation of successful send
				success = SendConfirmation(SettingsManager.Settings.GetInt(ConfigProperties.MaxCommsRetries), 1);
			}
			if (success)
			{
				LogManager.Log(LoggingLevel.LOG_DEBUG, "Successfully downloaded media file '" + Filename + "'");
			}
			else
			{
				LogManager.Log(LoggingLevel.LOG_INFO, "Download failed for media file '" + Filename + "'");
			}
			return (success && !Cancelled);
		}

		public Boolean OptCheck()
		{
			Boolean success = true;
			FileInfo info = new FileInfo(Path.Combine(TempPath, Filename));
			if (info.Extension.Equals(".OPT", StringComparison.InvariantCultureIgnoreCase))
			{
				// file is an OPT so check that it's tagged etc and do necessary
				success = TagOptFile(info.FullName);
				if (!success)
				{
					LogManager.Log(LoggingLevel.LOG_INFO, "Could not tag OPT file");
					if (info.Exists)
					{
						info.Delete();
					}
				}
			}
			return (success && !Cancelled);
		}

		private Boolean TagOptFile(String optFile)
		{
			Boolean success = false;
			if (!Cancelled)
			{
				// if file is encrypted with a varied key then apply the key to the tag
				if (String.IsNullOrEmpty(Encryption))
				{
					Encryption = SettingsManager.Settings.GetString(ConfigProperties.EncryptionID);
				}
				success = OptFileHandler.TagFile(optFile, Encryption);
				// report the new encryption scheme to the local settings for future requests
				if (!Encryption.Equals(SettingsManager.Settings.GetString(ConfigProperties.EncryptionID)) ||
					Encryption == null)
				{
					SettingsManager.Settings.SetProperty(ConfigProperties.EncryptionID, Encryption);
					LogManager.Log(LoggingLevel.LOG_DEBUG, "File '" + optFile + "' changed ecryption ID to '" + Encryption + "'");
				}
			}
			return (success && !Cancelled);
		}


	}
}
