/*
 * Turns a transfer request into one JSON string, whether it arrives as a JSON message or as a DOM
 * event from an element with a customEventID attribute. Both buildRequest overloads gather string
 * pairs into a dictionary and hand it to buildDeamonRequest, which sets event_name, adds the
 * cookies as a nested JSON string and serializes the result. parseCookieString splits the raw
 * cookie header and prepareCookie re-encodes it. One JavaScriptSerializer is made on first use and
 * shared by all calls.
 */
using mshtml;
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace RENRILIO.Webtop
{
    public class ContentTransferSerializer
    {
        static private JavaScriptSerializer jsonSerializer;
        static private Dictionary<string, string[]> eventAttributesMap;


        static ContentTransferSerializer()
        {
            // Maps each event name to the attribute names that event carries.
            eventAttributesMap = new Dictionary<String, String[]>(6);
            eventAttributesMap.Add("renrilio.ctf.selectlocalresource", new String[] { "dialogTitle", "source" });
            eventAttributesMap.Add("renrilio.ctf.isdownloaded", new String[] { "objectid" });
            eventAttributesMap.Add("renrilio.ctf.downloadoperation", new String[] { "url", "objectid", "operationtype", "filename" });
            eventAttributesMap.Add("renrilio.ctf.uploadoperation", new String[] { "url", "operationtype", "objectid" });
            eventAttributesMap.Add("renrilio.ctf.clearRegistryEntryOperation", new String[] { "objectId" });
            eventAttributesMap.Add("renrilio.ctf.handshake", new String[] { "baseContentTransferFolder" });

        }


        public static string buildRequest(string msg, string cookieStr)
        {
            string requestStr = null;
            Dictionary<string, string> requestDict = GetJSONSerializer().Deserialize<Dictionary<string, string>>(msg);

            // A message without event_name builds no request, and null is returned.
            if (requestDict.ContainsKey("event_name"))
            {
                string eventID = requestDict["event_name"];
                requestStr = buildDeamonRequest(eventID, requestDict, cookieStr);
            }

            ContentTransferLogger.getLogger().info("request string built, length: " + (requestStr == null ? 0 : requestStr.Length));
            return requestStr;
        }

        public static string buildRequest(IHTMLEventObj e, string cookieStr)
        {
            string requestStr = null;
            IHTMLElement element = e.srcElement;


            // Elements without customEventID yield null; its value becomes the event_name sent on.
            if (element != null && element.getAttribute("customEventID", 0) != null)
            {
                string eventID = element.getAttribute("customEventID", 0) as string;

                IHTMLDOMNode node = (IHTMLDOMNode)e.srcElement;
                IHTMLAttributeCollection attributes = (IHTMLAttributeCollection)node.attributes;

                Dictionary<string, string> requestDict = new Dictionary<string, string>();
                foreach (IHTMLDOMAttribute2 attr in attributes)
                {
                    // Only attributes set on the element are copied, so unset ones the browser
                    // lists are left out; Add throws if a name repeats.
                    if (((IHTMLDOMAttribute)attr).specified)
                    {
                        requestDict.Add(attr.name, attr.value);
                    }

                }

                requestStr = buildDeamonRequest(eventID, requestDict, cookieStr);

            }

            return requestStr;
        }



        private static String buildDeamonRequest(string eventID, Dictionary<string, string> requestDict, string cookieStr)
        {

            string requestStr = null;

            ContentTransferLogger.getLogger().info("building request string for the event with ID:" + eventID);



            // Set last, so the customEventID value replaces any event_name attribute or field
            // already in the dictionary.
            requestDict["event_name"] = eventID;
            if (cookieStr != null)
            {
                // The cookies go in as an already serialized JSON string, so they appear escaped
                // inside the outer JSON, as "cookies":"{\"a\":\"1\"}".
                requestDict["cookies"] = prepareCookie(cookieStr);
            }

            try
            {
                requestStr = GetJSONSerializer().Serialize(requestDict);
            }
            catch (Exception e)
            {
                // On failure requestStr stays null, which both buildRequest overloads return as
                // is.
                ContentTransferLogger.getLogger().info("Exception while serializing the map: " + e.Message);
            }

            ContentTransferLogger.getLogger().info("request string length is: " + (requestStr == null ? 0 : requestStr.Length));

            return requestStr;
        }

        private static string prepareCookie(string cookieStr)
        {
            // Kept as the result if parsing or serializing throws, so the request still gets an
            // empty cookie object.
            string serializedCookies = "{}";

            try
            {
                Dictionary<string, string> cookies = parseCookieString(cookieStr);
                serializedCookies = GetJSONSerializer().Serialize(cookies);
            }
            catch (Exception e)
            {
                ContentTransferLogger.getLogger().info("Exception while serializing the cookie Map: " + e.Message);
            }

            return serializedCookies;
        }

        public static Dictionary<string, string> parseCookieString(string cookieStr)
        {

            var cookies = new Dictionary<string, string>();

            // Null or empty input gives an empty dictionary, which prepareCookie serializes as {}.
            if (string.IsNullOrEmpty(cookieStr))
                return cookies;

            var crumbs = cookieStr.Split(';');
            if (crumbs != null && crumbs.Length > 0)
            {
                foreach (string crumb in crumbs)
                {
                    // Splitting at most once keeps '=' inside values: "a=1; b=x=y; c" gives a as
                    // "1" and b as "x=y", while c is dropped for lacking '='. Names are trimmed
                    // but values are not, and the first occurrence of a name wins.
                    var nameval = crumb.Split(new char[] { '=' }, 2);

                    if (nameval.Length >= 2)
                    {
                        var name = nameval[0].Trim();
                        var val = nameval[1];

                        if (!cookies.ContainsKey(name))
                            cookies.Add(name, val);
                    }

                }
            }

            return cookies;
        }

        /// <summary>
        /// Created on first use and then reused by every serialize and deserialize call.
        /// </summary>
        static private JavaScriptSerializer GetJSONSerializer()
        {
            if (jsonSerializer == null)
            {
                jsonSerializer = new JavaScriptSerializer();
            }

            return jsonSerializer;
        }
    }
}
