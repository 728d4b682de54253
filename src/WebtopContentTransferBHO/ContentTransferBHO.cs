using System;
using System.Runtime.InteropServices;
using System.EnterpriseServices;
using SHDocVw;
using mshtml;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using NLog;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Web;
using System.Text;

namespace RENRILIO.Webtop
{
    [ComImport, Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IObjectWithSite
    {
        [PreserveSig]
        int SetSite([MarshalAs(UnmanagedType.IUnknown)]object site);

        [PreserveSig]
        int GetSite(ref Guid guid, out IntPtr ppvSite);
    }
    [ComImport, Guid("4C1D2E51-018B-4A7C-8A07-618452573E42"),
    InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IContentTransferBHO
    {
        [DispId(1)]
        int HandleContentXfer(string s);
    }

    [ComVisible(true)]
    [ProgId("ContentXferBHO")]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("67ffc103-051e-48ed-8f5a-76c9c82a36f2")]
    [ComDefaultInterface(typeof(IContentTransferBHO))]
    public partial class ContentTransferBHO : ServicedComponent, IObjectWithSite, IContentTransferBHO
    {
        //Consts for RegEditing
        private const string BHORegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects";
        private const string DAEMON_PATH_KEY = "DaemonPath";

        private SHDocVw.WebBrowser webBrowser;
        private HTMLDocument document;
        private HTMLDocument localDocument;
        private string url;
        private string ELEMENT_NAME = "ContentXferBHO";
        private string ELEMENT_ID = "67ffc103-051e-48ed-8f5a-76c9c82a36f2";
        private int INTERNET_COOKIE_HTTPONLY = 0x00002000;
        private String cookieName = "JSESSIONID";
        private string JreRegKey = @"SOFTWARE\JavaSoft\Java Runtime Environment\";
        private string JdkRegKey = @"SOFTWARE\JavaSoft\Java Development Kit\";
        private string OracleJdkRegKey = @"SOFTWARE\JavaSoft\JDK\";

        private bool loadingDeamonPathFailed;

        private string deamonPath;

        private string bhoVersion;

        private float jreVersion;

        private float jdkVersion;

        private string jrePath;

        private string jdkPath;

        [ComRegisterFunction]
        public static void RegisterBHO(Type t)
        {
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(BHORegistryKey, true);

            if (registryKey == null)
                registryKey = Registry.LocalMachine.CreateSubKey(BHORegistryKey);

            string guid = t.GUID.ToString("B");
            RegistryKey ourKey = registryKey.OpenSubKey(guid,true);


            // if we could not open the key then create one
            if (ourKey == null)
            {
                ourKey = registryKey.CreateSubKey(guid);

                // Set the value of the key, to hide
                // our BHO from other Internet Explorer windows

                string name = "NoExplorer";
                Object value = 1;

                ourKey.SetValue(name, value);

                // Close the registry key
                registryKey.Close();
                ourKey.Close();
            }
        }

        [ComUnregisterFunction]
        public static void UnregisterBHO(Type t)
        {
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(BHORegistryKey, true);
            if (registryKey != null)
            {
                registryKey.DeleteSubKey(t.GUID.ToString("B"), false);
                registryKey.Close();
            }
        }

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetGetCookieEx(
            string pchURL,
            string pchCookieName,
            StringBuilder pchCookieData,
            ref uint pcchCookieData,
            int dwFlags,
            IntPtr lpReserved);

        public int SetSite(object site)
        {
            if (site != null)
            {
                webBrowser = (SHDocVw.WebBrowser)site;
                webBrowser.DocumentComplete += new DWebBrowserEvents2_DocumentCompleteEventHandler(this.onLoad);
                webBrowser.OnQuit += new DWebBrowserEvents2_OnQuitEventHandler(this.OnQuit);
            }
            else
            {
                webBrowser.DocumentComplete -= new DWebBrowserEvents2_DocumentCompleteEventHandler(this.onLoad);
                webBrowser.OnQuit -= new DWebBrowserEvents2_OnQuitEventHandler(this.OnQuit);
                webBrowser = null;
            }
            return 0;
        }

        public int GetSite(ref Guid guid, out System.IntPtr ppvSite)
        {
            // Get a handle to the interface requested by the container (most likely IOleClientSite)
            IntPtr pUnk = Marshal.GetIUnknownForObject(webBrowser);
            int hr = Marshal.QueryInterface(pUnk, ref guid, out ppvSite);
            Marshal.Release(pUnk);

            return hr;
        }

        public ContentTransferBHO()
        {
        }

        private void onLoad(object pDisp, ref object URL)
        {
            SHDocVw.WebBrowser webBrowser = (SHDocVw.WebBrowser)pDisp;
            url = URL as String;
            localDocument = webBrowser.Document as HTMLDocument;

            object applet = localDocument.getElementById("applet_present");
            if (applet != null)
            {
                ContentTransferLogger.getLogger().info("applet present: " + url);
                document = localDocument;
                IHTMLElement element;

                if (document.getElementById(ELEMENT_ID) == null)
                {
                    ContentTransferLogger.getLogger().info("Inserting Element");
                    element = document.createElement(ELEMENT_NAME);
                    element.id = ELEMENT_ID;
                    element.setAttribute("WebtopBHOVersion", getBhoVersion(), 1);

                    document.appendChild(element as IHTMLDOMNode);
                    //Adding the on click event
                    DHTMLEventHandler h = new DHTMLEventHandler(document);
                    h.Handler += new DHTMLEvent(clickHandler);
                    element.onclick = h;
                    ContentTransferLogger.getLogger().info("registered click listeners");
                }

                //Preparing the script
                StringBuilder s = new StringBuilder();
                s.Append("console.log(\"onload URL is \" + " + new JavaScriptSerializer().Serialize(url) + ");");
                s.Append("function publishEvent(responseStr){");
                s.AppendLine();
                s.Append("    var response = responseStr;");
                s.AppendLine();
                s.Append("    if (typeof responseStr === 'string'){");
                s.AppendLine();
                s.Append("    var response = JSON.parse(responseStr);" + "}");
                s.AppendLine();
                s.Append("    if(response.eventID) {");
                s.AppendLine();
                s.Append("      console.log(\"dispatching the event: \" + response.eventID);");
                s.AppendLine();

                s.Append("      var target = window.document;");
                s.AppendLine();
                s.Append("      if(response.data && response.data.targetelementname){");
                s.AppendLine();
                s.Append("         target = response.data.targetelementname;");
                s.AppendLine();
                s.Append("         var element = document.getElementsByTagName(response.data.targetelementname);");
                s.AppendLine();
                s.Append("        if (element && element.length && element.length > 0) {");
                s.AppendLine();
                //Delete all the elements with targetelementname
                s.Append("    \t   var list = Array.prototype.slice.call(element);");
                s.AppendLine();
                s.Append("         for (i = 0; i<list.length; i++) ");
                s.AppendLine();
                s.Append("           list[i].parentNode.removeChild(list[i]); ");
                s.AppendLine();
                s.Append("              }");
                s.AppendLine();
                s.Append("        target = window.document.createElement(target);");
                s.AppendLine();
                s.Append("        document.documentElement.appendChild(target);");
                s.AppendLine();
                s.Append("        for(var key in response.data){");
                s.AppendLine();
                s.Append("            var attributeValue = response.data[key];");
                s.AppendLine();
                s.Append("            if (typeof attributeValue === 'object'){");
                s.AppendLine();
                s.Append("                attributeValue = JSON.stringify(attributeValue);");
                s.AppendLine();
                s.Append("            }");
                s.AppendLine();
                s.Append("            target.setAttribute(key, attributeValue);");
                s.AppendLine();
                s.Append("        }");
                s.AppendLine();
                s.Append("      }");
                s.AppendLine();
                s.Append("      var evt = window.document.createEvent(\"Events\");");
                s.AppendLine();
                s.Append("      evt.initEvent(response.eventID, true, false);");
                s.AppendLine();
                s.Append("      target.dispatchEvent(evt);");
                s.AppendLine();
                s.Append("    }");
                s.AppendLine();
                s.Append("}");
                s.AppendLine();

                s.Append("function informBHO(event){");
                s.AppendLine();
                s.Append("  var eventType = event.type;");
                s.AppendLine();
                s.Append("  console.log(\"caught the event of type: \" + event.type);");
                s.AppendLine();
                s.Append("  var messagePayload = {eventType: eventType};");
                s.AppendLine();
                s.Append("  var attributes = event.target.attributes;");
                s.AppendLine();
                s.Append("  for (var i=0; i < attributes.length; i++){");
                s.AppendLine();
                s.Append("      var attr = attributes[i]");
                s.AppendLine();
                s.Append("      messagePayload[attr.nodeName] = attr.nodeValue;}");
                s.AppendLine();
                s.Append("  var message = JSON.stringify(messagePayload);");
                s.AppendLine();
                s.Append("  if(window.contentXferBHO){");
                s.AppendLine();
                s.Append("      window.contentXferBHO.HandleContentXfer(message);}");
                s.AppendLine();
                s.Append("  else{ ");
                s.AppendLine();
                s.Append("      console.log(\"BHO entry point not registered correctly, trying to get the element to generate click event.\");");
                s.AppendLine();
                s.Append("      var element = document.getElementById(\"" + ELEMENT_ID + "\");");
                s.AppendLine();
                s.Append("      if (element && element.length && element.length > 0) {");
                s.AppendLine();
                s.Append("         element = element[0];}");
                s.AppendLine();
                s.Append("      if (element) {");
                s.AppendLine();
                s.Append("         element.setAttribute(\"transfer_message\", message);");
                s.AppendLine();
                s.Append("         element.click()");
                s.AppendLine();
                s.Append("      }");
                s.AppendLine();
                s.Append("  }");
                s.AppendLine();
                s.Append("}");
                s.AppendLine();

                //Adding Listeners to document to capture events
                s.Append("window.document.addEventListener(\"renrilio.ctf.ctfBridgeConnect\", informBHO, false, true);");
                s.AppendLine();
                s.Append("publishEvent({'eventID': 'renrilio.ctf.addonInited', \"action\": \"dispatchEvent\", \"data\": {\"targetelementname\": \"addonInited\"}});");
                s.AppendLine();
                string src = s.ToString();

                //Executing the prepared script
                document.parentWindow.execScript(src, "JScript");

                ContentTransferLogger.getLogger().info("Executed Script");
            }
        }

        public void OnQuit()
        {
            try
            {
                ContentTransferLogger.getLogger().info("on quit-Clearing the cached Document");
                localDocument.open("text/html", Missing.Value, Missing.Value, Missing.Value);

                if (contentTransferDeamon != null && !contentTransferDeamon.HasExited)
                {
                    ContentTransferLogger.getLogger().info("Closing the Daemon process since Tab is closed");
                    contentTransferDeamon.Kill();
                }
            }
            catch (Exception e)
            {
                ContentTransferLogger.getLogger().error("exception during on quit: " +  e, e);
                //ignore any exception while clearing the document
            }
        }

        public int HandleContentXfer(string msg)
        {
            ContentTransferLogger.getLogger().info("caught the event with request" + msg);
            handleRequest(msg);
            return 0;
        }

        public delegate void DHTMLEvent(IHTMLEventObj e);
        public class DHTMLEventHandler
        {
            // We need to expose this as a public field because
            // HTMLDocumentEvents2_Event needs this event to have an EventInfo
            public DHTMLEvent Handler;

            // This field is just so that we have it for the Handler later
            HTMLDocument Document;

            public DHTMLEventHandler(HTMLDocument doc)
            {
                // Initialize the Document in case we need access to the document object
                Document = doc;
            }

            // The signature of this method has to match that of the event
            [DispId(0)] // this is the default method in JScript
            public void Call()
            {
                // We call the outside Handler while passing it the event parameters
                Handler(Document.parentWindow.@event);
            }
        }

        private void clickHandler(IHTMLEventObj e)
        {
            IHTMLElement el = e.srcElement;
            String msg = el.getAttribute("transfer_message", 0) as String;
            if (msg != null){
                ContentTransferLogger.getLogger().info("caught the transfer request with payload :" + msg);
                handleRequest(msg);
            }
        }

        /*
         * Complies request and dispatches it to deamon.
         */

        private void handleRequest(string msg)
        {
            try
            {
                String cookieStr = getCookieString();
                String requestStr = ContentTransferSerializer.buildRequest(msg, cookieStr);
                ContentTransferLogger.getLogger().info("Request String length is : " + (requestStr == null ? 0 : requestStr.Length));
                if (requestStr != null)
                {
                    dispatchRequest(requestStr);
                }
            }
            catch (Exception e)
            {
                ContentTransferLogger.getLogger().error("exception while handling the request: ", e);
            }
            ContentTransferLogger.getLogger().info("request handled completely.");
        }

        private String getCookieString()
        {
            String cookieStr = document.cookie;
            String uri = webBrowser.LocationURL;
            ContentTransferLogger.getLogger().info("Fetching the http only cookie for the url " + uri);

            uint pcchCookieData = 512;
            StringBuilder pchCookieData = new StringBuilder(512);
            InternetGetCookieEx(uri, cookieName, pchCookieData, ref pcchCookieData, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero);

            if (pchCookieData.Length != 0)
            {    
                cookieStr += "; " + pchCookieData.ToString();
            }
            return cookieStr;
        }
        Process contentTransferDeamon;

        /*
         * Launch the Java Application.
         */
        private void dispatchRequest(string requestStr)
        {
            ContentTransferLogger.getLogger().info("In Dispatch Request");
            Process deamon = getContentTransferDeamon();
            if (deamon == null){
                return;
            }
            ContentTransferLogger.getLogger().info("Dispatching the request to deamon, length: " + requestStr.Length);
            byte[] payload = System.Text.Encoding.UTF8.GetBytes(requestStr);
            int messageLength = payload.Length;
            deamon.StandardInput.BaseStream.Write(BitConverter.GetBytes(messageLength), 0, 4);
            deamon.StandardInput.BaseStream.Write(payload, 0, payload.Length);
            deamon.StandardInput.Flush();
        }

        /*
         * Launch the deamon application.
         */

        private Process getContentTransferDeamon()
        {
            ContentTransferLogger.getLogger().info("Loaded Path is: " + getDaemonPath());
            if (getDaemonPath() == null && loadingDeamonPathFailed){
                ContentTransferLogger.getLogger().info("unable to load file Name from registry, flag value: " + loadingDeamonPathFailed);
                return null;
            }
            if (contentTransferDeamon == null || contentTransferDeamon.HasExited == true)
            {
                try {
                    string runBatPath = getDaemonPath() + "Run.bat";
                    string tempText = "";
                    string javaPath = "java";
                    string argument = " -Xmx512M -Xms256M -jar " + getDaemonPath() + "wdkextnnative.jar";
                    try
                    {
                        //Java Path Setting
                        ContentTransferLogger.getLogger().info("Reading Batch File");
                        using (StreamReader sr = new StreamReader(runBatPath))
                        {
                            while (!sr.EndOfStream)
                            {
                                tempText = sr.ReadLine();
                                if (tempText.Contains("java"))
                                {
                                    break;
                                }
                            }
                        }
                        javaPath = tempText.Substring(1, tempText.IndexOf("\" -Xmx")-1);
                        argument = tempText.Substring(tempText.IndexOf(" -Xmx"));
                        //Check if Java Path is valid
                        if (!File.Exists(javaPath + ".exe"))
                        {
                            ContentTransferLogger.getLogger().info("Invalid JavaPath :" + javaPath);
                            javaPath = GetJavaPath();
                            javaPath = (Path.IsPathRooted(javaPath)) ? javaPath + @"\bin\java" : javaPath;
                            startProcess("cscript.exe", getDaemonPath() + @"\PathEditor.vbs");
                        }
                    }
                    catch (Exception exc)
                    {
                        ContentTransferLogger.getLogger().error("Exception while reading Bat File: ", exc);
                    }

                    ContentTransferLogger.getLogger().info("JavaPath :" + javaPath);
                    ContentTransferLogger.getLogger().info("Arguments :" + argument);

                    contentTransferDeamon = startProcess(javaPath,argument);
                    contentTransferDeamon.StandardInput.AutoFlush = true;
                    //start receiving response thread
                    Reciever reciever = new Reciever();
                    reciever.eventHandlerMainThread += responseFromDaemon_event;
                    reciever.deamon = contentTransferDeamon;
                    reciever.Start();
                    ContentTransferLogger.getLogger().info("Started the deamon.");
                }
                catch (Exception e)
                {
                    ContentTransferLogger.getLogger().error("exception while starting the deamon the request: ", e);
                    //do nothing
                }
            }
            return contentTransferDeamon;
        }

        private Process startProcess(string javaPath, string arg)
        {
            // launch the deamon
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = javaPath;
            info.Arguments = arg;
            info.EnvironmentVariables.Remove("_JAVA_OPTIONS");
            info.EnvironmentVariables.Remove("JAVA_TOOL_OPTIONS");
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            return Process.Start(info);
        }

        class DaemonManifest
        {
            public string name { get; set; }
            public string description { get; set; }
            public string path { get; set; }
            public string type { get; set; }
            public string[] allowed_origins { get; set; }
        }

        private string GetJavaPath() 
        {
            ContentTransferLogger.getLogger().info("Finding java installed in the machine");
            string javaPath = "java";
            try 
            {
                GetInstalledJavaPath(OracleJdkRegKey, ref jdkVersion, ref jdkPath);

                if (jdkPath != null && jdkPath != "")
                {
                    ContentTransferLogger.getLogger().info("Found jdk :" + jdkPath);
                    return jdkPath;
                }

                GetInstalledJavaPath(JreRegKey, ref jreVersion, ref jrePath);
                GetInstalledJavaPath(JdkRegKey, ref jdkVersion, ref jdkPath);

                if (jreVersion != 0 || jdkVersion != 0)
                {
                    if (jreVersion == jdkVersion)
                    {
                        ContentTransferLogger.getLogger().info("jreVersion " + jreVersion + " == jdkVersion " + jdkVersion);
                        javaPath = compareMinorverison(jrePath, jdkPath);
                    }
                    else if (jreVersion > jdkVersion)
                    {
                        ContentTransferLogger.getLogger().info("jreVersion " + jreVersion + " > jdkVersion " + jdkVersion);
                        javaPath = jrePath;
                    }
                    else
                    {
                        ContentTransferLogger.getLogger().info("jreVersion " + jreVersion + " < jdkVersion " + jdkVersion);
                        javaPath = jdkPath;
                    }
                }

                return javaPath;

            }               
            catch (Exception e)
            {
                ContentTransferLogger.getLogger().error("Exception while getting the Java path: ", e);
                return javaPath;
            }
        }

        private string compareMinorverison(string jrePath, string jdkPath)
        {
            try
            {
                ContentTransferLogger.getLogger().info("Comparing the Minor version");
                int jreMinVersion =0;
                int jdkMinVersion =0;

                if(!string.IsNullOrEmpty(jrePath))
                {
                    if (!int.TryParse(jrePath.Substring(jrePath.LastIndexOf('_')+1), out jreMinVersion))
                    {
                        jreMinVersion = 0;
                    }
                    ContentTransferLogger.getLogger().info("jre Minor Version " + jreMinVersion); 
                }

                if (!string.IsNullOrEmpty(jdkPath))
                {
                    if (!int.TryParse(jdkPath.Substring(jdkPath.LastIndexOf('_')+1), out jdkMinVersion))
                    {
                        jdkMinVersion = 0;
                    }
                    ContentTransferLogger.getLogger().info("jdk Minor Version " + jdkMinVersion);
                }

                if (jreMinVersion >= jdkMinVersion && !string.IsNullOrEmpty(jrePath))
                {                    
                    ContentTransferLogger.getLogger().info("latestJREPath :" + jrePath);               
                    return jrePath;
                }
                else
                    return jdkPath;
                
            }
            catch(Exception e)
            {
                ContentTransferLogger.getLogger().error("Exception while comparing Minor verison: ", e);
                return "java";
            }
        }

        private void GetInstalledJavaPath(String javaKey, ref float latestJavaVersion, ref String latestJavaPath)
        {
            float version32 = 0;
            float version64 = 0;
            String javaPath32 = "";
            String javaPath64 = "";

            RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

            using (RegistryKey rk = localKey.OpenSubKey(javaKey))
            {
                if (rk != null)
                {
                    string curVer = rk.GetValue("CurrentVersion").ToString();
                    ContentTransferLogger.getLogger().info("32bit CurrentVersion :" + curVer);

                    if (!float.TryParse(curVer, out version32))
                    {
                        version32 = 0;
                    }
                    ContentTransferLogger.getLogger().info("java32Verison :" + version32);

                    using (RegistryKey key = rk.OpenSubKey(curVer))
                    {
                        javaPath32 = key.GetValue("JavaHome").ToString();
                        ContentTransferLogger.getLogger().info("java32path :" + javaPath32);
                    }
                }               
            }

            localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            using (RegistryKey rk = localKey.OpenSubKey(javaKey))
            { 
                if (rk != null)
                {
                    string curVer = rk.GetValue("CurrentVersion").ToString();
                    ContentTransferLogger.getLogger().info("64bit CurrentVersion :" + curVer);

                    if (!float.TryParse(curVer, out version64))
                    {
                        version64 = 0;
                    }
                    ContentTransferLogger.getLogger().info("java64Verison :" + version64);

                    using (RegistryKey key = rk.OpenSubKey(curVer))
                    {
                        javaPath64 = key.GetValue("JavaHome").ToString();
                        ContentTransferLogger.getLogger().info("java64path :" + javaPath64);
                    }
                }
            }
                     
            
            ContentTransferLogger.getLogger().info("found java 32version :" + version32 + " 64version :" + version64);

            if (version32 == version64)
            {
                ContentTransferLogger.getLogger().info("java 32bit Version " + version32 + " = java 64bit Version " + version64);                                  
                latestJavaVersion = version32;
                latestJavaPath = compareMinorverison(javaPath32, javaPath64);                   
                return;
            }

            else if (version32 > version64)
            {
                ContentTransferLogger.getLogger().info("java 32bit Version " + version32 + " > java 64bit Version " + version64);
                latestJavaVersion = version32;
                latestJavaPath = javaPath32;
                return;
            }
            ContentTransferLogger.getLogger().info("java 32bit Version " + version32 + " < java 64bit Version " + version64);
            latestJavaVersion = version64;
            latestJavaPath = javaPath64;
        }

        /*
         * Recieve the response in different thread.
         */
        private void responseFromDaemon_event(object sender, EventArgs e)
        {
            string responseStr = (e as Reciever.ResponseFromDaemon).ResponseData;
            handleResponse(responseStr);
        }

        /*
         * load the deamon path from registry
         */
        private string getDaemonPath()
        {
            if (deamonPath == null && loadingDeamonPathFailed == false)
            {
                loadDaemonPath();
            }
            return deamonPath;
        }

        /*
         * Get Bho Webtop version from registry
         */
        private string getBhoVersion()
        {
            if (bhoVersion == null)
            {
                String uuid = typeof(ContentTransferBHO).GUID.ToString("B");
                string subKey = BHORegistryKey + @"\" + uuid;
                bhoVersion = loadBhoRegistry(subKey, "WebtopBHOVersion");
            }
            return bhoVersion;
        }

        private String loadBhoRegistry(String regKey, String regName)
        {
            String regPath = "0";
            RegistryKey Key = null;
            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }

                else
                {
                    Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }

                Key = Key.OpenSubKey(regKey, false);
                if (Key == null)
                {
                    //Check in HKEY_CURRENT_USER since Webtop was registered from HKEY_CURRENT_USER.
                    if (Environment.Is64BitOperatingSystem)
                    {
                        Key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                    }

                    else
                    {
                        Key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
                    }

                    Key = Key.OpenSubKey(regKey, false);
                }

                if (Key == null)
                {
                    ContentTransferLogger.getLogger().info("Unable to find registry entry with key : Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Browser Helper Objects");
                    return regPath;
                }

                regPath = Key.GetValue(regName) as String;
                ContentTransferLogger.getLogger().info("BHO Key: " + Key.Name);
                ContentTransferLogger.getLogger().info("Value from the registry:" + regPath);
            }
            catch (Exception e)
            {
                ContentTransferLogger.getLogger().error("Exception while loading the Key Path. ", e);
            }
            finally
            {
                try
                {
                    if (Key != null)
                    {
                        Key.Close();
                    }
                }
                catch(Exception e)
                {
                    ContentTransferLogger.getLogger().error("Exception while closing the registry keys: ", e);
                }
            }
            return regPath;
        }

