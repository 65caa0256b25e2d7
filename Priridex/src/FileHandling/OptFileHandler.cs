/*
 * Reads and rewrites the fixed-size header at the start of OPT media files. OptCheck filters by
 * extension and calls TagOptFile, which takes the key from the EncryptionID setting and hands it
 * to TagFile. TagFile and UnTagFile both start with CheckFileName and then patch the header in
 * place. The layout comes from application settings: OptFileHeaderSize bytes in all, the first
 * EncryptionLength of them for the key, and the PriridexMarker text right after the key. Tagging
 * and untagging failures are logged and returned as false, not thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Priridex.Logging;
using Priridex.Settings;

namespace Priridex.FileHandling
{
    public static class OptFileHandler
    {
        #region Public Methods

        public static void InstallOptPermissions()
        {
            // Imports OptPermissions.reg from the application folder silently (/s); the path is
            // quoted so spaces survive, and the call blocks until regedit exits.
            using (Process installProcess = Process.Start("regedit.exe", @"/s """ + Path.Combine(AppController.ApplicationFolder,"OptPermissions.reg") + @""""))
            {
                installProcess.WaitForExit();
            }
        }

        /// <summary>
        /// Tag OPT file
        /// </summary>
        public static bool OptCheck( string filename, string tmpDir )
        {
            bool result = true;
            // Only names ending in .OPT, in any letter case, are tagged; any other file returns
            // true and is not touched.
            if ( FileHelperMethods.GetFileExtension( filename ).Equals( ".OPT", StringComparison.InvariantCultureIgnoreCase ) )
            {
                // The path is built by plain concatenation, so tmpDir must already end with a
                // separator: cache\ plus clip.opt gives cache\clip.opt.
                result = TagOptFile( tmpDir + filename );
                if ( !result )
                {
                    LogManager.Log( LoggingLevel.LOG_ERROR, LogMessages.OptTaggingFailureException );
                    // A file that fails tagging is deleted from the temp folder, so no untagged
                    // copy remains there.
                    if ( File.Exists( tmpDir + filename ) )
                        File.Delete( tmpDir + filename );
                }
            }
            return result;
        }

        public static bool TagOptFile(string optFile)
        {
            LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Tagging '" + optFile + "'");

            bool fileTagged = false;

            string electedPlatformID = SettingsManager.Settings.GetString(ConfigProperties.EncryptionID);
            fileTagged = TagFile(optFile, electedPlatformID);

            // The setting is written back and the change logged when the key is null or empty, or
            // differs from a fresh read of the setting; TagFile's result is returned either way.
            if ((string.IsNullOrEmpty(electedPlatformID))
                || (!electedPlatformID.Equals(SettingsManager.Settings.GetString(ConfigProperties.EncryptionID))))
            {
                SettingsManager.Settings.SetProperty(ConfigProperties.EncryptionID, electedPlatformID);
                Priridex.Logging.LogManager.Log(Priridex.Logging.LoggingLevel.LOG_IMPORTANT, "File '" + optFile + "' changed ecryption ID to '" + electedPlatformID + "'");
            }
            
            return fileTagged;
        }

        /// <summary>
        /// Tag a media file with the given encyption key and some padding.  This effectivley 'locks' the file to a platform specific by content key.
        /// </summary>
        /// <param name="optFileName">The name of the OPT file to tag.</param>
        public static bool TagFile(string optFileName, string encryptionKey)
        {
            // False for a null, empty or missing path; each later step runs only while this flag
            // is still true, and each failure logs its own reason.
            bool tagged = CheckFileName(optFileName, "tag");

            // The key must have at least EncryptionLength characters, because that many of its
            // ASCII bytes are copied into the header; a null key is logged as length 0.
            if ((string.IsNullOrEmpty(encryptionKey))
                || (encryptionKey.Length < Properties.Settings.Default.EncryptionLength))
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Media tag too short (is " + (encryptionKey == null ? 0 : encryptionKey.Length).ToString() + ", min "
                                                        + Properties.Settings.Default.EncryptionLength.ToString() + ")");
                tagged = false;
            }

            if (tagged)
            {
                try
                {
                    int numbBytesRead = 0;
                    byte[] buffer = new byte[Properties.Settings.Default.OptFileHeaderSize];

                    // ReadWrite access is needed because the same stream reads the header and then
                    // overwrites it; a locked or read-only file throws into the catch below.
                    using (FileStream fs = File.Open(optFileName, FileMode.Open, FileAccess.ReadWrite))
                    {
                        // Read the first bytes.
                        numbBytesRead = fs.Read(buffer, 0, Properties.Settings.Default.OptFileHeaderSize);

                        // A file shorter than the header fails: a 10-byte file against a 16-byte
                        // header reads 10.
                        if (numbBytesRead != Properties.Settings.Default.OptFileHeaderSize)
                        {
                            LogManager.Log(LoggingLevel.LOG_ERROR, "Couldn't read media header in '" + optFileName + "'. (got " + numbBytesRead.ToString() + ", min " + Properties.Settings.Default.OptFileHeaderSize.ToString() + " bytes)");
                            tagged = false;
                        }

                        if (tagged)
                        {
                            // Have we already tagged this?
                            numbBytesRead = 0;
                            // Counts the leading zero bytes; numbBytesRead stops at the first
                            // non-zero byte, or at OptFileHeaderSize if the whole header is zero.
                            while (numbBytesRead < Properties.Settings.Default.OptFileHeaderSize)
                            {
                                if (buffer[numbBytesRead] != 0)
                                {
                                    break;
                                }
                                numbBytesRead++;
                            }

                            // A non-zero byte inside the key area counts as already tagged: with
                            // EncryptionLength 8, a first non-zero at index 3 fails and logs pos
                            // 4. A first non-zero at index 8 or later still passes.
                            if (numbBytesRead < Properties.Settings.Default.EncryptionLength)
                            {
                                LogManager.Log(LoggingLevel.LOG_ERROR, "Media file '" + optFileName + "' already tagged (pos " + (numbBytesRead + 1).ToString() + ")");
                                tagged = false;
                            }
                        }

                        if (tagged)
                        {
                            // Convert the key to the 1st x bytes in binary for storage.
                            int iIndex = 0;
                            byte[] encryptionKeyBytes = new System.Text.ASCIIEncoding().GetBytes(encryptionKey);
                            while (iIndex < Properties.Settings.Default.EncryptionLength)
                            {
                                buffer[iIndex] = encryptionKeyBytes[iIndex];
                                iIndex++;
                            }
                                                                    
                            // Then add in unique extra bits up to the end of file header.
                            byte[] byteBuffer = new byte[Properties.Settings.Default.OptFileHeaderSize];
                            // The padding comes from the cryptographic generator; the buffer is
                            // header-sized, but only the indexes from the key's end up to the
                            // first original non-zero byte are used.
                            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                            {
                                rng.GetBytes(byteBuffer);
                            }

                            // Original header bytes from the first non-zero one onward are kept.
                            // For example, with key 8, first non-zero at 12 and header 16, bytes 8
                            // to 11 become random and bytes 12 to 15 stay as they were.
                            while (iIndex < numbBytesRead)
                            {
                                buffer[iIndex] = byteBuffer[iIndex];
                                iIndex++;
                            }

                            // Then add a marker so we can keep track of what's ours! :)
                            byte[] markerBytes = new ASCIIEncoding().GetBytes(Properties.Settings.Default.PriridexMarker);
                            // The marker goes right after the key and overwrites the first random
                            // bytes. If key plus marker run past the header, the index error is
                            // caught below before anything is written, and false is returned.
                            iIndex = 0;
                            while ( iIndex < Properties.Settings.Default.PriridexMarker.Length )
                            {
                                buffer[Properties.Settings.Default.EncryptionLength + iIndex] = markerBytes[iIndex];
                                iIndex++;
                            }
                        }

                        if (tagged)
                        {
                            // Write back to the file.
                            fs.Seek(0, SeekOrigin.Begin);
                            // Only the header block is rewritten; the rest of the file is left as
                            // it was.
                            fs.Write(buffer, 0, Properties.Settings.Default.OptFileHeaderSize);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Open, read, write and index errors all end here as a logged false; the using
                    // block still closes the stream.
                    LogManager.Log(LoggingLevel.LOG_ERROR, "Exception tagging media file '" + optFileName + "' : " + e.Message);
                    tagged = false;
                }
            }

            if (tagged)
            {
                LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Tagged media file '" + optFileName + "'");
            }

            return tagged;
        }

        /// <summary>
        /// Untag an OPT file.
        /// </summary>
        /// <param name="optFileName">The name of the OPT file to untag.</param>
        public static bool UnTagFile( string optFileName )
        {
            // Same precondition as tagging; the key area is cleared without first checking that
            // the file was tagged.
            bool untagged = CheckFileName(optFileName, "untag");

            if ( untagged )
            {           
                try
                {
                    int numbBytesRead = 0;
                    byte[] buffer = new byte[Properties.Settings.Default.OptFileHeaderSize];
                        
                    using (FileStream fs = File.Open(optFileName, FileMode.Open, FileAccess.ReadWrite))
                    {
                        // Read the first bytes.
                        numbBytesRead = fs.Read(buffer, 0, Properties.Settings.Default.OptFileHeaderSize);

                        if (numbBytesRead != Properties.Settings.Default.OptFileHeaderSize)
                        {
                            LogManager.Log(LoggingLevel.LOG_ERROR, string.Format("Couldn't read media header in '{0}'. (got {1}, min {2} bytes)", optFileName, numbBytesRead, Properties.Settings.Default.OptFileHeaderSize));
                            untagged = false;
                        }

                        if (untagged)
                        {         
                            // Delete the Encryption section.
                            Array.Clear(buffer, 0, Properties.Settings.Default.EncryptionLength);

                            // Check if we should delete the Marketing section.
                            byte[] markerBytes = new ASCIIEncoding().GetBytes(Properties.Settings.Default.PriridexMarker);
                            numbBytesRead = 0;
                            // Counts how many marker bytes match in a row, starting right after
                            // the key and stopping at the first mismatch; by this point the key
                            // bytes are already zeroed, whatever the result.
                            while ((numbBytesRead < Properties.Settings.Default.PriridexMarker.Length) && (buffer[Properties.Settings.Default.EncryptionLength + numbBytesRead] == markerBytes[numbBytesRead])){ numbBytesRead++; }

                            // Only a full marker match clears everything from the key's end to the
                            // header's end, which removes both marker and padding (key 8, header
                            // 16 clears bytes 8 to 15). With a partial or absent marker, those
                            // bytes are written back unchanged.
                            if (numbBytesRead == Properties.Settings.Default.PriridexMarker.Length)
                            {
                                Array.Clear(buffer, Properties.Settings.Default.EncryptionLength, Properties.Settings.Default.OptFileHeaderSize - Properties.Settings.Default.EncryptionLength);
                            }

                            // Write back to the file.
                            fs.Seek(0, SeekOrigin.Begin);
                            fs.Write(buffer, 0, Properties.Settings.Default.OptFileHeaderSize);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogManager.Log(LoggingLevel.LOG_ERROR, string.Format("Exception untagging media file '{0}' : {1}", optFileName, e.Message));
                    untagged = false;
                }
            }

            if (untagged)
            {
                LogManager.Log(LoggingLevel.LOG_IMPORTANT, string.Format("Untagged media file '{0}'", optFileName));
            }

            return untagged;
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Application specific method to validate the existance of a media file.
        /// Logs an error to indicate the mode this file was being checked for (tag/untag);
        /// </summary>
        /// <param name="optFileName">The name of the OPT file to check.</param>
        /// <param name="modeText">Additional information about what the filename will be used for. (ie Locking/tagging).</param>
        /// <returns>FALSE in the case where the filename is null, or is a path to an non-existant file.</returns>
        private static bool CheckFileName(string optFileName, string modeText)
        {
            bool validFile = true;
            
            // Null and empty names log "(unknown)" in place of a path; a path to a directory also
            // fails, because File.Exists is false for directories.
            if (optFileName == null || string.IsNullOrEmpty(optFileName))
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, string.Format("Cannot {0} media file (unknown)", modeText));
                validFile = false;
            }
            else if (!File.Exists(optFileName))
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, string.Format("Cannot {0} media file '{1}' (not found)", modeText, optFileName));
                validFile = false;
            }

            return validFile;
        }
        #endregion
    }
}
