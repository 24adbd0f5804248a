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

        public class Plan : System.ComponentModel.INotifyPropertyChanged
        {
            private bool _isSelected;

            [JsonProperty("planCode")]
            public string PlanCode { get; set; }

            [JsonProperty("minTimeChangeBySecond")]
            public int MinTimeChangeBySecond { get; set; }

            [JsonProperty("prices")]
            public Prices Prices { get; set; }

            [JsonProperty("protocols")]
            public List<string> Protocols { get; set; }

            [JsonProperty("cities")]
            public List<City> Cities { get; set; }

            [Newtonsoft.Json.JsonIgnore]
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected != value)
                    {
                        _isSelected = value;
                        OnPropertyChanged(nameof(IsSelected));
                    }
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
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
