namespace Priridex
{
#region using directives

using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ThreadState = System.Threading.ThreadState;

using Priridex.Controller;
using Priridex.FileHandling;
using Priridex.Logging;
using Priridex.MediaCaching;
using Priridex.Settings;
using Priridex.SystemServices;
using Priridex.UI;

#endregion

public class Program
{
	#region private enums

	private enum ResultValue : int
	{
		RESULT_SUCCESS			= 0,
		RESULT_GET_LIST_ERROR	= 1,
		RESULT_PROCESS_LIST_ERROR	= 2,
		RESULT_ACCOUNT_EXPIRED	= 3
	}

	private enum BrowserState : int
	{
		UNKNOWN	= 0,
		NONE	= 1,
		NEW		= 2,
		RUNNING	= 3,
		STOPPED	= 4,
		ABORTING	= 5,
		ABORTED	= 6,
		BLOCKED	= 7,
		SUSPENDING	= 8,
		SUSPENDED	= 9
	}

	public enum LoginSetting : int
	{
		LOGIN_VALID	= 0,
		LOGIN_INVALID	= 1,
		LOGIN_EXPIRED	= 2,
		LOGIN_UNKNOWN	= 3
	}

	#endregion

	#region private members

	private static Mutex appMutex;
	private static DateTime browserThreadStartTime;

	private static Browser				myBrowser				= null;
	private static Thread				browserThread			= null;
	private static Thread				updateSchedulerThread	= null;
	private static Comm				comms					= new Comm();
	private static InstallActions		installActions			= new InstallActions();
	private bool						updateThreadAbort		= false;
	private LoginSetting				login;

	#endregion

	#region main

