/*
 * Shows a borderless, maximised form hosting a browser control that starts on a local splash page.
 * The form tracks whether a fallback error page is showing. ShowMedia navigates to a given address
 * and clears that flag; the control's NavigateError event loads a local error page and sets it;
 * IsNavErrorVisible reports it. Every Navigated event after the first re-maximises the window.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Priridex.Settings;
using Priridex.Logging;

namespace Priridex
{
  [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
  public class Browser : System.Windows.Forms.Form
  {
    private bool firstTime = true;
    private System.ComponentModel.IContainer components = null;
    private WebBrowser2 webBrowser;
    protected bool navErrorIsVisible = false;

    public Browser()
    {
      InitializeComponent();

      // The splash and error pages are both resolved against the application folder; Path.Combine
      // returns the setting unchanged if it is already an absolute path.
      Uri initialUri = new Uri(Path.Combine(AppController.ApplicationFolder, SettingsManager.Settings.GetString(ConfigProperties.iVueSplashURI)));

      webBrowser.Url = initialUri;
      this.Text = "Priridex i-Vue Client";

      FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
      WindowState = System.Windows.Forms.FormWindowState.Maximized;

      navErrorIsVisible = false;
    }

    public bool IsNavErrorVisible()
    {
      return navErrorIsVisible;
    }

    public void ShowMedia(string cmsUri)
    {
      navErrorIsVisible = false;
      webBrowser.Navigate(cmsUri);
    }

    /// <summary>
    /// Event handler for the Navigated event of the webBrowser control.
    /// Maximizes the form on every navigation after the first one.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void WebBrowserNavigated(object sender, System.Windows.Forms.WebBrowserNavigatedEventArgs e)
    {
      if (firstTime)//only once the first time the Form is shown!
      {
        firstTime = false;
      }
      else
      {
        WindowState = System.Windows.Forms.FormWindowState.Maximized;
      }
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Browser));
      this.webBrowser = new Priridex.WebBrowser2();
      this.SuspendLayout();
      // 
      // webBrowser
      // 
      this.webBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
      this.webBrowser.Location = new System.Drawing.Point(0, 0);
      this.webBrowser.MinimumSize = new System.Drawing.Size(460, 255);
      this.webBrowser.Name = "webBrowser";
      this.webBrowser.ScrollBarsEnabled = false;
      this.webBrowser.Size = new System.Drawing.Size(460, 255);
      this.webBrowser.TabIndex = 0;
      this.webBrowser.NavigateError += new WebBrowserNavigateErrorEventHandler(wb_NavigateError);      
      this.webBrowser.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.WebBrowserNavigated);
      // 
      // Browser
      // 
      this.ClientSize = new System.Drawing.Size(460, 255);
      this.Controls.Add(this.webBrowser);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Name = "Browser";
      this.ShowIcon = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "Browser";
      this.ResumeLayout(false);

    }
    private void wb_NavigateError(object sender, WebBrowserNavigateErrorEventArgs e)
    {
      string strUri = SettingsManager.Settings.GetString(ConfigProperties.iVueNoWebCommsURI);
      Uri navErrorUri = new Uri(Path.Combine(AppController.ApplicationFolder, strUri));
      LogManager.Log(LoggingLevel.LOG_INFO, "Loading NavError URI " + navErrorUri.AbsoluteUri);
      try
      {
        // The error page is loaded by setting Url rather than by calling Navigate; a failure here
        // is only logged.
        webBrowser.Url = navErrorUri;
      }
      catch( System.Exception urlException)
      {
        LogManager.Log(LoggingLevel.LOG_ERROR, "Cannot load NavError URI " + navErrorUri.AbsoluteUri + " : " + urlException.Message);
      }
      // The flag is set even when loading the error page failed, so IsNavErrorVisible reports true
      // until the next ShowMedia.
      navErrorIsVisible = true;
    }
  }
}
