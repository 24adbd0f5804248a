/*
 * Checks that the rotating residential plans reply, read through Newtonsoft's JObject and
 * ToObject, gives the Country list with codes, names, flag URLs and city options in reply order.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using ObsaVan.Models.RoationResidentalModels;
using Xunit;

namespace ObsaVan.Tests
{
    public class BuyRotatingTests
    {
        // The reply of GET /proxy/dan-cu-xoay-ip/plans, read as BuyRotationResidentialProxyViewModel reads it:
        // the countries and their city options land in the joined Country type.
        [Fact]
        public void PlansReplyFillsCountriesWithTheirCities()
        {
            var reply = JObject.Parse(@"{""status"":""success"",""planCode"":""RES1"",""price"":60000,""countries"":[
                {""code"":""VN"",""name"":""Việt Nam"",""cities"":{""options"":[{""code"":""HN"",""name"":""Hà Nội""},{""code"":""HCM"",""name"":""Hồ Chí Minh""}]}},
                {""code"":""JP"",""name"":""Nhật Bản"",""cities"":{""options"":[]}}]}");

            // Only the countries array is converted, so status, planCode and price at the top
            // level stay in the JObject.
            var countries = reply["countries"].ToObject<ObservableCollection<Country>>();

            Assert.Equal(new[] { "VN", "JP" }, countries.Select(c => c.Code));
            Assert.Equal("Việt Nam", countries[0].Name);
            // The reply has no flag field, and the test expects Country to build this pack URI
            // from the code VN.
            Assert.Equal("pack://application:,,,/flags/VN.svg", countries[0].FlagUrl);
            Assert.Equal(new[] { "HN:Hà Nội", "HCM:Hồ Chí Minh" }, countries[0].Cities.Options.Select(o => o.Code + ":" + o.Name));
            Assert.Empty(countries[1].Cities.Options);
        }
    }
}
