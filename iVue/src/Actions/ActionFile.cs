/*
 * Gives Action a file name, a destination folder and a temporary folder, both folders defaulting
 * under the application folder, plus helpers that create and delete the temporary folder; each
 * helper returns false on an exception or once cancelled.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Priridex.Logging;
using System.Xml.Serialization;

using Priridex.Settings;

namespace Priridex.Actions
{
	public class ActionFile : Action
	{
		public String Filename { get; set; }

		public String FilePath { get; set; }

        public String TempPath { get; set; }

		public ActionFile()
		{
			FilePath = Application.StartupPath;
			Filename = String.Empty;
            // TempPath keeps a trailing backslash, which Path.Combine accepts without doubling the
            // separator.
            TempPath = Application.StartupPath + @"\tmp\";
		}

		protected Boolean CreateTempDirectory()
		{
			Boolean success = false;
			try
			{
				success = Directory.Exists(TempPath);
				if (!success && !Cancelled)
				{
					Directory.CreateDirectory(TempPath);
					success = true;
				}
			}
			catch (Exception ex)
			{
				LogManager.Log(LoggingLevel.LOG_INFO, "Exception creating directory '" + TempPath + "' : " + ex.Message);
				success = false;
			}
			return (success && !Cancelled);
		}

		protected Boolean RemoveTempDirectory()
		{
			Boolean success = true;
			try
			{
				if (Directory.Exists(TempPath) && !Cancelled)
				{
					// The delete is recursive, so leftover downloads go too; a missing folder
					// counts as success.
					Directory.Delete(TempPath, true);
				}
			}
			catch (Exception e)
			{
				LogManager.Log(LoggingLevel.LOG_INFO, "Exception during tmp directory delete : " + e.Message);
				success = false;
			}
			return (success && !Cancelled);
		}


	}
}
