/*
 * Declares a COM event sink with one NavigateError member, plus event arguments and a delegate
 * that carry its values as .NET types: a string URL and frame, an int status code and a bool
 * cancel flag.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;


namespace Priridex
{
    /// <summary>
    /// COM calls reach this interface through IDispatch, matched on the GUID and DispId, so both
    /// must equal the source's values exactly.
    /// </summary>
    [GuidAttribute("34A715A0-6587-11D0-924A-0020AFC7AC4D"), InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIDispatch), TypeLibTypeAttribute(TypeLibTypeFlags.FHidden)]
    [ComImport]
    public interface DWebBrowserEvents2
    {
        [DispId(271)]
        void NavigateError([In, MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In] ref object URL, [In] ref object frame, [In] ref object statusCode, [In, Out] ref bool cancel);
    }

    /// <summary>
    /// Class containing information about a Shell.Explorer.OnNavigateError event.
    /// </summary>
    public class WebBrowserNavigateErrorEventArgs : System.EventArgs
    {

        /// <summary>
        /// All four values are fixed by the constructor; the properties have no setters.
        /// </summary>
        private string _URL;
        private string _frame;
        private int _statusCode;
        private bool _cancel;

        public string URL { get { return _URL; } }
        public string Frame { get { return _frame; } }
        public int StatusCode { get { return _statusCode; } }
        public bool Cancel { get { return _cancel; } }

        //
        // Summary:
        //     Create the EventArgs for NavigateErrorEventHandler.
        public WebBrowserNavigateErrorEventArgs(string URL, string frame, int statusCode, bool cancel)
        {
            _URL = URL;
            _frame = frame;
            _statusCode = statusCode;
            _cancel = cancel;
        }
    }

    /// <summary>
    /// Represents the method that will handle the NavigateError event of a System.Windows.Forms.WebBrowser.
    /// </summary>
    public delegate void WebBrowserNavigateErrorEventHandler(object sender, WebBrowserNavigateErrorEventArgs e);
}
