using Newtonsoft.Json;
using ObsaVan.Models;
using Xunit;

namespace ObsaVan.Tests
{
    public class BuyTests
    {
        /// <summary>
        /// The plans reply of the rotating products (GET /proxy/dan-cu-viet-nam/plans and its
        /// siblings), as BuyProxydanCuVietNamViewModel and the USA/datacenter lists read it.
        /// </summary>
        [Fact]
        public void RotatingPlansReplyIsReadIntoThePlanModel()
        {
            const string reply = "{\"status\":\"success\",\"quantityPlans\":1,\"plans\":[{\"planCode\":\"DCVN23\","
                + "\"minTimeChangeBySecond\":60,\"prices\":{\"daily\":3700,\"weekly\":null,\"monthly\":90000},"
                + "\"protocols\":[\"http\",\"socks5\"],\"cities\":[{\"location\":\"viettel-17\",\"name\":\"Viettel\"}]}]}";

            var plan = Assert.Single(JsonConvert.DeserializeObject<DatacenterUnlimitedBandwidthModel.ApiResponse>(reply).Plans);

            Assert.Equal("DCVN23", plan.PlanCode);
            Assert.Equal(60, plan.MinTimeChangeBySecond);
            Assert.Equal(3700, plan.Prices.Daily);
            Assert.False(plan.Prices.Weekly.HasValue);
            Assert.Equal(90000, plan.Prices.Monthly);
            Assert.Equal(new[] { "http", "socks5" }, plan.Protocols);
            var city = Assert.Single(plan.Cities);
            Assert.Equal("viettel-17", city.Location);
            Assert.Equal("Viettel", city.Name);
        }

        /// <summary>
        /// The datacenter and static residential plans reply, as BuyProxyViewModel reads it.
        /// </summary>
        [Fact]
        public void DatacenterPlansReplyGivesPricesAndCountries()
        {
            const string reply = "{\"status\":\"success\",\"quantityPlans\":1,\"plans\":[{\"planCode\":\"RS1\",\"typeIp\":\"residential\","
                + "\"ipVersion\":\"4\",\"prices\":{\"daily\":6000,\"threeMonths\":270000},"
                + "\"countries\":[{\"id\":1,\"code\":\"VN\",\"name\":\"Việt Nam\"},{\"id\":2,\"code\":\"US\",\"name\":\"Hoa Kỳ\"}]}]}";

            var plan = Assert.Single(JsonConvert.DeserializeObject<ApiResponse>(reply).Plans);

            Assert.Equal(6000, plan.Prices.Daily);
            Assert.Equal(270000, plan.Prices.ThreeMonths);
            Assert.Null(plan.Prices.Monthly);
            Assert.Equal(new[] { "VN", "US" }, plan.Countries.Select(c => c.Code));
        }

        /// <summary>
        /// The order reply (POST /proxy/{type}/create) read as BuyProxyResponse, which is the rotating
        /// residential ProxyResponse: the purchased proxies' uIds drive the auto-renew calls. Ports
        /// come as strings or numbers, and fields the model lacks are skipped.
        /// </summary>
        [Fact]
        public void OrderReplyGivesThePurchasedProxies()
        {
            const string reply = "{\"status\":\"success\",\"message\":\"Đã mua 2 proxy\",\"balance\":1964000,\"proxies\":["
                + "{\"uId\":\"a1\",\"ip\":\"198.51.100.93\",\"portHttp\":34360,\"portSocks5\":\"\",\"autoRenew\":false,"
                + "\"whiteListIp\":[],\"dateEnd\":\"2026-12-20T13:26:05Z\"},"
                + "{\"uId\":\"b2\",\"ip\":\"203.0.113.204\",\"portHttp\":\"54712\",\"whiteListIp\":[\"192.0.2.1\"]}]}";

            var response = JsonConvert.DeserializeObject<ManageRoationResidentalProxyModel.ProxyResponse>(reply);

            Assert.Equal(new[] { "a1", "b2" }, response.Proxies.Select(p => p.UId));
        }
    }
}
