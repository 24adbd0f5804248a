/*
 * Parses sample replies of the proxy list screen the two ways the program does. The
 * running-proxies list goes through Newtonsoft into ProxyResponse<DatacenterIPv4Proxies> and then
 * into a Proxy row. The change-protocol reply goes through System.Text.Json's ReadFromJsonAsync.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Newtonsoft.Json;
using ObsaVan.Models;
using Xunit;

namespace ObsaVan.Tests;

// The proxy list screen's replies as the program reads them.
public class ProxyScreenTests
{
    // GET /proxy/{type}/running as the vendor API answers it (API.md).
    private const string ListReply = """
        {"data":{"proxies":[{"uId":"u1","ip":"203.0.113.5","internalIp":"10.0.0.5","ipVersion":"4",
        "portHttp":"8001","portSocks5":"","username":"user1","password":"pw1","note":"n","autoRenew":true,
        "type":"datacenter-private-ipv4","resourceId":"R-1","country":"VN","setTimeAutoChangeIP":240,
        "timeChangeAllowInSeconds":60,"whiteListIp":["198.51.100.1"],"dateEnd":"2030-01-01T00:00:00Z"}],
        "meta":{"total":1}}}
        """;

    [Fact]
    public void ListReplyBecomesGridRows()
    {
        // LoadProxies: Newtonsoft into the product's list type, then a row per proxy.
        var data = JsonConvert.DeserializeObject<ProxyResponse<DatacenterIPv4Proxies>>(ListReply)?.Data;
        // Meta carries the total; the test only checks that it was bound.
        Assert.NotNull(data.Meta);
        // The row is built from the deserialized item, and the asserts check the fields carried
        // over, including string ports, numeric timers and the whitelist array.
        var row = new Proxy(Assert.Single(data.Proxies));

        Assert.Equal("u1", row.UId);
        Assert.Equal("203.0.113.5", row.Ip);
        Assert.Equal("8001", row.PortHttp);
        Assert.Equal("user1", row.Username);
        Assert.True(row.AutoRenew);
        Assert.Equal("datacenter-private-ipv4", row.Type);
        Assert.Equal(240, row.SetTimeAutoChangeIP);
        Assert.Equal(60, row.TimeChangeAllowInSeconds);
        Assert.Equal(new[] { "198.51.100.1" }, row.WhiteListIp);
    }

    [Fact]
    public async Task ChangeProtocolReplyIsReadWithSystemTextJson()
    {
        // SwitchProtocol reads the reply with ReadFromJsonAsync (System.Text.Json, web defaults).
        var content = new StringContent("""
            {"status":"success","statusCode":200,"protocol":"socks5",
             "proxy":{"ip":"203.0.113.9","portHttp":"","portSocks5":"9001","username":"u","password":"p","note":"","autoRenew":false}}
            """, Encoding.UTF8, "application/json");
        // Web defaults match property names case-insensitively, so the camelCase keys bind to the
        // model's properties.
        var reply = await content.ReadFromJsonAsync<ChangeProtocolResponse>();

        Assert.Equal("success", reply.Status);
        Assert.Equal("203.0.113.9", reply.Proxy.Ip);
        Assert.Equal("9001", reply.Proxy.PortSocks5);
        // An empty port string stays empty and does not become null.
        Assert.Equal("", reply.Proxy.PortHttp);
    }
}
