/*
 * Holds downloaded files that could not be put in place, and places them later. CreateCacheEntry
 * copies the file into a cache subfolder named from the access URL's hash, writes a Manifest.xml
 * with source, destination and conversion, and flags a restart. ProcessOutstandingActions later
 * makes the current user owner of the application folder and runs ProcessAction on each subfolder.
 * Each file placed by a plain copy is appended as an XML element to Cache.XML, and a subfolder is
 * deleted once handled or when its manifest cannot be read.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using ProcessPrivileges;
using System.Security.Principal;
using System.Text;
using System.Security.AccessControl;
using System.Reflection;

using Priridex.Actions;
using Priridex.Logging;
using Priridex.SystemServices;
using System.Diagnostics;

namespace Priridex.MediaCaching
{
	public static class MediaCacheManager
	{
		/// <summary>
		/// Reading this creates the Cache folder under the application folder; a failure is only
		/// logged and the path is still returned.
		/// </summary>
		public static String CacheDirectory
		{
			get
			{
				string cacheDirectory = Path.Combine(AppController.ApplicationFolder, "Cache");
				if (!Directory.Exists(cacheDirectory))
				{
					try
					{
						Directory.CreateDirectory(cacheDirectory);
					} catch
					{
						LogManager.Log(LoggingLevel.LOG_ERROR, "Unable to create cache Directory: " + cacheDirectory);
					}
				}

				return cacheDirectory;
			}
		}
		public static String CacheXML
		{
			get
			{
				return Path.Combine(CacheDirectory, "Cache.XML");
			}
		}

        private static XmlWriterSettings writerSettings;

		/// <summary>
		/// Built on first use; it writes no XML declaration, so every element appended to Cache.XML
		/// stays a bare fragment.
		/// </summary>
		private static XmlWriterSettings WriterSettings
		{
			get
			{
				if (writerSettings == null)
				{
					writerSettings = new XmlWriterSettings();
					writerSettings.Indent = false;
					writerSettings.IndentChars = "\t";
					writerSettings.Encoding = Encoding.UTF8;
					writerSettings.NewLineChars = Environment.NewLine;
					writerSettings.OmitXmlDeclaration = true;
				}
				return writerSettings;
			}
		}

		/// <summary>
		/// Returns the count of cache subfolders placed. TakeOwnership is enabled for the using
		/// block while the owner is changed.
		/// </summary>
		public static int ProcessOutstandingActions()
		{
            // process any entries in the cache (must be done as admin)
            using (ProcessPrivileges.PrivilegeEnabler privilegeEnabler = new ProcessPrivileges.PrivilegeEnabler(Process.GetCurrentProcess(), Privilege.TakeOwnership))
            {
                DirectoryInfo rootFolder = new DirectoryInfo(AppController.ApplicationFolder);
                DirectorySecurity rootFolderAccessRules = rootFolder.GetAccessControl();

                // Set the new owner 
                rootFolderAccessRules.SetOwner(WindowsIdentity.GetCurrent().User);

                // Set the new access settings. 
                Directory.SetAccessControl(AppController.ApplicationFolder, rootFolderAccessRules);
            }

			DirectoryInfo cacheDir = new DirectoryInfo(CacheDirectory);
			// Reached only when the getter above failed to create the folder.
			if (!cacheDir.Exists)
			{
				return 0;
			}

			int n = 0;
			// Every subfolder is tried; a failed one stays for the next call unless its manifest
			// was unreadable.
			foreach (DirectoryInfo dir in cacheDir.GetDirectories())
			{
				if (ProcessAction(dir))
				{
					n++;
				}
			}
			return n;
		}

		public static Boolean ProcessAction(DirectoryInfo actionDirectory)
		{
			CacheManifest manifest;

			// deserialise the manifest
			try
			{
				XmlSerializer deserializer = new XmlSerializer(typeof(CacheManifest));
				using (TextReader reader = File.OpenText(Path.Combine(actionDirectory.FullName, "Manifest.xml")))
				{
					manifest = (CacheManifest)deserializer.Deserialize(reader);
				}
			} catch
			{
				// An unreadable or missing manifest deletes the whole entry, since it can never be
				// placed.
				LogManager.Log(LoggingLevel.LOG_ERROR, "Unable to deserialise Cached Update manifest: " + actionDirectory.Name);
				try
				{
					Directory.Delete(actionDirectory.FullName, true);
				} catch
				{
					LogManager.Log(LoggingLevel.LOG_WARNING, "Unable to remove cache folder entry: " + actionDirectory.FullName);
				}
				return false;
			}
			// process it
			if (manifest.Zipped)
			{
				// When Zipped is set nothing is copied: .smi files in the destination's folder are
				// converted in place, and the first failure keeps the entry.
				if (!String.IsNullOrEmpty(manifest.Conversion))
				{
					if (manifest.Conversion.Equals("utf8_to_ansi"))
					{
						string[] files = Directory.GetFiles(Path.GetDirectoryName(manifest.DestinationFile));
						foreach (string file in files)
						{
							FileInfo f = new FileInfo(file);
							// Case-sensitive, as in ActionDownload.
							if (f.Extension.Equals(".smi"))
							{
								if (!ActionDownload.Utf8FileToAnsi(f.FullName))
								{
									LogManager.Log(LoggingLevel.LOG_ERROR, "Unable to convert cached SAMI file update, files may still be in use: " + actionDirectory.Name);
									return false;
								}
							}
						}
					}
				}
			}
			else
			{
				try
				{
					// Clearing attributes lets a read-only destination be overwritten and the
					// source be deleted.
					if (File.Exists(manifest.DestinationFile))
						File.SetAttributes(manifest.DestinationFile, FileAttributes.Normal);
					File.SetAttributes(manifest.SourceFile, FileAttributes.Normal);
					File.Copy(
						manifest.SourceFile,
						manifest.DestinationFile,
						true
						);
					// the source stays until the conversion is done, so a failed conversion is retried
					if ("utf8_to_ansi".Equals(manifest.Conversion))
					{
						if (!ActionDownload.Utf8FileToAnsi(manifest.DestinationFile))
						{
							LogManager.Log(LoggingLevel.LOG_ERROR, "Unable to convert cached SAMI file update, files may still be in use: " + actionDirectory.Name);
							return false;
						}
					}
					// The source is deleted only after the copy and the conversion; any exception
					// before then keeps the entry for a retry.
					File.Delete(manifest.SourceFile);
					LogManager.Log(LoggingLevel.LOG_ERROR, "Cached file successfully moved into position: " + manifest.DestinationFile);
				} catch
				{
					LogManager.Log(LoggingLevel.LOG_ERROR, "Unable to move cached update, files may still be in use: " + actionDirectory.Name);
					return false;
				}
				AddCacheListEntry(manifest.DestinationFile);
			}
			// Runs for every placed entry, zipped or not.
			ResetMediaFileAttributes();
			try
			{
				Directory.Delete(actionDirectory.FullName, true);
			} catch
			{
				LogManager.Log(LoggingLevel.LOG_WARNING, "Unable to remove cache folder entry: " + actionDirectory.FullName);
			}
			return true;
		}

		private static void AddCacheListEntry(String placedFile)
		{
			// the cache list goes into the next startup report, one entry per update placed
			FileInfo fInfo = new FileInfo(placedFile);
			// The hash is taken after any conversion, so it describes the bytes now at the
			// destination.
			String fileHash = ActionDownload.FileMD5(placedFile);
			using (TextWriter cacheList = File.AppendText(CacheXML))
			using (XmlWriter xmlwriter = XmlWriter.Create(cacheList, WriterSettings))
			{
				xmlwriter.WriteStartElement(CmsKeywords.ActionCompleted);
				xmlwriter.WriteElementString(CmsKeywords.FileName, fInfo.Name);
				xmlwriter.WriteElementString(CmsKeywords.Size, fInfo.Length.ToString());
				xmlwriter.WriteElementString(CmsKeywords.MD5Checksum, fileHash);
				xmlwriter.WriteEndElement();
			}
		}

		public static void CreateCacheEntry(ActionDownload action, String filename)
		{
			// create a cache folder to hold this update using the hashcode of the access url as the folder name
			String cachePath = Path.Combine(CacheDirectory, action.AccessUrl.GetHashCode().ToString("X8"));
			try
			{
				if (!Directory.Exists(cachePath))
				{
					Directory.CreateDirectory(cachePath);
				}
				// copy the cached update into sub-folder
				File.Copy(
					filename,
					Path.Combine(cachePath, action.AccessUrl.GetHashCode().ToString("X8") + ".fil"),
					true
					);
			} catch
			{
				LogManager.Log(LoggingLevel.LOG_ERROR, "Unable to copy Update into the Update Cache: " + filename);
				// A failed copy leaves no manifest and no restart request.
				return;
			}
			CreateCacheManifest(cachePath, action);
            // Set only once the manifest was written; an exception from CreateCacheManifest
            // reaches the caller and skips it.
            ShutdownServices.RestartRequired = true;
			return;
		}

        private static void CreateCacheManifest(string cachePath, ActionDownload action)
		{
			CacheManifest manifest = new CacheManifest();

			manifest.Conversion = action.Conversion;
			// The destination is fixed now, from the action's folder at caching time.
			manifest.DestinationFile = Path.Combine(action.FilePath, action.Filename);
			manifest.SourceFile = Path.Combine(cachePath, action.AccessUrl.GetHashCode().ToString("X8") + ".fil");

			if (File.Exists(Path.Combine(cachePath, "Manifest.xml")))
			{
				// Clearing a read-only attribute lets File.CreateText overwrite the old manifest.
				File.SetAttributes(Path.Combine(cachePath, "Manifest.xml"), FileAttributes.Normal);
			}
			using (TextWriter writer = File.CreateText(Path.Combine(cachePath, "Manifest.xml")))
			{
				XmlSerializer serializer = new XmlSerializer(typeof(CacheManifest));
				serializer.Serialize(writer, manifest);
			}
		}

		private static void ResetMediaFileAttributes()
		{
			LogManager.Log(LoggingLevel.LOG_ERROR, "Resetting CAPTIV8 PF directory attributes");
			// Covers only files directly in the running assembly's folder; each failure is logged
			// and skipped.
			var mediaFilenames = Directory.EnumerateFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "*.*");
			foreach (string currentFile in mediaFilenames)
			{
				try
				{
					File.SetAttributes(currentFile, FileAttributes.Normal);
				} catch
				{
					LogManager.Log(LoggingLevel.LOG_ERROR, "Unable to reset attributes for file: " + currentFile);
				}
			}
		}
	}
}
