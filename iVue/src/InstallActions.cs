/*
 * Carries out the client's machine-level install, uninstall and reset steps and its activation
 * exchanges with the CMS. DoInstall creates the media folder and runs the bundled codec installer.
 * On newer Windows it also opens up folder permissions, installs a compatibility database and can
 * register a filter DLL. DoUninstall undoes these steps unless the updater's named mutex already
 * exists. RegisterInstall fetches an XML reply and parses it through the shared ActionList.
 * RegisterUnInstall notifies the CMS, and its success decides whether settings are reset.
 */
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Priridex.Actions;
using Priridex.FileHandling;
using Priridex.Logging;
using Priridex.Properties;
using Priridex.Settings;
using Priridex.SystemServices;
using System.Diagnostics;
using System.IO;
using System;

namespace Priridex
{
  public class InstallActions
  {
    /// <summary>
    /// Returns false only when creating the folder throws; a folder that already exists counts as
    /// success.
    /// </summary>
    public bool CreateMediaDirectory()
    {
      try
      {
        DirectoryInfo mediaDirectory = new DirectoryInfo(Path.Combine(AppController.ApplicationFolder, SettingsManager.Settings.GetString(ConfigProperties.MediaLocation)));
        if (mediaDirectory.Exists == false)
        {
          mediaDirectory.Create();
        }
      }
      catch (Exception createException)
      {
        LogManager.Log(LoggingLevel.LOG_ERROR, "Exception creating media directory : " + createException.Message);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Deletes the media folder and everything in it; a failure is logged, but true is still
    /// returned.
    /// </summary>
    public bool DeleteStoredMedia()
    {
      LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Deleting all media files");
      try
      {
        DirectoryInfo mediaDirectory = new DirectoryInfo(Path.Combine(AppController.ApplicationFolder, SettingsManager.Settings.GetString(ConfigProperties.MediaLocation)));
        if (mediaDirectory.Exists)
        {
          mediaDirectory.Delete(true);
        }
      }
      catch (Exception deleteException)
      {
        LogManager.Log(LoggingLevel.LOG_ERROR, "Exception deleting media directory : " + deleteException.Message);
      }
      return true;
    }

    /// <summary>
    /// Unlike DoUninstall, this resets settings even when the CMS could not be informed of the
    /// uninstall.
    /// </summary>
    public bool DoReset(Comm comms)
    {
      RegisterUnInstall( comms);
      SettingsManager.Settings.ResetToDefault();
      return true;
    }

    /// <summary>
    /// Returns true whatever the individual steps did. The codec step blocks until its installer
    /// process exits, and useVsFilter alone decides whether the filter DLL is registered.
    /// </summary>
    public bool DoInstall(bool useVsFilter )
    {
      LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Configuring installation for " + OS.HostOSName);

      // make sure media directory exists
      CreateMediaDirectory();

      // run the codec installation package
      InstallCodec();

      
      if ( OS.VistaOrNewer )
      {
        // cacls edits the ACLs (/e) of the application and startup folders recursively (/t),
        // continues past errors (/c) and grants Everyone full control.
        string cacls = "cacls.exe";
        string[] cacls_args = {  AppController.ApplicationFolder , System.Windows.Forms.Application.StartupPath};
        for (int i = 0; i < cacls_args.Length; i++)
        {
          FileHelperMethods.ExecuteCommand(cacls, "\"" + cacls_args[i] + "\" /e /t /c /p everyone:F", LoggingLevel.LOG_IMPORTANT);
        }
      }

      // register the compatibility database
      RegisterSDBFile(true);

      // change the registry entry for .opt so that it uses wmplayer rather than quicktime when invoked
      if ( OS.Is64Bit )
      {
        // On 64-bit hosts, the default command of the play and open verbs for opt_auto_file is
        // pointed at the 32-bit media player under Program Files (x86); a key that is missing is
        // skipped without logging.
        RegistryKey key = null;
        string value;

        try
        {
          key = Registry.ClassesRoot.OpenSubKey(@"opt_auto_file\shell\play\command", true);

          if (key != null)
          {
            value = (string)key.GetValue(null);
            value = "C:\\Program Files (x86)\\Windows Media Player\\wmplayer.exe /Play \"%L\"";
            key.SetValue(null, value);
            key.Close();
          }
        }
        catch (Exception Ex)
        {
          LogManager.Log(LoggingLevel.LOG_ERROR, "Exception changing OPT play registry entry : " + Ex.Message);
          if (key != null)
          { 
            key.Close(); 
            key = null; 
          }
        }

        try
        {
          key = Registry.ClassesRoot.OpenSubKey(@"opt_auto_file\shell\open\command", true);

          if (key != null)
          {
            value = (string)key.GetValue(null);
            value = "C:\\Program Files (x86)\\Windows Media Player\\wmplayer.exe /Open \"%L\"";
            key.SetValue(null, value);
          }

        }
        catch (Exception Ex)
        {
          LogManager.Log(LoggingLevel.LOG_ERROR, "Exception changing OPT open registry entry : " + Ex.Message);
        }
        finally
        {
          if (key != null) 
          {
            key.Close(); 
          }
        }
      }

      if ( useVsFilter )
      {
        RegisterVsFilter( true );
      }
 
      return true;
    }

    public bool DoUninstall(Comm comms)
    {
      // Probes for the updater's mutex: a successful open or an access-denied error both mean it
      // exists, and then no cleaning is done. Not-found or any other exception leads to cleaning.
      bool isAlreadyRunning = false;
      Mutex existingMutex = null;
      try 
      {
        existingMutex = Mutex.OpenExisting( Properties.Settings.Default.UpdaterAppMutexName );
        isAlreadyRunning = true;
      }
      catch ( WaitHandleCannotBeOpenedException ) {}
      catch (UnauthorizedAccessException) { isAlreadyRunning = true; }
      catch (Exception mutEx)
      {
        LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Mutex exception : " + mutEx.Message);
      }

      if (existingMutex != null)
      {      
        // The handle is only used for the probe, so it is closed at once.
        existingMutex.Close();
      }

      if (isAlreadyRunning)
      {
        LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Cleaning not required");
      }
      else
      {
        LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Cleaning installation for " + OS.HostOSName);

        RegisterVsFilter(false);
        RegisterSDBFile(false);
        DeleteStoredMedia();

        // Settings are reset only if the CMS acknowledged the uninstall, or if no uninstall URI is
        // configured.
        if (RegisterUnInstall(comms))
        {
          SettingsManager.Settings.ResetToDefault();
        }
      }

      return true;
    }

    public Program.LoginSetting RegisterInstall( Comm comms )
    {
      // Makes at most three requests with a one-minute timeout each. Success, a bad request or a
      // host-service failure ends the loop at once; any other result waits two seconds if tries
      // remain. For example, three failures of another kind give three requests and two waits.
      int attempts = 3;
      Program.LoginSetting retVal = Program.LoginSetting.LOGIN_UNKNOWN;

      string uri = SettingsManager.Settings.GetString(ConfigProperties.iVueContentDomain);
      // The URI is built by plain concatenation, so the domain setting must supply any separator
      // the install path needs.
      uri += SettingsManager.Settings.GetString(ConfigProperties.InstallURI);

      string xml = System.String.Empty;
      Comm.CommResult result;
      do
      {
        xml = System.String.Empty;
        result = comms.GetXmlDoc(uri, TimeSpan.FromMinutes(1.0), ref xml);
        switch (result)
        {
          case Comm.CommResult.SUCCESS:
          case Comm.CommResult.FAILED_BAD_REQUEST:
          case Comm.CommResult.FAILED_HOST_SERVICE:
            {
              attempts = 0;
              break;
            }
          default:
            {
              attempts--;
              if (attempts > 0)
              {
                Thread.Sleep(TimeSpan.FromSeconds(2.0));
              }
              break;
            }
        }
      }
      while (attempts > 0);

      // This message stays in place when no successful reply arrives, and retVal then remains
      // LOGIN_UNKNOWN.
      string diagnostic = "CMS did not reply to activation code validation request";
      if (result == Comm.CommResult.SUCCESS)
      {
        // The shared list is cleared before and after parsing, so whatever the parser queues there
        // is not left behind for a later Run.
        ActionList.myList.Clear();
        if (XMLReaderManager.Instance.ReadActionList(xml, ref retVal) == false)
        {
          diagnostic = "Invalid CMS response to activation code validation request";
        }
        else
        {
          switch (retVal)
          {
            case Program.LoginSetting.LOGIN_INVALID:
              {
                diagnostic = "New activation code is invalid";
                break;
              }
            case Program.LoginSetting.LOGIN_EXPIRED:
              {
                diagnostic = "New activation code has expired";
                break;
              }
            // Any result other than invalid or expired, including unknown, is treated as valid.
            default:
              {
                retVal = Program.LoginSetting.LOGIN_VALID;
                diagnostic = "New activation code is valid";
                break;
              }
          }
        }
        ActionList.myList.Clear();
      }

      if ((String.IsNullOrEmpty(diagnostic) == false))
      {
        LogManager.Log(LoggingLevel.LOG_IMPORTANT, diagnostic);
      }

      return retVal;
    }

    private bool RegisterUnInstall(Comm comms)
    {
      bool success = true;
      // With no uninstall URI configured, nothing is sent and true is returned.
      string uri = SettingsManager.Settings.GetString(ConfigProperties.UnInstallURI);
      if ((String.IsNullOrEmpty(uri) == false))
      {
        LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Informing CMS of uninstall");

        // Inform the CMS that the client is uninstalling
        uri = SettingsManager.Settings.GetString(ConfigProperties.iVueContentDomain) + uri;

        // Makes at most five sends. attempts is decremented before each send, so a failure waits
        // six seconds only if tries remain; five failures give five sends and four waits.
        int attempts = 5;
        Comm.CommResult result;
        do
        {
          attempts--;
          result = Comm.SendEmptyMessage(uri, 0);
          switch (result)
          {
            case Comm.CommResult.SUCCESS:
              {
                attempts = 0;
                break;
              }
            default:
              {
                if (attempts > 0)
                {
                  Thread.Sleep(TimeSpan.FromSeconds(6.0));
                }
                break;
              }
          }
        }
        while (attempts > 0);

        // Only the last send's result decides success.
        success = (result == Comm.CommResult.SUCCESS);
      }
      return success;
    }

    public bool RegisterVsFilter( bool install )
    {
      if ( OS.VistaOrNewer )
      {
        int attempts = 1;
        TimeSpan delay = TimeSpan.FromSeconds(1.0);
        // The path starts with a space so it can follow the switches, and 64-bit hosts use
        // SysWoW64. For example, an uninstall on 64-bit yields "/s /u" followed by the SysWoW64
        // path.
        string regSvrCommand = " C:\\Windows\\System32\\VSFilter.dll";
        if ( OS.Is64Bit )
        {
          regSvrCommand = " C:\\Windows\\SysWoW64\\VSFilter.dll";
        }
        // there is a bug with regsvr32 under vista whereby a return code of 0 is return whereas we are expecting -1, retry multiple times to get round this
        if ( install ==true )
        {
          attempts = 4;
        }
        else
        {
          regSvrCommand = " /u" + regSvrCommand;
        }
        regSvrCommand = "/s" + regSvrCommand;
        // Each regsvr32 run is followed by a one-second sleep: four runs for install, one for
        // uninstall.
        for (int i = 0; i < attempts; ++i)
        {
          FileHelperMethods.ExecuteCommand("regsvr32", regSvrCommand, LoggingLevel.LOG_IMPORTANT);
          Thread.Sleep(delay);
        }
      }
      return true;
    }

    private bool RegisterSDBFile( bool isInstall)
    {
      if (OS.VistaOrNewer)
      {
        // sdbinst runs quietly (-q), with -u added for uninstall. The database file in the
        // application folder carries a 32 or 64 suffix matching the host's bitness.
        string commandTxt = "-q";
        if (!isInstall)
        {
          commandTxt = "-q -u";
        }
        string commandFile = "iVueUAC";
        if (OS.Is64Bit)
        {
          commandFile += "64";
        }
        else
        {
          commandFile += "32";
        }
        FileHelperMethods.ExecuteCommand("sdbinst", commandTxt + " \"" + Path.Combine(AppController.ApplicationFolder, commandFile + ".sdb") + "\"", LoggingLevel.LOG_IMPORTANT);
      }
      return true;
    }

    private void InstallCodec()
    {
      // Runs the bundled installer unattended with its extra decode options turned off, then waits
      // for it to exit. A failure to start or wait is only logged, so installation carries on.
      string commandFile = Path.Combine(AppController.ApplicationFolder, "Codec\\Xvid.exe");

      LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Installing XVid Codec : " + commandFile + 
        " --mode unattended --unattendedmodeui minimal --decode_divx false --decode_3ivx false --decode_other false");

      ProcessStartInfo xVidStartInfo = new ProcessStartInfo
      {
        FileName = commandFile,
        Arguments = "--mode unattended --unattendedmodeui minimal --decode_divx false --decode_3ivx false --decode_other false",
        UseShellExecute = true,
        WorkingDirectory = Path.GetDirectoryName(commandFile),
        WindowStyle = ProcessWindowStyle.Normal
      };

      try
      {
        Process xVidProcess = Process.Start(xVidStartInfo);
        xVidProcess.WaitForExit();
        xVidProcess.Close();
      }
      catch (Exception Ex)
      {
        LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Codec installation exception : " + Ex.Message );
      }

    }

  }
}
