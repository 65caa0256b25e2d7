/*
 * Runs a staged update as a separate process driven only by command-line arguments: Main takes a
 * named mutex, checks the arguments and files, then calls WaitForIvueToExit, CopyUpdateFile,
 * RunUninstaller and PerformUpdate in that order, each only if every earlier step returned true. A
 * shared ExitCode records the failing step. Cleanup deletes the update file and its copy whatever
 * the outcome, and the main executable is relaunched with that code. ExecuteCommand runs external
 * tools and waits for them, and LogInfo writes progress to the console, ignoring any error in
 * doing so.
 */
using System;
using System.Windows.Forms;

namespace iVueUpdater
{
    /// <summary>
    /// Updater run as a separate process: waits for the running application to exit, removes the
    /// old install, runs the update file, deletes the files, then restarts the application with
    /// "/UPDATED=&lt;code&gt;" where 0 is success, 1 bad arguments or missing file, 2 wait timed
    /// out, 3 uninstall failed, 4 update not copied or failed and 5 cleanup failed.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Held in a static field for the whole run; the mutex is created already owned and is
        /// never released in this code, so its name stays taken until the process ends.
        /// </summary>
        static System.Threading.Mutex appMutex;


        // -----------------------------------------------------------------------------------
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Everything starts empty so the logging and cleanup further down still work when the
            // mutex or argument checks fail early; PerformSuccessful gates every later step and
            // ExitCode is the value passed on restart.
            bool PerformSuccessful = false;
            bool RestartIvue = true;
            string PostUpdateRunExecutable = "";
            string RunningProcessName = "";
            string OldAppUninstallGUID = "";
            string UpdateFile = "";
            string InstallOptions = "";
            int ExitCode = 0;
            UpdateType UpdateMethod = UpdateType.UPDATE_TYPE_UNKNOWN;
            string ActionFile = "";

            // ---
            PerformSuccessful = false;

            try
            {
                bool createNew;
                // Other code detects that the updater is running by this name.
                appMutex = new System.Threading.Mutex(true, Solution.Common.CommonDefs.UpdaterAppMutexName, out createNew);

                // createNew is false when the named mutex already exists, meaning another updater
                // holds it; PerformSuccessful then stays false, every step is skipped, nothing is
                // restarted, and the user sees this message and then the general failure message
                // at the end.
                if (!(createNew))
                {
                    ShowUserMessage("Another instance of the updater is running.");
                }
                else
                {
                    appMutex.WaitOne();
                    PerformSuccessful = true;
                }
            }
            catch (Exception ex)
            {
                LogInfo("ERROR: Exception getting application Mutex : " + ex.Message);
            }

            if (PerformSuccessful)
            {
                // At least four arguments are required: the executable to restart, the process
                // name to wait for, the uninstall product code and the update file; a fifth, if
                // present, becomes the install options. With only three, nothing is read, no
                // restart happens and ExitCode stays 0.
                PerformSuccessful = (args.Length > 3);
                
                if (PerformSuccessful)
                {
                    PostUpdateRunExecutable = args[0];
                    RunningProcessName      = args[1];
                    OldAppUninstallGUID     = args[2];
                    UpdateFile              = args[3];

                    if (args.Length > 4)
                    {
                        InstallOptions = args[4];
                    }
                }
            }

            LogInfo("");
            LogInfo(" ========================================================================");
            LogInfo("  UPDATER CONFIGURATION");
            LogInfo(" ------------------------------------------------------------------------");
            LogInfo("  UnInstall GUID ...: " + OldAppUninstallGUID);
            LogInfo("  Update File ......: " + UpdateFile);
            LogInfo("  Update Parameters : " + InstallOptions);
            LogInfo("  Run Executable ...: " + PostUpdateRunExecutable);
            LogInfo(" ========================================================================");
            LogInfo("");