	[STAThread]
	static void Main(string[] args)
	{
		AppController.RunningAppType = AppType.APP_BROWSER;

		if(AppIsAlreadyRunning() == true)
		{
			LogManager.Log(LoggingLevel.LOG_INFO, LogMessages.AppAlreadyRunningException);
			MessageBox.Show("You are not allowed to run more than one\r\ninstance of this program at the same time.\r\nPlease wait at least 30 seconds and try again", "i-Vue Content Driven Digital Signage", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
			Environment.Exit(0);
		}

		LogManager.Log(LoggingLevel.LOG_INFO, string.Empty);
		LogManager.Log(LoggingLevel.LOG_INFO, "IVue v" + Application.ProductVersion + " start");

		// Do we need to install / uninstall?
		string switchArg = string.Empty;
		if(args.Length > 0)
		{
			switchArg = args[0].ToUpper();
		}

		// /INSTALL with no second argument, or with /VSFILTER, installs and exits; any other
		// second argument falls through to a normal start with the default settings just written.
		if(switchArg.Equals("/INSTALL") == true)
		{
			SettingsManager.Settings.CreateDefault();
			SettingsManager.Settings.SetProperty(ConfigProperties.MacUID, MachineUID.GetMachineUID());
			SettingsManager.Settings.SetProperty(ConfigProperties.AppType, "iVue");

			// Process install switch
			if(args.Length == 1)
			{
				// Any installation
				installActions.DoInstall(false);
				ExitApplication();
			}
			else if(args.Length == 2)
			{
				// virtual filter installation
				if(args[1].Equals("/VSFILTER", StringComparison.InvariantCultureIgnoreCase) == true)
				{
					installActions.DoInstall(true);
					ExitApplication();
				}
			}
		}
		// Process clean switch
		else if(switchArg.Equals("/CLEAN") == true && args.Length == 1)
		{
			// stop service, delete service triggers, delete service files
			installActions.DoUninstall(comms);
			ExitApplication();
		}
		else if(switchArg.Equals("/RESET") == true && args.Length == 1)
		{
			if(MessageBox.Show("Are you sure you want to reset the i-Vue installation configuration?\r\n\r\nIf you do, you must re-enter your activation code before media can be displayed.", "i-Vue Content Driven Digital Signage", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
			{
				installActions.DoReset(comms);
			}
		}
		// Process debug switch (undocumented)
		else if(switchArg.Equals("/DEBUG") == true)
		{
			LogManager.MinimumLoggingLevel = LoggingLevel.LOG_DEBUG;
		}
		// Process tag switch
		else if(switchArg.Equals("/TAG") == true)
		{
			string action = string.Empty;
			string tag = string.Empty;
			string file = string.Empty;
			if(args.Length > 2)
			{
				action = args[1];
				tag = args[2];
				if(args.Length > 3)
				{
					file = args[3];
				}
			}
			if(string.IsNullOrEmpty(tag) == false)
			{
				if((action.Equals("+")==true) && string.IsNullOrEmpty(file)==false)
				{
					if (OptFileHandler.TagFile(tag, file) == true)
						LogManager.Log(LoggingLevel.LOG_INFO, "Tagged media file '" + tag + "'");
					ExitApplication();
				}
				else if (action.Equals("-")==true)
				{
					if (OptFileHandler.UnTagFile(tag)==true)
						LogManager.Log(LoggingLevel.LOG_INFO, "Untagged media file '" + tag + "'");
					ExitApplication();
				}
			}
		}
		// Process command switch
		else if(switchArg.Equals("/COMMAND") == true && args.Length > 1)
		{
			string command = args[1];
			string parameters = string.Empty;
			if (args.Length > 2)
			{
				parameters = args[2];
			}
			FileHelperMethods.ExecuteCommand(command, parameters, LoggingLevel.LOG_INFO);
			ExitApplication();
		}
		else
		{
			// Check for successful update
			string[] splitSwitch = switchArg.Split(new char[]{'='});
			// Splitting on '=' handles both /UPDATED and /UPDATED=n; a value that is not a number
			// throws from Convert.ToInt32.
			if(splitSwitch[0].Equals("/UPDATED", StringComparison.InvariantCultureIgnoreCase) == true)
			{
				// Default successful
				string updatedStatus = "Update Succeeded";
				// Check for status value
				if(splitSwitch.Length > 1)
				{
					int iResult = Convert.ToInt32(splitSwitch[1]);
					// negative values imply successful updates
					if(iResult > 0)
					{
						updatedStatus = string.Format(LogMessages.UpdateFailedException, iResult);
					}
				}
				// Log result
				LogManager.Log(LoggingLevel.LOG_INFO, updatedStatus);
				// Settings are migrated from the registry store after an update before the
				// scheduled-update entries are cleared.
				SettingsManager.MigrateSettings(new RegistryStore(), SettingsManager.Settings);
				// Clear update settings
				SettingsManager.Settings.SetProperty(ConfigProperties.UpdateExecutable, string.Empty);
				SettingsManager.Settings.SetProperty(ConfigProperties.UpdateTime, string.Empty);
				SettingsManager.Settings.SetProperty(ConfigProperties.ApplicationVersion, Application.ProductVersion);
				try
				{
					// Wait up to 1 minute for updater to exit
					Process[] updaters = Process.GetProcessesByName("iVueUpdater");
					foreach(Process updater in updaters)
					{
						// Waits one minute per updater process, so several running updaters can
						// add up to several minutes.
						updater.WaitForExit((int)new TimeSpan(0, 1, 0).TotalMilliseconds);
					}

					// Delete update temp folder
					if(Directory.Exists(Path.Combine(AppController.ApplicationFolder, "updateTmp")) == true)
					{
						Directory.Delete(Path.Combine(AppController.ApplicationFolder, "updateTmp"), true);
					}
				}
				catch(Exception ex)
				{
					LogManager.Log(LoggingLevel.LOG_ERROR, "Exception waiting for updater to exit : " + ex.Message);
				}
			}
		}

		// Enable visual styles for selection box
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);

		// Check for valid UID
		if(MachineUID.IsValidUID(SettingsManager.Settings.GetString(ConfigProperties.MacUID)) == false)
		{
			NotLicensedDialogue notLicensedBox = new NotLicensedDialogue();
			notLicensedBox.ShowDialog();
			ExitApplication();
		}

		// Check for any subtitle font workaround
		if(SamiFileHandler.PromoteSamiRenderer() == true)
		{
			LogManager.Log(LoggingLevel.LOG_INFO, "IVue v" + Application.ProductVersion + " Subtitle renderer promoted. Restarting.");
			// The restart is only scheduled; startup continues during the 10-second delay.
			Process.Start("shutdown", "/r /t 10 /c \"Applying subtitle fix and restarting\" ");
		}

		// Create program instance
		Program program = new Program();

		// Check for queued calls from previous execution
		if (ShutdownServices.HasSystemShutdownSinceLastCheck() == true)
		{
			int actionsProcessed = MediaCacheManager.ProcessOutstandingActions();
			if(actionsProcessed > 0)
			{
				LogManager.Log(LoggingLevel.LOG_INFO, "Files were successfully updated on application launch : " + actionsProcessed.ToString());
			}
		}

		// Send startup call
		Comm.SendXmlDoc();

		installActions.CreateMediaDirectory();
		OptFileHandler.InstallOptPermissions();

		// Start browser thread
		program.StartBrowser(false);

		// The browser is started first so the login dialogs appear over it; without valid
		// activation the program exits.
		if(GetValidActivationCode() == true)
		{
			// Start Update scheduler thread
			updateSchedulerThread = new Thread(program.UpdateScheduler);
			updateSchedulerThread.Start();

			// Start server logic on main thread
			program.ServerRun();

			// End update thread before exit
			program.updateThreadAbort = true;
			// Gives the scheduler thread, which sleeps in 1-second steps, time to see the abort
			// flag before exit.
			Thread.Sleep(TimeSpan.FromSeconds(1));
		}
		ExitApplication();
	}

	#endregion

	#region server thread

	private void ServerRun()
	{
		// The browser will sometimes show a 404 page on first load (IE version specific)
		// Errors on the first attempt to load the page will wait 30 sec
		// then reload up to 20 times, then continue normal behaviour

		// Wait 30 seconds per attempt to load the page
		TimeSpan loadWait = TimeSpan.FromSeconds(30);
		// Set 20 attempts to load the page
		int pageCount = 20;
		// Keep trying to load page for 20 attempts
		do
		{
			// Invoke browser load on thread
			this.StartBrowser(true);

			// Pause to allow successful load of page
			Thread.Sleep(loadWait);
			// The count drops before the check, so with 20 attempts the page is loaded at most 20
			// times, about 10 minutes at 30 seconds each, before the normal loop takes over even
			// if the error page is still showing.
			pageCount --;
			if((this.Browser404Visible() == false) || (pageCount <= 0))
			{
				// stop checking for 404 page on success
				break;
			}
		}
		while(GetBrowserStatus() == BrowserState.RUNNING);

		// Main app loop
		while(GetBrowserStatus() == BrowserState.RUNNING)
		{
			LogManager.Log(LoggingLevel.LOG_DEBUG, "Top of serverRun outer execution loop");
			do
			{
				LogManager.Log(LoggingLevel.LOG_DEBUG, "Top of serverRun inner execution loop");
				int result = 0;

				// Did we get a 404 page - restart if so
				if(this.Browser404Visible() == true)
				{
					this.StartBrowser(true);
				}
				// Get query to Content Management System for active media
				try
				{
					// Build request string
					string httpRequest = SettingsManager.Settings.GetString(ConfigProperties.iVueContentDomain);
					// append xml parameter to complete request
					httpRequest += SettingsManager.Settings.GetString(ConfigProperties.XMLDownloadURI);
					// Generate HTTP timeout from settings seconds
					TimeSpan timeout = TimeSpan.FromSeconds(SettingsManager.Settings.GetInt(ConfigProperties.CmsAccessTimeout));
					string sReceivedList = string.Empty;
					// Query cloud
					if(comms.GetXmlDoc(httpRequest, timeout, ref sReceivedList) == Comm.CommResult.SUCCESS)
					{
						// Clear previous entries
						ActionList.myList.Clear();
						// Parse response
						if(XMLReaderManager.Instance.ReadActionList(sReceivedList, ref this.login) == true)
						{
							// account not expired
							if(login == Program.LoginSetting.LOGIN_VALID)
							{
								// Run required actions
								if(ActionList.myList.Run() == false)
								{
									result = (int) Program.ResultValue.RESULT_PROCESS_LIST_ERROR;
								}
							}
						}
						else
						{
							result = (int) Program.ResultValue.RESULT_PROCESS_LIST_ERROR;
						}
					}
					else
					{
						result = (int) Program.ResultValue.RESULT_GET_LIST_ERROR;
					}
				}
				catch(Exception)
				{
					result = (int) Program.ResultValue.RESULT_PROCESS_LIST_ERROR;
				}

				// login keeps the value from the last successful parse, so an expired or invalid
				// state persists across failed polls until a later response changes it.
				if(login == Program.LoginSetting.LOGIN_EXPIRED)
				{
					LogManager.Log(LoggingLevel.LOG_ERROR, "Account login expired - Disabling media playback");
					// force the player to show an empty layout
					SettingsManager.Settings.SetProperty(ConfigProperties.PrimaryURI, string.Empty);
					result = (int) Program.ResultValue.RESULT_ACCOUNT_EXPIRED;
				}
				else if(login == Program.LoginSetting.LOGIN_INVALID)
				{
					LogManager.Log(LoggingLevel.LOG_ERROR, "Account login invalid - Disabling media playback");
					// force the player to show an empty layout
					SettingsManager.Settings.SetProperty(ConfigProperties.PrimaryURI, string.Empty);
					// Leaving the inner loop on an invalid login skips the normal wait; the outer
					// loop then waits at least 5 minutes and restarts the browser so a reactivated
					// account is picked up without a reboot.
					break;
				}

				if(GetBrowserStatus() == Program.BrowserState.RUNNING)
				{
					// Calculate minimum time before next action call
					TimeSpan minWaitTime = new TimeSpan();
					TimeSpan waitTime = new TimeSpan();

					// Get minimum wait time in minutes and convert to seconds
					try
					{
						// minimum wait is in minutes
						minWaitTime = TimeSpan.FromMinutes(SettingsManager.Settings.GetInt(ConfigProperties.MinRequestPeriod));
						// result is 0 when the list was fetched, parsed and either run or skipped
						// due to a non-valid login, which takes the success branch.
						switch(result)
						{
							case (int) Program.ResultValue.RESULT_SUCCESS:
								// Get random number of minutes between maximum and minimum times to wait before requesting action list
								Random r = new Random();
								// Random.Next(n) returns 0 to n-1, so with a random range of 10
								// and a base of 30 the wait is 30 to 39 minutes; a range of 0
								// gives exactly the base.
								waitTime = TimeSpan.FromMinutes(r.Next(SettingsManager.Settings.GetInt(ConfigProperties.ActionRequestDither))) + 
									TimeSpan.FromMinutes(SettingsManager.Settings.GetInt(ConfigProperties.ActionRequestPeriod));
								LogManager.Log(LoggingLevel.LOG_WARNING, "Completed action list");
								
								// Restart PC (if neccessary)
								if(ShutdownServices.RestartRequired == true)
									ShutdownServices.RestartPC();
								break;
							case (int) Program.ResultValue.RESULT_GET_LIST_ERROR:
								waitTime = TimeSpan.FromMinutes(SettingsManager.Settings.GetInt(ConfigProperties.ErrorRequestPeriod));
								break;
							case (int) Program.ResultValue.RESULT_PROCESS_LIST_ERROR:
								waitTime = TimeSpan.FromMinutes(SettingsManager.Settings.GetInt(ConfigProperties.ErrorRequestPeriod));
								LogManager.Log(LoggingLevel.LOG_ERROR, "Error when executing action list");
								break;
							case (int) Program.ResultValue.RESULT_ACCOUNT_EXPIRED:
								waitTime = TimeSpan.FromMinutes(SettingsManager.Settings.GetInt(ConfigProperties.ErrorRequestPeriod));
								LogManager.Log(LoggingLevel.LOG_ERROR, "Account expired");
								break;
							default: 
								LogManager.Log(LoggingLevel.LOG_ERROR, "Unknown action result " + result.ToString());
								break;
						}
					}
					catch(Exception ex)
					{
						// Only the minimum is reset on failure; waitTime keeps whatever was set
						// before the exception, which may be zero, and CalculateCMSAccessWait is
						// then relied on to lift it.
						minWaitTime = TimeSpan.FromMinutes(5);
						LogManager.Log(LoggingLevel.LOG_ERROR, "Exception getting minimum time : " + ex.Message);
					}
					// Ensure wait time is above lower limit
					waitTime = CMSManager.CalculateCMSAccessWait(waitTime, minWaitTime);

					// Perform wait
					LogManager.Log(LoggingLevel.LOG_INFO, "Waiting " + waitTime.TotalMinutes.ToString() + " minutes before accessing CMS again");
					DateTime stopWaitTime = DateTime.Now.Add(waitTime);
					BrowserState browserStatus = GetBrowserStatus();
					// The countdown keeps going while the browser is aborting or aborted so the
					// loop below can restart it; any other non-running state ends the wait early.
					while((DateTime.Now.CompareTo(stopWaitTime) < 0) && ((browserStatus == BrowserState.RUNNING) || (browserStatus == BrowserState.ABORTING || browserStatus == BrowserState.ABORTED)))
					{
						// Define wait interval in seconds
						TimeSpan wait = TimeSpan.FromSeconds(2);
						// Count down remaining wait
						waitTime = waitTime - wait;
						// Wait
						Thread.Sleep(wait);
						// Check if the browser thread has been aborted
						if((browserStatus == BrowserState.ABORTING) || (browserStatus == BrowserState.ABORTED) || this.TimeToRestartBrowser())
						{
							// And restart the browser to clear memory leaks
							this.RestartBrowser();
						}
						// Check browser thread status every [wait] seconds
						browserStatus = GetBrowserStatus();
					}
				}
				else
				{
					// break infinite loop if app thread has died
					break;
				}
			}
			while((GetBrowserStatus() == BrowserState.RUNNING) && (login != Program.LoginSetting.LOGIN_INVALID));
			LogManager.Log(LoggingLevel.LOG_DEBUG, "Exited serverRun inner execution loop");

			// if the browser is running and the account is inactive, delay a while before restarting
			// to allow account reactivation without a machine reboot
			if((GetBrowserStatus() == BrowserState.RUNNING) && (this.login == Program.LoginSetting.LOGIN_INVALID))
			{
				// Wait near Action call minute value before looping again
				TimeSpan waitTime = TimeSpan.FromMinutes(SettingsManager.Settings.GetInt(ConfigProperties.ErrorRequestPeriod));
				// Ensure wait time is above lower limit
				waitTime = CMSManager.CalculateCMSAccessWait(waitTime, TimeSpan.FromMinutes(5));

				// Perform wait
				LogManager.Log(LoggingLevel.LOG_INFO, "Waiting " + waitTime.TotalMinutes.ToString() + " minutes after invalid login");
				DateTime stopWaitTime = DateTime.Now.Add(waitTime);
				while((DateTime.Now.CompareTo(stopWaitTime) < 0) && (GetBrowserStatus() == BrowserState.RUNNING))
				{
					// Define wait interval in seconds
					TimeSpan wait = TimeSpan.FromSeconds(2);
					// Wait and check for exit
					Thread.Sleep(wait);
				}

				// Check for valid restart
				if(GetBrowserStatus() == BrowserState.RUNNING)
				{
					// Soft restart browser
					RestartBrowser();
				}
			}
		}
	}

	#endregion

	#region media display

	/// <summary>
	/// Starts the STA browser thread when it is not already running, then, if showMedia is set,
	/// loads the CMS address built from iVueDisplayDomain followed by the activation code. Returns
	/// false only when a new thread could not be started.
	/// </summary>
	private bool StartBrowser(bool showMedia)
	{
		bool success = true;

		// only start thread if not already running
		if(GetBrowserStatus() != BrowserState.RUNNING)
		{
			success = false;
			try
			{
				// Create the browser thread
				browserThread = new Thread(new ThreadStart(BrowserRun));
				// Ensure the thread is a STA thread
				browserThread.SetApartmentState(ApartmentState.STA);
				// Start the thread
				browserThread.Start();
				// wait at most 5 seconds for the thread to start
				int waitCount = 15;
				while((browserThread.IsAlive == false) && (waitCount > 0))
				{
					waitCount --;
					Thread.Sleep(TimeSpan.FromSeconds(1.0/3.0));
				}
				// if thread not alive, abort
				success = browserThread.IsAlive;
				if(success == true)
				{
					LogManager.Log(LoggingLevel.LOG_WARNING, "Started browser thread");
					browserThreadStartTime = DateTime.Now;
				}
				else
				{
					LogManager.Log(LoggingLevel.LOG_ERROR, "Unable to start browser thread");
				}
			}
			catch(Exception ex)
			{
				LogManager.Log(LoggingLevel.LOG_ERROR, "Exception starting browser thread : " + ex.Message);
				browserThread = null;
			}
		}

		// Non-short-circuit AND; both operands are plain bools so the result is the same as &&.
		if(success & showMedia)
		{
			try
			{
				// Start media playback on the browser window if the thread is alive
				if(browserThread.IsAlive == false)
				{
					LogManager.Log(LoggingLevel.LOG_DEBUG, "Show Media - Browser thread not alive");
				}
				else
				{
					// Wait for the window to display
					if(myBrowser == null)
					{
						LogManager.Log(LoggingLevel.LOG_DEBUG, "Show Media - Waiting for browser to be instanciated");
						// wait at most 30 seconds for the thread to start
						int waitCount = 30;
						// speed up wait loop (check every third of a second)
						int checksPerSecond = 3;
						// 30 seconds at 3 checks per second gives 90 checks.
						waitCount *= checksPerSecond;
						do
						{
							waitCount --;
							Thread.Sleep(TimeSpan.FromSeconds(1.0/checksPerSecond));
						}
						while((myBrowser == null) && (waitCount > 0));
					}
					if(myBrowser == null)
					{
						LogManager.Log(LoggingLevel.LOG_WARNING, "Show Media - Browser object not ready to use");
					}
					else
					{
						// Generate the browser address
						// Build URI
						string cmsUri = SettingsManager.Settings.GetString(ConfigProperties.iVueDisplayDomain);
						// append activation code
						cmsUri += SettingsManager.Settings.GetString(ConfigProperties.ActivationKey);
						// Show media
						myBrowser.ShowMedia(cmsUri);
					}
				}
			}
			catch(Exception ex)
			{
				LogManager.Log(LoggingLevel.LOG_ERROR, "Exception showing CMS URI in browser : " + ex.Message);
			}
		}
		return success;
	}

	/// <summary>
	/// Returns true when no thread is left alive, and clears browserThread only then, so a thread
	/// that failed to stop is still tracked for the next status check.
	/// </summary>
	private bool StopBrowser()
	{
		bool success = true;
		bool waitForStop = false;

		BrowserState state = GetBrowserStatus();

		switch (state)
		{
			case BrowserState.NONE:
			case BrowserState.NEW:
			case BrowserState.STOPPED:
				success = true;
				break;
			case BrowserState.ABORTED:
				{
					waitForStop = true;
					break;
				}
			case BrowserState.ABORTING:
				LogManager.Log(LoggingLevel.LOG_INFO, "Waiting for browser thread to stop");
				waitForStop = true;
				break;
			case BrowserState.RUNNING:
				LogManager.Log(LoggingLevel.LOG_WARNING, "Stopping browser thread");
				try
				{
					// Attempt to stop the browser thread
					browserThread.Abort();
					success = true;
				}
				catch(Exception ex)
				{
					LogManager.Log(LoggingLevel.LOG_ERROR, "Exception stopping browser thread : " + ex.Message);
					success = false;
				}
				// The wait is up to one minute in 5-second steps, so the thread can be reported as
				// still alive after 12 checks.
				waitForStop = success;
				break;
			default:
				LogManager.Log(LoggingLevel.LOG_ERROR, "Unhandled thread status " + state.ToString() + " in StopBrowser");
				break;
		}

		// Wait for thread stopped
		if(waitForStop==true)
		{
			try
			{
				// Wait a maximum of 1 minute for thread to stop
				TimeSpan forceAbortTime = TimeSpan.FromMinutes(1);
				TimeSpan waitTime = new TimeSpan();
				// Wait for thread to actually die
				while((browserThread.IsAlive == true) && (waitTime.CompareTo(forceAbortTime) < 0))
				{
					// Wait seconds before checking again
					System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
					waitTime = waitTime.Add(TimeSpan.FromSeconds(5));
				}
				success = !browserThread.IsAlive;
				if(success==false)
				{
					LogManager.Log(LoggingLevel.LOG_ERROR, "Browser thread did not stop in time");
				}
			}
			catch(Exception ex)
			{
				LogManager.Log(LoggingLevel.LOG_ERROR, "Exception waiting for browser thread to stop : " + ex.Message);
				success = false;
			}
			if(success==true)
			{
				LogManager.Log(LoggingLevel.LOG_WARNING, "Stopped browser thread");
			}
		}

		if(success==true)
		{
			browserThread = null;
		}

		return success;
	}


	private void RestartBrowser()
	{
		// unload browser
		bool success = this.StopBrowser();
		// load browser
		if(success==true)
		{
			// Short delay between stop and start
			System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
			success = this.StartBrowser(true);
		}
		// Log result
		if(success==false)
		{
			LogManager.Log(LoggingLevel.LOG_ERROR, "Unable to restart browser");
		}
		else
		{
			LogManager.Log(LoggingLevel.LOG_INFO, "Browser restarted");
		}
	}

	/// <summary>
	/// Returns true once BrowserMaxHours hours have passed since the browser thread started
	/// and the current hour lies within the tolerance window. A period of 0 or less disables the
	/// restart; a negative start hour allows any hour.
	/// </summary>
	private bool TimeToRestartBrowser()
	{
		bool restart = false;
		// Get working values from settings
		int restartPeriod = SettingsManager.Settings.GetInt(ConfigProperties.BrowserMaxHours);

		// Restart feature disabled is 0 or less
		if(restartPeriod > 0)
		{
			// Calculate the time for next browser restart
			DateTime nextRestart = browserThreadStartTime.AddHours(restartPeriod);

			// Check that the next restart time has been passed
			DateTime currentTime = DateTime.Now;
			if(currentTime.CompareTo(nextRestart) >= 0)
			{
				// Check for negative tolerances (always restart)
				int startHour = SettingsManager.Settings.GetInt(ConfigProperties.BrowserRestartFrom);
				int endHour = SettingsManager.Settings.GetInt(ConfigProperties.BrowserRestartTo);
				if(startHour < 0)
				{
					restart = true;
				}
				else
				{
					// Check for the current time being within allowable range
					// 24 hour clock is used in comparisons.
					// e.g. Start = 10 and End = 2 is 10am - 2am
					if(startHour > endHour)
					{
						// Ends are inclusive by hour, so Start = 22 and End = 2 allows 22:00 to
						// 02:59.
						if((currentTime.Hour >= startHour) || (currentTime.Hour <= endHour))
						{
							restart = true;
						}
					}
					else
					{
						// straightforward start-end range
						if((currentTime.Hour >= startHour) && (currentTime.Hour <= endHour))
						{
							restart = true;
						}
					}
				}
			}
		}

		// End result
		return restart;
	}

	#endregion

	#region updater

	/// <summary>
	/// Polls settings every UpdateCheckPeriod minutes after a 30-second start delay and, once
	/// the scheduled time has passed, launches the updater copied into updateTmp and exits this
	/// process. Sleeping in 1-second steps lets updateThreadAbort end the thread within about a
	/// second.
	/// </summary>
	public void UpdateScheduler()
	{
		TimeSpan updateTimeRange = TimeSpan.FromSeconds(1);
		DateTime startTime = DateTime.Now.AddSeconds(30);
		// initial start up wait to display message
		while((this.updateThreadAbort == false) && (DateTime.Now.CompareTo(startTime) < 0))
		{
			Thread.Sleep(updateTimeRange);
		}
		while(this.updateThreadAbort == false)
		{
			// Check for update file and schedule time
			string updateFilePath = SettingsManager.Settings.GetString(ConfigProperties.UpdateExecutable);
			string stringUpdateTime = SettingsManager.Settings.GetString(ConfigProperties.UpdateTime);
			if(string.IsNullOrEmpty(stringUpdateTime) == false && string.IsNullOrEmpty(updateFilePath) == false)
			{
				// Parse update time
				bool parseSuccess = false;
				DateTime updateTime = DateTime.Now;
				try
				{
					updateTime = DateTime.Parse(stringUpdateTime);
					parseSuccess = true;
				}
				catch(Exception ex)
				{
					// Parse error - do not schedule next time
					LogManager.Log(LoggingLevel.LOG_ERROR, string.Format(LogMessages.UpdateTimeParsingException, stringUpdateTime, ex.Message));
				}

				if(parseSuccess == true)
				{
					DateTime currentTime = DateTime.Now;
					LogManager.Log(LoggingLevel.LOG_DEBUG, "Comparing " + updateTime.ToString() + " with " + currentTime.ToString());
					// Check current time for valid install
					if(currentTime.CompareTo(updateTime) >= 0)
					{
						// Clear update settings
						// prevent another install after a successful update
						SettingsManager.Settings.SetProperty(ConfigProperties.UpdateExecutable, string.Empty);
						SettingsManager.Settings.SetProperty(ConfigProperties.UpdateTime, string.Empty);
						// Ensure update file exists (do not cancel update due to file missing)
						if(File.Exists(updateFilePath) == false)
						{
							LogManager.Log(LoggingLevel.LOG_ERROR, "Cannot find update file '" + updateFilePath + "'");
						}
						else
						{
							// Copy updater to a temporary path
							string updaterPath = Path.Combine(AppController.ApplicationFolder, "updateTmp");
							string updaterAppPath = updaterPath + @"\" + Properties.Settings.Default.UpdaterAppFileName;

							string productGUID = Installation.InstalledProductGUID;
							try
							{
								LogManager.Log(LoggingLevel.LOG_INFO, "Executing update file '" + updateFilePath + "'");

								// Create temp folder for updater
								Directory.CreateDirectory(updaterPath);

								// Copy file updater from app folder to dir
								File.Copy(Path.Combine(AppController.ApplicationFolder, Properties.Settings.Default.UpdaterAppFileName), updaterAppPath, true);

								// Build command line
								string commandLine = string.Empty;
								// Application EXE
								commandLine +=
									"\"" + Application.ExecutablePath + "\" ";
								// Application Process
								commandLine +=                       
									"\"" + FileHelperMethods.GetFileNameNoExt(Application.ExecutablePath) + "\" ";
								// Application GUID
								commandLine +=                       
									"\"" + productGUID + "\" ";
								// Update file
								commandLine +=                       
									"\"" + updateFilePath + "\" ";
								// Working directory (where non-config files are stored)
								commandLine +=                       
									"\"" + Application.StartupPath + "\" ";

								// Execute Updater
								Process.Start(updaterAppPath, commandLine);
								
								// Exiting releases the single-instance mutex so the updater can
								// restart the app.
								ExitApplication();
							}
							catch(Exception ex)
							{
								LogManager.Log(LoggingLevel.LOG_ERROR, string.Format(LogMessages.UpdateFileExecutionException, updateFilePath, ex.Message));
							}
						}
					}
				}
			}

			// Wait before checking for update settings again
			startTime = DateTime.Now.AddMinutes(SettingsManager.Settings.GetInt(ConfigProperties.UpdateCheckPeriod));

			// Wait near update time
			while(this.updateThreadAbort == false && DateTime.Now.CompareTo(startTime) < 0)
			{
				Thread.Sleep(updateTimeRange);
			}
		}

		LogManager.Log(LoggingLevel.LOG_WARNING, "Exiting updater thread");
	}

	#endregion

	#region private methods

	/// <summary>
	/// Runs the browser form's message loop on the STA thread. myBrowser is cleared on every exit
	/// path so StartBrowser and Browser404Visible do not use a disposed form.
	/// </summary>
	private static void BrowserRun()
	{
		try
		{
			// Browser thread entry point
			myBrowser = new Browser();
			Application.Run(myBrowser);
			// Track normal thread exit
			myBrowser = null;
			LogManager.Log(LoggingLevel.LOG_WARNING, "Browser thread exited normally");
		}
		catch(Exception ex)
		{
			// Track exception stopping thread (prior to thread entry function ending)
			myBrowser = null;
			// Check the cause of the stop
			if(GetBrowserStatus() == BrowserState.ABORTING)
			{
				// stopped the thread deliberately
				LogManager.Log(LoggingLevel.LOG_WARNING, "Exception running browser : " + ex.Message);
			}
			else
			{
				// stopped the thread for an unknown reason
				LogManager.Log(LoggingLevel.LOG_ERROR, "Exception running browser : " + ex.Message);
			}
		}
		finally
		{
			// Any action list still running is cancelled whenever the browser thread ends, normally
			// or by abort.
			ActionList.myList.CancelRun();
		}
	}

	private static bool AppIsAlreadyRunning()
	{
		// Check for an already-running instance
		bool initiallyOwned = true;
		bool isNewProcess;
		// Requests initial ownership; isNewProcess is false when another process already created
		// the named mutex, which marks a second instance.
		appMutex = new Mutex(initiallyOwned, Properties.Settings.Default.AppMutexName, out isNewProcess);
		if((initiallyOwned && isNewProcess) == false)
		{
			return true;
		}

		// Wait to acquire ownership of the mutex
		appMutex.WaitOne();

		// Otherwise, the program is not already running
		return false;
	}

	private static void ExitApplication()
	{
		// Release the application mutex
		try
		{
			appMutex.ReleaseMutex();
		}
		catch(ApplicationException exMutexRelease)
		{
			LogManager.Log(LoggingLevel.LOG_ERROR, string.Format(LogMessages.MutexReleaseFailureException, exMutexRelease.Message));
		}
		// Force app domain to exit
		LogManager.Log(LoggingLevel.LOG_INFO, "IVue exit");
		Environment.Exit(0);
	}

	/// <summary>
	/// Returns true when activation details are already stored or a new registration succeeded. On
	/// failure the settings are reset to defaults so the next start prompts again.
	/// </summary>
	private static bool GetValidActivationCode()
	{
		// Result for blank
		bool valid = true;

		if(CheckRegistryActivationCode() == true)
		{
			// wait for Input Menu to start
			Thread.Sleep(TimeSpan.FromSeconds(2));
			// Launch the login page (input menu window to last exit)
			Application.Run(new LoginDetails());
			// Check exit criteria
			if(CheckRegistryActivationCode() == true)
			{
				// Still blank (invalid at registry error)
				LogManager.Log(LoggingLevel.LOG_INFO, "No activation code was specified");
				ExitApplication();
			}
			// Register install with cloud
			Program.LoginSetting result = installActions.RegisterInstall(comms);
			// Result depends on success
			valid = false;
			switch (result)
			{
				case LoginSetting.LOGIN_VALID:
					// Valid account - carry on to main app
					valid = true;
					break;
				case LoginSetting.LOGIN_UNKNOWN:
					// Call to CMS failed - account can be re-attempted on next login
					SettingsManager.Settings.ResetToDefault();
					// Tell the operator to try again by pressing OK
					Application.Run(new NoActivationResponse());
					break;
				default:
					// reset vital registry entries on login error
					SettingsManager.Settings.ResetToDefault();
					// Tell the operator to try other activation code
					Application.Run(new InvalidActivation());
					break;
			}
		}
		// exit with true only on successful login
		return valid;
	}

	/// <summary>
	/// Returns true when either value is missing, meaning activation is still required.
	/// </summary>
	private static bool CheckRegistryActivationCode()
	{
		return (string.IsNullOrEmpty(SettingsManager.Settings.GetString(ConfigProperties.ActivationKey)) ||
			string.IsNullOrEmpty(SettingsManager.Settings.GetString(ConfigProperties.XMLDownloadURI)));
	}

	private static BrowserState GetBrowserStatus()
	{
		BrowserState state = Program.BrowserState.NONE;
		// create debug info for reasons why the state did not match
		string debugInfo = " Unknown ";
		// Check for created thread (not null)
		if(browserThread != null)
		{
			try
			{
				ThreadState newState = browserThread.ThreadState;
				// Mask out unwanted background bit
				newState &= ~ThreadState.Background;
				debugInfo = " ";
				// Thread.ThreadState is a bit set, so an exact match to Running only happens once
				// the Background bit is masked off; any other combination is only described here
				// for the debug log.
				if(newState == ThreadState.Running)
				{
					debugInfo += "Running ";
				}
				else
				{
					if((newState & ThreadState.Unstarted) != 0)
					{
						debugInfo += "New ";
					}
					if((newState & ThreadState.Stopped) != 0)
					{
						debugInfo += "Stopped ";
					}
					if((newState & ThreadState.Aborted) != 0)
					{
						debugInfo += "Aborted ";
					}
					if((newState & ThreadState.AbortRequested) != 0)
					{
						debugInfo += "Aborting ";
					}
					if((newState & ThreadState.WaitSleepJoin) != 0)
					{
						debugInfo += "Blocked ";
					}
					if((newState & ThreadState.Suspended) != 0)
					{
						debugInfo += "Suspended ";
					}
					if((newState & ThreadState.SuspendRequested) != 0)
					{
						debugInfo += "Suspending ";
					}
					if((newState & ThreadState.Background) != 0)
					{
						debugInfo += "Background ";
					}
				}
				// Single-flag states map directly; combined flags fall to the default branch,
				// which picks the first match in the order Aborted, Stopped, WaitSleepJoin,
				// Suspended, SuspendRequested. Aborted plus Stopped therefore reads as ABORTED,
				// and AbortRequested combined with WaitSleepJoin reads as BLOCKED rather than
				// ABORTING.
				switch(newState)
				{
					case ThreadState.Running:
						state = Program.BrowserState.RUNNING;
						break;
					case ThreadState.Stopped:
						state = Program.BrowserState.STOPPED;
						break;
					case ThreadState.AbortRequested:
						state = Program.BrowserState.ABORTING;
						break;
					case ThreadState.Aborted:
						state = Program.BrowserState.ABORTED;
						break;
					case ThreadState.Unstarted:
						state = Program.BrowserState.NEW;
						break;
					case ThreadState.WaitSleepJoin:
						state = Program.BrowserState.BLOCKED;
						break;
					case ThreadState.Suspended:
						state = Program.BrowserState.SUSPENDED;
						break;
					case ThreadState.SuspendRequested:
						state = Program.BrowserState.SUSPENDING;
						break;
					// A combination matching none of the tested flags leaves the state as NONE,
					// the same value returned when no thread has been created.
					default:
						// Not necessarily mutually exclusive states - test for a state then return it
						if((newState & ThreadState.Aborted) != 0)
						{
							state = Program.BrowserState.ABORTED;
						}
						else if((newState & ThreadState.Stopped) != 0)
						{
							state = Program.BrowserState.STOPPED;
						}
						else if((newState & ThreadState.WaitSleepJoin) != 0)
						{
							state = Program.BrowserState.BLOCKED;
						}
						else if((newState & ThreadState.Suspended) != 0)
						{
							state = Program.BrowserState.SUSPENDED;
						}
						else if((newState & ThreadState.SuspendRequested) != 0)
						{
							state = Program.BrowserState.SUSPENDING;
						}
						break;
				}
			}
			catch(Exception ex)
			{
				// Avoid exception while checking thread state
				LogManager.Log(LoggingLevel.LOG_ERROR, "Exception getting browser thread state : " + ex.Message);
				// UNKNOWN is only returned when reading the thread state throws; callers treat it
				// as not RUNNING.
				state = BrowserState.UNKNOWN;
			}
		}
		// Ensure result is returned over debug output
		string result = "Unknown";
		switch (state)
		{
			case BrowserState.RUNNING:
				result = "Running";
				break;
			case BrowserState.ABORTED:
				result = "Aborted";
				break;
			case BrowserState.ABORTING:
				result = "Aborting";
				break;
			case BrowserState.SUSPENDED:
				result = "Suspended";
				break;
			case BrowserState.SUSPENDING:
				result = "Suspending";
				break;
			case BrowserState.NEW:
				result = "New";
				break;
			case BrowserState.STOPPED:
				result = "Stopped";
				break;
			case BrowserState.BLOCKED:
				result = "Blocked";
				break;
		}
		LogManager.Log(LoggingLevel.LOG_DEBUG, "Browser status = " + result + " (" + debugInfo + ")");
		return state;
	}

	private bool Browser404Visible()
	{
		bool nav404Visible = false;
		try
		{
			if(myBrowser != null)
			{
				nav404Visible = myBrowser.IsNavErrorVisible();
			}
		}
		catch(Exception ex)
		{
			LogManager.Log(LoggingLevel.LOG_ERROR, string.Format(LogMessages.Browser404PageException, ex.Message));
		}
		return nav404Visible;
	}

	#endregion
}
	
}
