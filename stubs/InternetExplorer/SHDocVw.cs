// Stand-in for Internet Explorer's SHDocVw interop (a host program, not rebuilt): only the types and
// members the BHO calls, and a small in-memory browser that a host drives.
using System;
using System.Runtime.InteropServices;

namespace SHDocVw
{
    public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object pDisp, ref object URL);
    public delegate void DWebBrowserEvents2_OnQuitEventHandler();

    [Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E")]
    public interface IWebBrowser2
    {
        object Document { get; }
        string LocationURL { get; }
    }

    public interface WebBrowser : IWebBrowser2
    {
        event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
        event DWebBrowserEvents2_OnQuitEventHandler OnQuit;
    }

    public class Browser : WebBrowser
    {
        public object Document { get; private set; }
        public string LocationURL { get; private set; }
        public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
        public event DWebBrowserEvents2_OnQuitEventHandler OnQuit;

        /// <summary>
        /// Raises DocumentComplete at once; Internet Explorer raises it only after the page loads.
        /// </summary>
        public void Navigate(string url, object document)
        {
            Document = document;
            LocationURL = url;
            object URL = url;
            if (DocumentComplete != null)
                DocumentComplete(this, ref URL);
        }

        public void Quit()
        {
            if (OnQuit != null)
                OnQuit();
        }
    }
}