            // Restart is switched on only once the run executable is known to exist, so failures
            // in later steps still relaunch it with their exit code, while a missing or empty
            // executable path does not.
            RestartIvue = false;

            if (PerformSuccessful)
            {
                if (PostUpdateRunExecutable.Equals(""))
                {
                    PerformSuccessful = false;
                    LogInfo("ERROR: No Run Executable defined");
                    ExitCode = 1;
                }
                else if (!System.IO.File.Exists(PostUpdateRunExecutable))
                {
                    PerformSuccessful = false;
                    LogInfo("  ERROR: Could not find '" + PostUpdateRunExecutable + "'");
                    ExitCode = 1;
                }
                else
                {
                    RestartIvue = true;
                }

                // Checked independently of the executable, so both problems are logged in one run
                // and either sets ExitCode 1; if only the update file is missing, the application
                // is still restarted with /UPDATED=1.
                if (UpdateFile.Equals(""))
                {
                    PerformSuccessful = false;
                    LogInfo("ERROR: No Run Executable defined");
                    ExitCode = 1;
                }
                else if (!System.IO.File.Exists(UpdateFile))
                {
                    PerformSuccessful = false;
                    LogInfo("  ERROR: Could not find '" + UpdateFile + "'");
                    ExitCode = 1;
                }
            }
            
            if (PerformSuccessful)
            {
                // The extension is the text after the last dot, uppercased: "Setup.v2.Exe" splits
                // into Setup, v2 and Exe, giving EXE. A name with no dot gives an empty extension,
                // which, like any unlisted extension, falls through to the MSI branch.
                string[] FileParts = UpdateFile.Split('.');
                string UpdateFileExtension = "";
                if (FileParts.Length > 1)
                {
                    UpdateFileExtension = FileParts[FileParts.Length - 1];
                    UpdateFileExtension = UpdateFileExtension.ToUpper();
                }

                if (UpdateFileExtension.Equals("MSI"))
                {
                    UpdateMethod = UpdateType.UPDATE_TYPE_MSI;
                    // The working copy goes into the updater's own startup folder under a fixed
                    // name for its type, so a copy left by an earlier run is overwritten and the
                    // cleanup below knows which file to delete.
                    ActionFile = System.Windows.Forms.Application.StartupPath + "\\update.msi";
                }
                else if (UpdateFileExtension.Equals("EXE"))
                {
                    UpdateMethod = UpdateType.UPDATE_TYPE_EXE;
                    ActionFile = System.Windows.Forms.Application.StartupPath + "\\update.exe";
                }
                else if (UpdateFileExtension.Equals("CMD"))
                {
                    UpdateMethod = UpdateType.UPDATE_TYPE_CMD;
                    ActionFile = System.Windows.Forms.Application.StartupPath + "\\update.cmd";
                }
                else if (UpdateFileExtension.Equals("BAT"))
                {
                    UpdateMethod = UpdateType.UPDATE_TYPE_BAT;
                    ActionFile = System.Windows.Forms.Application.StartupPath + "\\update.bat";
                }
                else
                {   // DEFAULTS TO MSI
                    UpdateMethod = UpdateType.UPDATE_TYPE_MSI;
                    ActionFile = System.Windows.Forms.Application.StartupPath + "\\update.msi";
                }

                // ---
                PerformSuccessful = WaitForIvueToExit(RunningProcessName, 60);

                // From here each step runs only if all earlier ones succeeded, in the order wait,
                // copy, uninstall, install, so the first failure fixes ExitCode; a failed copy and
                // a failed install both report 4.
                if (!PerformSuccessful)
                {
                    ExitCode = 2;
                }
                
                if (PerformSuccessful)
                {
                    PerformSuccessful = CopyUpdateFile(UpdateMethod, UpdateFile, ActionFile);
                    if (!PerformSuccessful)
                    {
                        ExitCode = 4;
                    }
                }

                // --- For performing an installer update...
                //     You must remove the existing installation first.
                if (PerformSuccessful)
                {
                    // Only an MSI update with a product code actually uninstalls; other update
                    // types return success here and go straight to PerformUpdate.
                    PerformSuccessful = RunUninstaller(UpdateMethod, OldAppUninstallGUID);
                    if (!PerformSuccessful)
                    {
                        ExitCode = 3;
                    }
                }

                // ---
                if (PerformSuccessful)
                {
                    // The copy in ActionFile is what gets installed or run, not the original
                    // UpdateFile.
                    PerformSuccessful = PerformUpdate(UpdateMethod, ActionFile, InstallOptions);
                    if (!PerformSuccessful)
                    {
                        ExitCode = 4;
                    }
                }
            }

