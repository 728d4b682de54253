using System.Collections.Generic;
using System.Web.Script.Serialization;
using mshtml;
using RENRILIO.Webtop;
using Xunit;

public class ContentTransferSerializerTests
{
    [Fact]
    public void EventRequestCarriesCustomEventIDAndSpecifiedAttributes()
    {
        Document page = new Document();
        Element button = (Element)page.createElement("button");
        button.setAttribute("customEventID", "renrilio.ctf.handshake", 0);
        button.setAttribute("baseContentTransferFolder", "/home/webtop/Documentum", 0);
        // An unspecified attribute must not reach the request.
        button.Attributes.Add(new Attribute("title", "", false));

        string json = ContentTransferSerializer.buildRequest(new EventObj(button), "dmconfig=webtop");
        Dictionary<string, string> request = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(json);
        Assert.Equal("renrilio.ctf.handshake", request["event_name"]);
        Assert.Equal("/home/webtop/Documentum", request["baseContentTransferFolder"]);
        Assert.False(request.ContainsKey("title"));
        Assert.Equal("{\"dmconfig\":\"webtop\"}", request["cookies"]);

        // An element without customEventID gives null.
        Assert.Null(ContentTransferSerializer.buildRequest(new EventObj(page.createElement("button")), "dmconfig=webtop"));
    }

    [Fact]
    public void CookieStringSkipsCrumbsWithoutValueAndKeepsTheFirstOfTwoNames()
    {
        // "secure" has no '=' and is skipped. The second locale is ignored. The double space
        // before JSESSIONID is trimmed from the name. The token keeps its "==".
        Dictionary<string, string> cookies = ContentTransferSerializer.parseCookieString("locale=en; secure;  JSESSIONID=1; locale=fr; token=YWJjZA==");
        Assert.Equal(3, cookies.Count);
        Assert.Equal("YWJjZA==", cookies["token"]);
        Assert.Equal("en", cookies["locale"]);
        Assert.Equal("1", cookies["JSESSIONID"]);
        // A null cookie string gives an empty map, not an exception.
        Assert.Empty(ContentTransferSerializer.parseCookieString(null));
    }
}
