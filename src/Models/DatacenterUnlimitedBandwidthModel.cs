using System.Collections.Generic;
using Newtonsoft.Json;

namespace ObsaVan.Models
{
    /// <summary>
    /// Container class whose nested types model the plans reply of the rotating products
    /// (dan-cu-viet-nam, rotating-datacenter, backconnect-residential).
    /// </summary>
    public class DatacenterUnlimitedBandwidthModel
    {
        public class ApiResponse
        {
            [JsonProperty("plans")]
            public List<Plan> Plans { get; set; }
        }

        // The plan code, selection and change notification of the datacenter PlanInfo; the prices
        // are read as this model's Prices, which the order screens take.
        public class Plan : PlanInfo
        {
            [JsonProperty("minTimeChangeBySecond")]
            public int MinTimeChangeBySecond { get; set; }

            [JsonProperty("prices")]
            public new Prices Prices { get; set; }

            [JsonProperty("protocols")]
            public List<string> Protocols { get; set; }

            [JsonProperty("cities")]
            public List<City> Cities { get; set; }
        }

        // The same daily/weekly/monthly prices and location/name city as the datacenter models.
        public class Prices : ObsaVan.Models.Prices
        {
        }

        public class City : CityInfo
        {
        }
    }
}
