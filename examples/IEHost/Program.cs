// Does Internet Explorer's part for the BHO (and the installer's and regasm's), and no more:
// IEHost <url> [document.cookie] < messages, one JSON message of the page a line.
using System;
using System.Threading;
using Microsoft.Win32;
using mshtml;
using RENRILIO.Webtop;
using SHDocVw;

class Program
{
    static void Main(string[] args)
    {
        // the installer's part, then regasm's
        string clsid = typeof(ContentTransferBHO).GUID.ToString();
        // The trailing slash is trimmed and then added back, so the stored path always ends in
        // exactly one '/'. Without this value the BHO starts no daemon.
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\AlraVia\Webtop\NativeSetup").SetValue("path", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/");
        ContentTransferBHO.RegisterBHO(typeof(ContentTransferBHO));
        // The BHO copies this value onto the element it inserts into the page.
        Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\{" + clsid + "}")
            .SetValue("WebtopBHOVersion", typeof(ContentTransferBHO).Assembly.GetName().Version.ToString());

        // a Webtop page
        Document page = new Document();
        page.cookie = args.Length > 1 ? args[1] : "";
        IHTMLElement applet = page.createElement("div");
        // The BHO acts only on pages that have an element with this id.
        applet.id = "applet_present";
        page.appendChild((IHTMLDOMNode)applet);
        DateTime last = DateTime.Now;
        // Every script the page receives resets the quiet-time clock that the wait below measures.
        page.Window.ScriptExecuted += code => { last = DateTime.Now; Console.WriteLine("execScript:\n" + code); };

        Browser browser = new Browser();
        ContentTransferBHO bho = new ContentTransferBHO();
        ((IObjectWithSite)bho).SetSite(browser);
        // Navigate raises DocumentComplete at once. The BHO then inserts its element with the
        // CLSID as id. args[0] is required.
        browser.Navigate(args[0], page);
        IHTMLElement element = page.getElementById(clsid);
        Console.WriteLine("inserted: <ContentXferBHO id=\"" + element.id + "\" WebtopBHOVersion=\"" + element.getAttribute("WebtopBHOVersion", 0) + "\">");

        // what the injected informBHO does with each message of the page
        string message;
        // Each line of standard input is one message, read until input ends.
        while ((message = Console.ReadLine()) != null)
        {
            element.setAttribute("transfer_message", message, 1);
            ((Element)element).click();
        }

        // the daemon's answers: until 3 s pass without a script, 15 s at most
        for (int i = 0; i < 150 && DateTime.Now - last < TimeSpan.FromSeconds(3); i++)
            Thread.Sleep(100);
        // Quitting clears the page and ends the daemon.
        browser.Quit();
        ((IObjectWithSite)bho).SetSite(null);
    }
}
