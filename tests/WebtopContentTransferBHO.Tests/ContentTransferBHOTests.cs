using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using mshtml;
using RENRILIO.Webtop;
using SHDocVw;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test gets a fresh BHO sited on a fresh browser. The tests share registry keys, so parallel
/// runs are turned off.
/// </summary>
public class ContentTransferBHOTests : IDisposable
{
    /// <summary>
    /// Must equal ContentTransferBHO's GUID. The BHO registers under it and uses it as its
    /// element's id.
    /// </summary>
    const string CLSID = "67ffc103-051e-48ed-8f5a-76c9c82a36f2";
    const string BhoKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\{" + CLSID + "}";
    const string SetupKey = @"SOFTWARE\AlraVia\Webtop\NativeSetup";
    const string Url = "http://webtop.test/webtop/component/main";
    static readonly string Output = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";

    readonly ContentTransferBHO bho = new ContentTransferBHO();
    readonly Browser browser = new Browser();

    public ContentTransferBHOTests()
    {
        Registry.LocalMachine.CreateSubKey(SetupKey).SetValue("path", Output);
        // AssertRequest expects JSESSIONID from this variable and dmconfig from the page's
        // document.cookie, so every request must merge both.
        Environment.SetEnvironmentVariable("WININET_HTTPONLY_COOKIES", "JSESSIONID=s3ss10n; other=1");
        bho.SetSite(browser);
    }

    public void Dispose()
    {
        // Quit also ends any daemon started by the test.
        browser.Quit();
        Registry.LocalMachine.DeleteSubKeyTree(SetupKey, false);
        Registry.LocalMachine.DeleteSubKeyTree(BhoKey, false);
    }

    /// <summary>
    /// Without the applet_present element the BHO leaves the page untouched.
    /// </summary>
    Document Load(bool applet)
    {
        Document page = new Document();
        page.cookie = "dmconfig=webtop; locale=en";
        if (applet)
        {
            IHTMLElement a = page.createElement("div");
            a.id = "applet_present";
            page.appendChild((IHTMLDOMNode)a);
        }
        browser.Navigate(Url, page);
        return page;
    }

    /// <summary>
    /// Mirrors the page's informBHO: store the message on the BHO element, then click it.
    /// </summary>
    static void Click(Document page, string message)
    {
        Element element = (Element)page.getElementById(CLSID);
        element.setAttribute("transfer_message", message, 1);
        element.click();
    }

    /// <summary>
    /// Only daemon answers begin with this prefix. The lock is needed because the receiver thread
    /// adds scripts while the test reads them.
    /// </summary>
    static List<string> Answers(Document page)
    {
        lock (page.Window.Scripts)
            return page.Window.Scripts.FindAll(s => s.StartsWith("if(window.publishEvent){"));
    }