        private void loadDaemonPath()
        {
            try
            {
                ContentTransferLogger.getLogger().info("loading the daemon path from the manifest");
                deamonPath = loadBhoRegistry(@"SOFTWARE\AlraVia\Webtop\NativeSetup", "path");

                if(deamonPath == null)
                {
                    loadingDeamonPathFailed = true;
                }
                ContentTransferLogger.getLogger().info("got the deamon path :" + deamonPath);
            }
            catch (Exception e)
            {

                loadingDeamonPathFailed = true;
                ContentTransferLogger.getLogger().error("Exception while loading the deamon Path. ", e);
                //do nothing
            }
        }
        /*
         * recieve the response from Java application in a different thread.
         */
        private void recieveResponse()
        {
            Process deamon = getContentTransferDeamon();
            if (deamon == null){
                return;
            }
            while (true)
            { 
                try
                {
                    byte[] lenghtBuffer = new byte[4];
                    deamon.StandardOutput.BaseStream.Read(lenghtBuffer, 0, 4);
                    int responseLength = BitConverter.ToInt32(lenghtBuffer, 0);
                    if (responseLength <= 0)
                    {
                        continue;
                    }
                    ContentTransferLogger.getLogger().info("got the response with length: " + responseLength);
                    byte[] buffer = new byte[responseLength];
                    deamon.StandardOutput.BaseStream.Read(buffer, 0, responseLength);
                    string response = System.Text.Encoding.UTF8.GetString(buffer);
                    ContentTransferLogger.getLogger().info("response: " + response);
                    handleResponse(response);
                }
                catch (Exception e) 
                {
                    ContentTransferLogger.getLogger().error("Exception while recieving the message from deamon: ", e);
                }
            }
        }

        /*
         * Respond back to client page.
         */
        private void handleResponse(String responseStr)
        {
            ContentTransferLogger.getLogger().debug("handleResponse invoked");
            StringBuilder s = new StringBuilder();
            s.Append("if(window.publishEvent){");
            s.AppendLine();
            s.Append("publishEvent(" + responseStr + ");");
            s.AppendLine();
            s.Append("} else { console.log(\"events not registered\");}");
            s.AppendLine();
            string src = s.ToString();

            //Executing the prepared script
            document.parentWindow.execScript(src, "JScript");
        }
    
    }
}