            // ---
            try
            {
                // Runs whatever the outcome, deleting both the original update file and its copy;
                // if deleting the original throws, the copy is left because the second delete is
                // skipped.
                if (!UpdateFile.Equals("") && (System.IO.File.Exists(UpdateFile)))
                {
                    System.IO.File.Delete(UpdateFile);
                }

                if (!ActionFile.Equals("") && (System.IO.File.Exists(ActionFile)))
                {
                    System.IO.File.Delete(ActionFile);
                }
            }
            catch
            {   // File still in use.
                //     The performed update did not invoke the clean-up call soon enough.

                // ---
                if (PerformSuccessful)
                {
                    // Only an otherwise successful run is changed to 5, so an earlier failure code
                    // is kept; PerformSuccessful stays true, so no failure message is shown for
                    // this case.
                    ExitCode = 5;
                }
            }

            // ---
            if (RestartIvue)
            {
                LogInfo("Restarting the i-Vue application ...");

                // Checked again because the uninstall and update ran since the first check and may
                // have removed or replaced the executable.
                if (!System.IO.File.Exists(PostUpdateRunExecutable))
                {
                    LogInfo("  ERROR: Could not find '" + PostUpdateRunExecutable + "'");
                    PerformSuccessful = false;
                }
                else
                {
                    try
                    {
                        // Passes the outcome to the relaunched application, for example
                        // "/UPDATED=0" after full success or "/UPDATED=2" when the old process did
                        // not close in time.
                        string RestartArguments = "/UPDATED=" + ExitCode.ToString();
                        System.Diagnostics.Process.Start(PostUpdateRunExecutable, RestartArguments);
                        LogInfo("  Done");
                    }
                    catch (Exception ex)
                    {
                        LogInfo("  ERROR: Exception executing '" + PostUpdateRunExecutable + "' : " + ex.Message);
                        PerformSuccessful = false;
                    }
                }
            }

