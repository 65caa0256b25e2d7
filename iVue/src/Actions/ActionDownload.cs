/*
 * Downloads a file from AccessUrl into the temporary folder, checks its MD5 against MD5Checksum,
 * copies it to FilePath and, when asked, rewrites .smi files from UTF-8 into the system ANSI code
 * page before confirming to the response URL. The transfer runs on an asynchronous WebClient whose
 * completion and progress handlers set flags and a stall deadline that DownloadFile polls every
 * 150 ms. Run chains the stages so each runs only after the one before succeeded, and the temp
 * folder is cleared before each download and removed afterwards whatever the outcome.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using Priridex.Logging;

using System.Net;
using System.ComponentModel;

using System.Security.Permissions;
using System.Security.Cryptography;

using Priridex.Settings;
using Priridex.FileHandling;

using System.Threading;
using Priridex.MediaCaching;
using System.IO.Compression;

namespace Priridex.Actions
{
    public class ActionDownload : ActionFile
    {
		public String AccessUrl { get; set; }

		public int Size { get; set; }

		public String MD5Checksum { get; set; }

		public String Conversion { get; set; }

		/// <summary>
		/// Set by the WebClient event handlers and read by DownloadFile's polling loop.
		/// </summary>
		private volatile Boolean downloadSuccessful;
		private volatile Boolean downloadCompleted;
		/// <summary>
		/// Stall deadline: every progress event pushes it forward, and reaching it ends the wait.
		/// </summary>
		private DateTime progressUpdateTimeout;

		public ActionDownload()
		{
			AccessUrl = String.Empty;
			Size = 0;
			MD5Checksum = String.Empty;
			downloadSuccessful = false;
            
            // remove prior versions of TLS...

            // TLS version(s)...not now
            ServicePointManager.SecurityProtocol &= ~(SecurityProtocolType.Tls);
            ServicePointManager.SecurityProtocol &= ~(SecurityProtocolType.Tls11);

            // or SSL!
            ServicePointManager.SecurityProtocol &= ~(SecurityProtocolType.Ssl3);

            // and now we choose a version ...
            ServicePointManager.SecurityProtocol |= (SecurityProtocolType.Tls12);
        }

        public Boolean Run()
		{
			LogManager.Log(LoggingLevel.LOG_DEBUG, "Processing download of file '" + Filename + "'");

			// download the file
			Boolean success = DownloadFile(SettingsManager.Settings.GetInt(ConfigProperties.MaxCommsRetries), 1);
			// Both retry loops wait one second between tries; the move gets three tries.
			if (success)
			{
				// move the file to the configured location
				success = MoveFile(3, 1);
			}

			// remove the temp directory
			RemoveTempDirectory();

			if (success)
			{
				// The check is exact and case-sensitive; any other value, null included, leaves
				// the file as downloaded.
				if ("utf8_to_ansi".Equals(Conversion))
				{
					success = ConvertSamiFiles(Path.Combine(FilePath, Filename));
				}
			}
			if (success)
			{
				// send confirmation of successful send
				success = SendConfirmation(SettingsManager.Settings.GetInt(ConfigProperties.MaxCommsRetries), 1);
				if (success)
				{
					LogManager.Log(LoggingLevel.LOG_DEBUG, "Successfully downloaded file '" + Filename + "'");
				}
				else
				{
					LogManager.Log(LoggingLevel.LOG_INFO, "Download failed for file '" + Filename + "'");
				}
			}
			return (success && !Cancelled);
		}

		private Boolean ConvertSamiFiles(String path)
		{
			FileInfo destination = new FileInfo(path);
			Boolean success = true;
			// Only a lowercase .smi extension triggers conversion; other files count as converted.
			if (destination.Extension == ".smi")
			{
				success = Utf8FileToAnsi(path);
			}
			return success;
		}

		/// <summary>
		/// The file's MD5 as hex digits without separators
		/// </summary>
		public static String FileMD5(String filePath)
		{
			using (FileStream fStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
			using (var md5 = MD5.Create())
			{
				// BitConverter gives dash-separated pairs, so removing the dashes leaves 32
				// uppercase hex digits for the 16-byte hash.
				return BitConverter.ToString(md5.ComputeHash(fStream)).Replace("-", String.Empty);
			}
		}

		public static Boolean Utf8FileToAnsi(String filePath)
		{
			if (File.Exists(filePath))
			{
				try
				{
					String utf8File = "";
					// Byte-order marks are honoured, so a file with a UTF-16 mark is read as
					// UTF-16; the whole text is held in memory.
					using (StreamReader reader = new StreamReader(filePath, System.Text.UTF8Encoding.UTF8, true))
					{
						utf8File = reader.ReadToEnd();
					}
					// Clearing read-only and similar attributes lets the writer overwrite the file
					// in place.
					File.SetAttributes(filePath, FileAttributes.Normal);
					// Encoding.Default is the system ANSI code page on .NET Framework; characters
					// it cannot hold are replaced.
					using (StreamWriter writer = new StreamWriter(filePath, false, System.Text.Encoding.Default))
					{
						writer.Write(utf8File);
					}
				}
				catch (Exception e)
				{
					LogManager.Log(LoggingLevel.LOG_INFO, "Error: Conversion failed " + e.Message + "(" + filePath + ")");
					return false;
				}
			}
			else
			{
				LogManager.Log(LoggingLevel.LOG_INFO, "Error: Could not find file to convert from unicode to ANSI: " + filePath);
				return false;
			}
			return true;
		}

		protected Boolean DownloadFile(int numTries, int secondsBeforeRetry)
		{
			Boolean success = false;

			// Zero or negative tries still make one attempt.
			numTries = (numTries <= 0 ? 1 : numTries);

			if (!Cancelled)
			{
				// Removing then recreating gives each download an empty folder; a failure here
				// skips the download and returns false.
				success = RemoveTempDirectory();
				if (success)
				{
					success = CreateTempDirectory();
				}
			}

			if (success && !Cancelled)
			{
				do
				{
					success = false;
					try
					{
						LogManager.Log(LoggingLevel.LOG_ERROR, Filename + " async download starting");
						downloadSuccessful = false;
						downloadCompleted = false;
						// Each attempt uses a new client, disposed when the attempt ends, with
						// both handlers attached before the download starts.
						using (WebClient client = new WebClient())
						{
							// event callback for download completion
							client.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadCompletedHandler);

							// event callback for proress 
							client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgressChangedHandler);

							Uri target = new Uri(AccessUrl);
							client.DownloadFileAsync(target, Path.Combine(TempPath, Filename));
							// The first deadline is DownloadProgressTimeout minutes from the
							// start; progress events extend it.
							SetProgressUpdateTimeout();

							// the client stops being busy before its completion event has run
							while (!downloadCompleted && !Cancelled)
							{
								Thread.Sleep(150);

								// A stall exits the loop before completion, so downloadSuccessful
								// is normally still false and the client is cancelled below.
								if (progressUpdateTimeout.CompareTo(DateTime.Now) <= 0)
								{
									LogManager.Log(LoggingLevel.LOG_INFO, Filename + " async download stalled");
									break;
								}
							}
							if (!downloadSuccessful)
							{
								LogManager.Log(LoggingLevel.LOG_INFO, Filename + " async download aborted");
								client.CancelAsync();
							}
							else
							{
								success = true;
							}
						}
					}
					catch (Exception ex)
					{
						LogManager.Log(LoggingLevel.LOG_INFO, "Exception downloading file '" + Filename + "' : " + ex.Message);
						success = false;
					}

					if (success && !Cancelled)
					{
						// compute MD5 to verify file
						success = false;
						String fileHash = "***** THIS IS NOT AN MD5 *****";
						try
						{
							fileHash = FileMD5(Path.Combine(TempPath, Filename));
							success = true;
						}
						catch (Exception ex)
						{
							LogManager.Log(LoggingLevel.LOG_INFO, "Exception calculating MD5 checksum for '" + Filename + "' : " + ex.Message);
						}
						if (success)
						{
							// Case is ignored, so a lowercase expected checksum matches FileMD5's
							// uppercase output.
							if (!fileHash.Equals(MD5Checksum, StringComparison.InvariantCultureIgnoreCase))
							{
								success = false;
								if (File.Exists(Path.Combine(TempPath, Filename)))
								{
									LogManager.Log(LoggingLevel.LOG_INFO, "MD5 mismatch for: " + Filename + 
										"\nExpected MD5: " + MD5Checksum.ToUpper() + 
										"\nCalculated MD5: " + fileHash.ToUpper() + 
										"\nExpected size: " + Size.ToString() + 
										"\nActual size: " + new FileInfo(Path.Combine(TempPath, Filename)).Length.ToString());
									// The bad file is deleted so the next attempt starts from an
									// empty target.
									File.Delete(Path.Combine(TempPath, Filename));
								}
								else
								{
									LogManager.Log(LoggingLevel.LOG_INFO, "MD5 mismatch for: " + Filename + 
										"\nExpected MD5: " + MD5Checksum.ToUpper() + 
										"\nCalculated MD5: " + fileHash.ToUpper() + 
										"\nFile was not created.");
								}
							}
						}
					}

					// now see about trying again
					numTries--;
					// The count drops once per pass, so with MaxCommsRetries at 3 there are up to
					// three downloads and two one-second waits.
					if (!success && !Cancelled && (numTries > 0))
					{
						// wait for a bit before trying again
						WaitBeforeRetry(secondsBeforeRetry);
					}
				} while (!success && !Cancelled && (numTries > 0));
			}
			return (success && !Cancelled);
		}
		protected Boolean MoveFile(int numTries, int secondsBeforeRetry)
		{
			Boolean success = false;
			Boolean unlocked = false;
			string message = string.Empty;
			if (string.IsNullOrEmpty(FilePath))
			{
				FilePath = Application.StartupPath;
			}

			// With numTries 3, the destination is unlocked once after the second failure, so the
			// third copy runs against an unlocked file; with a single try no unlock happens.
			while (!success && !Cancelled && numTries > 0)
			{
				numTries--;
				try
				{
					if (!Directory.Exists(FilePath))
					{
						Directory.CreateDirectory(FilePath);
					}
					// Copy then delete instead of a move; success is set before the temp delete,
					// so a failure there still counts as moved.
					File.Copy(Path.Combine(TempPath, Filename), Path.Combine(FilePath, Filename), true);
					success = true;
					File.Delete(Path.Combine(TempPath, Filename));
				}
				catch (Exception ex)
				{
					message = "Exception : " + ex.Message;
				}

				// unlock the file if unsuccessful
				if (!success && !Cancelled && (numTries == 1))
				{
					Unlocker.UnlockObject(Path.Combine(FilePath, Filename));
					unlocked = true;
				}
				if (!success && !Cancelled && (numTries > 0))
				{
					// wait for a bit before trying again
					WaitBeforeRetry(secondsBeforeRetry);
				}
			}
			if (unlocked)
			{
				LogManager.Log(LoggingLevel.LOG_DEBUG, (Filename + " unlocked"));
			}
			if (!success)
			{
				LogManager.Log(LoggingLevel.LOG_INFO, "Unable to move '" + Filename + "' " + message);
			}
			return (success && !Cancelled);
		}

		private void SetProgressUpdateTimeout()
		{
			progressUpdateTimeout = DateTime.Now.AddMinutes(
				SettingsManager.Settings.GetInt(ConfigProperties.DownloadProgressTimeout));
		}

		private void DownloadProgressChangedHandler(object sender, DownloadProgressChangedEventArgs e)
		{
			LogManager.Log(LoggingLevel.LOG_ERROR, Filename + " async download " + e.ProgressPercentage.ToString() + "% completed event");
			// Each progress event pushes the stall deadline forward.
			SetProgressUpdateTimeout();
		}

		/// <summary>
		/// Called once the client finishes, fails or is cancelled. downloadSuccessful is written
		/// before downloadCompleted, so the polling loop sees the final result when it leaves on
		/// completion.
		/// </summary>
		private void DownloadCompletedHandler(Object sender, AsyncCompletedEventArgs completionEvent)
		{
			string reason = "completed";
			try
			{
				if (completionEvent.Cancelled)
				{
					downloadSuccessful = false;
					reason = "cancelled";
				}
				else
				{
					if (completionEvent.Error != null)
					{
						downloadSuccessful = false;
						reason = "error";
					}
					else
					{
						downloadSuccessful = true;
					}
				}
				LogManager.Log(LoggingLevel.LOG_ERROR, Filename + " async download " + reason + " event");
			}
			catch (Exception e)
			{
				LogManager.Log(LoggingLevel.LOG_INFO, "Exception in DownloadCompletedHandler for '" + Filename + "' : " + e.Message);
				// force to a failure
				downloadSuccessful = false;
			}
			downloadCompleted = true;
		}
	}
}