    /// <summary>
    /// Waits at most 200 × 50 ms = 10 s, and fails on more than one answer. The JSON lies between
    /// "publishEvent(" (13 characters) and ");\n".
    /// </summary>
    static Dictionary<string, object> WaitForAnswer(Document page)
    {
        for (int i = 0; i < 200 && Answers(page).Count == 0; i++)
            Thread.Sleep(50);
        string script = Assert.Single(Answers(page));
        string answer = script.Substring(script.IndexOf("publishEvent(") + 13);
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer.Substring(0, answer.IndexOf(");\n")));
    }

    /// <summary>
    /// Reads the private field by name, so renaming it breaks these tests. It stays null until a
    /// request starts a daemon.
    /// </summary>
    Process Daemon()
    {
        return (Process)typeof(ContentTransferBHO).GetField("contentTransferDeamon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bho);
    }

    static void AssertRequest(Dictionary<string, object> answer)
    {
        Assert.Equal("renrilio.ctf.isdownloaded", answer["eventID"]);
        Dictionary<string, object> data = (Dictionary<string, object>)answer["data"];
        Assert.Equal("renrilio.ctf.isdownloaded", data["event_name"]);
        Assert.Equal("0900a1", data["objectid"]);
        Dictionary<string, string> cookies = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>((string)data["cookies"]);
        Assert.Equal("webtop", cookies["dmconfig"]);
        Assert.Equal("s3ss10n", cookies["JSESSIONID"]);
    }

    const string Request = "{\"event_name\":\"renrilio.ctf.isdownloaded\",\"objectid\":\"0900a1\"}";

    [Fact]
    public void RegisterThenUnregister()
    {
        ContentTransferBHO.RegisterBHO(typeof(ContentTransferBHO));
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BhoKey))
            Assert.Equal(1, key.GetValue("NoExplorer"));

        ContentTransferBHO.UnregisterBHO(typeof(ContentTransferBHO));
        Assert.Null(Registry.LocalMachine.OpenSubKey(BhoKey));
    }

    [Fact]
    public void GetSiteAnswersForTheBrowser()
    {
        Guid iid = typeof(IWebBrowser2).GUID;
        IntPtr site;
        Assert.Equal(0, bho.GetSite(ref iid, out site));
        Assert.Same(browser, Marshal.GetObjectForIUnknown(site));
        Marshal.Release(site);
    }

    [Fact]
    public void WebtopPageGetsTheElementOnceAndTheBridgeScript()
    {
        Registry.LocalMachine.CreateSubKey(BhoKey).SetValue("WebtopBHOVersion", "16.4.0.2");
        Document page = Load(true);
        // A second navigation of the same page must not add a second element.
        browser.Navigate(Url, page);

        Element element = Assert.Single(page.Elements.FindAll(e => e.id == CLSID));
        Assert.Equal("ContentXferBHO", element.TagName);
        Assert.Equal("16.4.0.2", element.getAttribute("WebtopBHOVersion", 0));
        Assert.Equal(2, page.Window.Scripts.Count);
        Assert.Contains("function informBHO(event){", page.Window.Scripts[0]);
        Assert.Contains("onload URL is \" + \"" + Url + "\"", page.Window.Scripts[0]);
    }

    [Fact]
    public void PageWithoutAppletIsLeftAlone()
    {
        Document page = Load(false);
        Assert.Empty(page.Elements);
        Assert.Empty(page.Window.Scripts);
    }

    [Fact]
    public void UnsitedBhoLeavesPagesAlone()
    {
        bho.SetSite(null);
        Document page = Load(true);
        Assert.Single(page.Elements);
        Assert.Empty(page.Window.Scripts);
    }

    [Fact]
    public void ClickedMessageGoesToTheDaemonAndItsAnswerIsPublished()
    {
        Document page = Load(true);
        Click(page, Request);
        AssertRequest(WaitForAnswer(page));
    }

    [Fact]
    public void HandleContentXferGoesToTheDaemonAndItsAnswerIsPublished()
    {
        Document page = Load(true);
        Assert.Equal(0, ((IContentTransferBHO)bho).HandleContentXfer(Request));
        AssertRequest(WaitForAnswer(page));
    }

    [Fact]
    public void QuitClearsThePageAndEndsTheDaemon()
    {
        Document page = Load(true);
        Click(page, Request);
        WaitForAnswer(page);

        browser.Quit();
        Assert.True(Daemon().WaitForExit(5000));
        Assert.Empty(page.Elements);
        // Gives the receiver thread time to add anything late. Only the bridge script and the one
        // answer may remain.
        Thread.Sleep(300);
        Assert.Equal(2, page.Window.Scripts.Count);
    }

    [Fact]
    public void MessageWithoutEventNameSendsNothing()
    {
        Document page = Load(true);
        Click(page, "{\"objectid\":\"0900a1\"}");
        // A null daemon shows that no request was sent.
        Assert.Null(Daemon());
    }

    [Fact]
    public void NoDaemonPathStartsNothing()
    {
        Registry.LocalMachine.CreateSubKey(SetupKey).DeleteValue("path");
        Document page = Load(true);
        Click(page, Request);
        Assert.Null(Daemon());
    }

    [Fact]
    public void RunBatWithMissingJavaStillStartsTheDaemonWithItsArguments()
    {
        string folder = Path.Combine(Path.GetTempPath(), "NativeSetup-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(folder);
        // The java path in this Run.bat does not exist. The daemon must still start, answer, and
        // keep -Xmx64M among its arguments.
        File.WriteAllText(folder + "Run.bat", "@echo off\r\n\"/no/such/jre/bin/java\" -Xmx64M -jar \"" + Output + "wdkextnnative.jar\"\r\n");
        Registry.LocalMachine.CreateSubKey(SetupKey).SetValue("path", folder);

        Document page = Load(true);
        Click(page, Request);
        AssertRequest(WaitForAnswer(page));
        Assert.Contains("-Xmx64M", Daemon().StartInfo.Arguments);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void LogIsWrittenInTheTempFolderWithoutTheCookies()
    {
        string log = Path.GetTempPath() + @"\Webtop_BHO.log";
        // Reading starts from the earlier end of the log, so only this test's lines are checked.
        long start = File.Exists(log) ? new FileInfo(log).Length : 0;
        Document page = Load(true);
        Click(page, Request);
        WaitForAnswer(page);
        // ReadWrite sharing is needed because the logger may still hold the file open.
        using (FileStream file = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            file.Seek(start, SeekOrigin.Begin);
            string written = new StreamReader(file).ReadToEnd();
            Assert.Contains("applet present: " + Url, written);
            // only the stand-in daemon's answer, which echoes the request, may carry them
            foreach (string line in written.Split('\n'))
                Assert.True(!line.Contains("s3ss10n") || line.Contains(" response: "), line);
        }
    }

    [Fact]
    public void RecieverReadsALengthThatComesInPieces()
    {
        List<string> answers = new List<string>();
        Reciever reciever = new Reciever();
        reciever.eventHandlerMainThread += (sender, e) => answers.Add(((Reciever.ResponseFromDaemon)e).ResponseData);
        // The length 5 arrives as 05 00, then after 0.5 s as 00 00 followed by "hello".
        // Little-endian order gives exactly one "hello".
        ProcessStartInfo info = new ProcessStartInfo("sh", "-c \"printf '\\005\\000'; sleep 0.5; printf '\\000\\000hello'\"");
        info.RedirectStandardOutput = true;
        info.UseShellExecute = false;
        reciever.deamon = Process.Start(info);
        reciever.Start();
        Assert.True(reciever.deamon.WaitForExit(5000));
        // Lets the receiver thread raise the event after the process has ended.
        Thread.Sleep(300);
        Assert.Equal(new[] { "hello" }, answers);
    }
}