            // ---
            if (!PerformSuccessful)
            {
                // Shown for any failure, including a missing executable or a failed relaunch; the
                // message box is modal, so the updater exits only after it is dismissed.
                ShowUserMessage("A problem occurred while performing the update.");
            }
        }

        // --------------------------------------------------------------------------
        static bool WaitForIvueToExit(string ProcessName, int MaxSeconds)
        {
            // An empty process name skips waiting entirely and counts as success, with no delay.
            bool PerformSuccessful = true;

            // ---
            if (!ProcessName.Equals(""))
            {   // Optional, there could have been no running process to wait for.
                bool ProcessStillRunning = false;

                LogInfo("Checking for running '" + ProcessName + "' processes...");

                try
                {
                    if (MaxSeconds < 1)
                    {
                        // A limit below one second falls back to 5 seconds.
                        MaxSeconds = 5;
                    }

                    // Every process with the given name is waited on in turn, each for up to
                    // MaxSeconds, so two instances with a 60 second limit can take up to 120
                    // seconds; one timeout marks failure but the loop still waits on the rest.
                    foreach (System.Diagnostics.Process TestProc in System.Diagnostics.Process.GetProcessesByName(ProcessName))
                    {
                        ProcessStillRunning = true;

                        LogInfo("  Waiting up to " + MaxSeconds.ToString() + " seconds for '" + ProcessName + "' to close...");
                        if (TestProc.WaitForExit(MaxSeconds * Solution.Common.CommonDefs.T_SECOND) == false)
                        {
                            LogInfo("  ERROR: " + ProcessName + " did not close in time");
                            PerformSuccessful = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, for example while listing processes, counts as failure.
                    LogInfo("  ERROR: Exception waiting for '" + ProcessName + "' to close : " + ex.Message);
                    PerformSuccessful = false;
                }

                // When no matching process was found at all, the updater still pauses 10 seconds
                // before continuing.
                if (!ProcessStillRunning)
                {   // When invoked from a web-hosted executable, this is necessary.
                    // For some reason, we do not see the process run, even during debug.
                    System.Threading.Thread.Sleep(10000); 
                }

                if (PerformSuccessful)
                {
                    LogInfo("  Done");
                }

                LogInfo("");
            }

            return PerformSuccessful;
        }

        // --------------------------------------------------------------------------
        static bool CopyUpdateFile(UpdateType UpdateMethod, string UpdateFileName, string ActionFileName)
        {
            // Fails without logging when either name is empty; otherwise it copies with overwrite
            // enabled, and any copy exception is logged and returned as false, which Main turns
            // into exit code 4.
            bool PerformSuccessful = false;

            if (!UpdateFileName.Equals("") && !ActionFileName.Equals(""))
            {
                LogInfo("Copying application updater ...");

                try
                {
                    System.IO.File.Copy(UpdateFileName, ActionFileName, true);
                    PerformSuccessful = true;
                }
                catch (Exception ex)
                {
                    LogInfo("  ERROR: Update file '" + UpdateFileName + "' copy failed : " + ex.Message);
                }

                if (PerformSuccessful)
                {
                    LogInfo("  Done");
                }

                LogInfo("");
            }

            return PerformSuccessful;
        }

        // --------------------------------------------------------------------------
        static bool RunUninstaller(UpdateType UpdateMethod, string targetGUID)
        {
            // Defaults to success, so non-MSI updates, or an MSI update with no product code, skip
            // the uninstall.
            bool PerformSuccessful = true;

            if ((UpdateMethod == UpdateType.UPDATE_TYPE_MSI) && (!targetGUID.Equals("")))
            {
                LogInfo("Un-Installing current application ...");

                // Runs a silent msiexec uninstall of the product code and waits for it; a launch
                // failure yields ExecuteCommand's 65535, which also counts as failure.
                int ExitCode = ExecuteCommand("MSIexec.exe", "/qn /uninstall " + targetGUID);
                
                // A fixed 3 second pause follows the uninstall before its exit code is judged and
                // the install can start.
                System.Threading.Thread.Sleep(3000);

                PerformSuccessful = (ExitCode == 0);

                if (!PerformSuccessful)
                {
                    LogInfo("  ERROR: Excode = " + ExitCode.ToString());
                }
                else
                {
                    LogInfo("  Done");
                }

                LogInfo("");
            }
            
            return PerformSuccessful;
        }

        // --------------------------------------------------------------------------
        static bool PerformUpdate(UpdateType UpdateMethod, string UpdateFileName, string OptionText)
        {
            // Success by default, so an empty file name returns true without running anything.
            bool PerformSuccessful = true;
            string Command;
            string Arguments;
            int PostExecDelaySeconds = 5;

            if (!UpdateFileName.Equals(""))
            {
                LogInfo("Performing application update ...");

                switch (UpdateMethod)
                {
                    case UpdateType.UPDATE_TYPE_MSI:
                    {
                        Command = "MSIexec.exe";
                        Arguments = "/qn /i \"" + UpdateFileName + "\"";
                        if (!OptionText.Equals(""))
                        {
                            Arguments = Arguments + " TARGETDIR=\"" + OptionText + "\"";
                        }
                        break;
                    }

                    case UpdateType.UPDATE_TYPE_EXE:
                    {
                        // An executable update runs the copy itself and passes the options text
                        // unchanged as its arguments.
                        Command = UpdateFileName;
                        Arguments = OptionText;
                        break;
                    }

                    case UpdateType.UPDATE_TYPE_CMD:
                    case UpdateType.UPDATE_TYPE_BAT:
                    {
                        Command = "cmd.exe";
                        // Scripts run through cmd.exe /C, which closes the shell when the script
                        // finishes; the options text is not passed.
                        Arguments = "/C \"" + UpdateFileName + "\"";
                        break;
                    }

                    default:
                    {
                        // Any other value installs as an MSI, matching the extension fallback in
                        // Main.
                        Command = "MSIexec.exe";
                        Arguments = "/qn /i \"" + UpdateFileName + "\"";
                        if (!OptionText.Equals(""))
                        {
                            Arguments = Arguments + " TARGETDIR=\"" + OptionText + "\"";
                        }
                        break;
                    }
                }

                int ExitCode = ExecuteCommand(Command, Arguments);

                // Only exit code 0 counts as success; the 5 second pause below runs either way.
                PerformSuccessful = (ExitCode == 0);

                // --- Hold for a succesful write (Just in case)
                System.Threading.Thread.Sleep(PostExecDelaySeconds * Solution.Common.CommonDefs.T_SECOND);

                // --- OK, we're done here.
                if (!PerformSuccessful)
                {
                    LogInfo("  ERROR: Problem performing update : Excode = " + ExitCode.ToString());
                }
                else
                {
                    LogInfo("  Done");
                }

                LogInfo("");
            }
            
            return PerformSuccessful;
        }

        // --------------------------------------------------------------------------
        static void ShowUserMessage(string Text)
        {
            // Appends two fixed lines to the text, logs the result, then shows it in a modal error
            // box that blocks the caller until OK is pressed.
            string MsgTitle = "i-Vue Content Driven Digital Signage Updater";

            Text = Text + "\r\n" +
                "Before closing this message, please review the console action log.\r\n" + 
                "Then contact your i-Vue representative for a solution.";

            LogInfo("");
            LogInfo(Text);

            System.Windows.Forms.MessageBox.Show(Text, MsgTitle, MessageBoxButtons.OK,
                MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
        }

        // --------------------------------------------------------------------------
        static int ExecuteCommand(string Executable, string Arguments)
        {
            // 65535 is returned when starting or waiting throws, so callers testing for 0 see a
            // failure.
            int ExitCode = 65535;

            try
            {
                System.Diagnostics.Process cmdProc = new System.Diagnostics.Process();
                cmdProc.StartInfo.FileName = Executable;
                cmdProc.StartInfo.Arguments = Arguments;
                cmdProc.Start();
                // Blocks until the tool exits, with no time limit.
                cmdProc.WaitForExit();
                ExitCode = cmdProc.ExitCode;

            }
            catch (Exception ex)
            {
                LogInfo("  ERROR: Problem running " + Executable + " " + Arguments + " : " + ex.Message);
            }

            return ExitCode;
        }

        // --------------------------------------------------------------------------
        static void LogInfo(string infoText)
        {
            // Any console write error is ignored, so logging never interrupts the update.
            try
            {
                Console.WriteLine(infoText);
            }
            catch
            {   // Occurs when there's no command console available
            }
        }

        // ----------------------------------------------------------------------------
        private enum UpdateType : int
        {
            /// <summary>
            /// UNKNOWN is only Main's starting value; each extension branch there picks one of the
            /// other four.
            /// </summary>
            UPDATE_TYPE_UNKNOWN = 0,
            UPDATE_TYPE_MSI = 1,
            UPDATE_TYPE_EXE = 2,
            UPDATE_TYPE_CMD = 3,
            UPDATE_TYPE_BAT = 4
        }
    }
}
