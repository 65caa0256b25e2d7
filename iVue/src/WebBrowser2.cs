/*
 * Extends the WinForms browser with a NavigateError event. When the control creates its event
 * sink, a private helper that implements DWebBrowserEvents2 is connected to the ActiveX instance's
 * connection point. The helper's NavigateError callback converts the COM arguments and raises the
 * event through OnNavigateError. DetachSink disconnects that connection before the base sink is
 * detached, and clearing the cookie keeps a second detach from disconnecting twice.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;

namespace Priridex
{
    /// <summary>
    /// A WebBrowser that also raises NavigateError, taken from the browser's DWebBrowserEvents2
    /// events through a sink connected in CreateSink and released in DetachSink.
    /// </summary>
    public class WebBrowser2 : WebBrowser
    {
        private AxHost.ConnectionPointCookie cookie;
        private WebBrowser2EventHelper helper;

        public event WebBrowserNavigateErrorEventHandler NavigateError;

        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void CreateSink()
        {
            base.CreateSink();
            helper = new WebBrowser2EventHelper(this);
            cookie = new AxHost.ConnectionPointCookie(this.ActiveXInstance, helper, typeof(DWebBrowserEvents2));
        }

        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void DetachSink()
        {
            if (cookie != null)
            {
                cookie.Disconnect();
                cookie = null;
            }
            base.DetachSink();
        }

        protected virtual void OnNavigateError(WebBrowserNavigateErrorEventArgs e)
        {
            if (NavigateError != null)
            {
                NavigateError(this, e);
            }
        }

        private class WebBrowser2EventHelper : StandardOleMarshalObject, DWebBrowserEvents2
        {
            private WebBrowser2 parent;

            public WebBrowser2EventHelper(WebBrowser2 parent)
            {
                this.parent = parent;
            }

            public void NavigateError(object pDisp, ref object url, ref object frame, ref object statusCode, ref bool cancel)
            {
                // The casts expect url and frame to arrive as strings and statusCode as an int.
                // cancel is copied into the event args and is not read back after the handlers
                // run.
                parent.OnNavigateError(new WebBrowserNavigateErrorEventArgs((string)url, (string)frame, (int)statusCode, cancel));
            }
        }
    }
}
