/*
 * Holds the JSON shapes for plan listings, proxy results and errors, plus plain mapping records
 * and a static holder for the proxy applied system-wide. Most classes map JSON keys through
 * Newtonsoft attributes, while ChangeProtocolResponse uses System.Text.Json names.
 * PlanInfo.IsSelected is the only property here that raises PropertyChanged. ProxyManager's three
 * static properties are process-wide and independent of one another.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObsaVan.Models
{
    public class ApiResponse
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Taken as sent; nothing here checks it against the length of Plans.
        /// </summary>
        [JsonProperty("quantityPlans")]
        public int QuantityPlans { get; set; }

        [JsonProperty("plans")]
        public List<PlanInfo> Plans { get; set; }
    }

    public class PlanInfo : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isSelected;

        [JsonProperty("planCode")]
        public string PlanCode { get; set; }

        [JsonProperty("typeIp")]
        public string TypeIp { get; set; }

        [JsonProperty("ipVersion")]
        public string IpVersion { get; set; }

        [JsonProperty("prices")]
        public Prices Prices { get; set; }

        /// <summary>
        /// Inside this namespace CountryInfo means the top-level class with Id and IsSelected, not
        /// the nested one with city data.
        /// </summary>
        [JsonProperty("countries")]
        public List<CountryInfo> Countries { get; set; }

        /// <summary>
        /// Fully qualified because both imported namespaces declare JsonIgnore. This one keeps
        /// Newtonsoft from reading or writing IsSelected, so the selection stays local state.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Raises only on a real change, so setting the same value twice notifies once.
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

    /// <summary>
    /// This is the ObsaVan.Models.CountryInfo, distinct from the nested
    /// ManageRoationResidentalProxyModel.CountryInfo; the two have different shapes.
    /// </summary>
    public class CountryInfo
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The class does not implement INotifyPropertyChanged, so bindings won't see changes made
        /// after they read this value.
        /// </summary>
        public bool IsSelected { get; set; }

        public string FlagUrl => $"pack://application:,,,/flags/{Code}.svg";
    }

    /// <summary>
    /// None of these setters raise PropertyChanged. There is no twoMonths member, unlike
    /// AdditionCost and Price, so Newtonsoft's default handling skips that key if sent.
    /// </summary>
    public class Prices : System.ComponentModel.INotifyPropertyChanged
    {
        [JsonProperty("daily")]
        public int? Daily { get; set; }

        [JsonProperty("threeDays")]
        public int? ThreeDays { get; set; }

        [JsonProperty("weekly")]
        public int? Weekly { get; set; }

        [JsonProperty("monthly")]
        public int? Monthly { get; set; }

        [JsonProperty("threeMonths")]
        public int? ThreeMonths { get; set; }

        [JsonProperty("sixMonths")]
        public int? SixMonths { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    public class Country : System.ComponentModel.INotifyPropertyChanged
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Only additionCost is mapped explicitly; Id, Code and Name rely on Newtonsoft's
        /// case-insensitive name matching.
        /// </summary>
        [JsonProperty("additionCost")]
        public AdditionCost AdditionCost { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    public class AdditionCost : System.ComponentModel.INotifyPropertyChanged
    {
        [JsonProperty("daily")]
        public int? Daily { get; set; }

        [JsonProperty("threeDays")]
        public int? ThreeDays { get; set; }

        [JsonProperty("weekly")]
        public int? Weekly { get; set; }

        [JsonProperty("monthly")]
        public int? Monthly { get; set; }

        [JsonProperty("twoMonths")]
        public int? TwoMonths { get; set; }

        [JsonProperty("threeMonths")]
        public int? ThreeMonths { get; set; }

        [JsonProperty("sixMonths")]
        public int? SixMonths { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    public class ProxyResponse
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("proxies")]
        public List<Proxy> Proxies { get; set; }

        /// <summary>
        /// Unattributed, so Newtonsoft fills it from a "proxy" key by case-insensitive matching; a
        /// response may carry the list, this single value, or both.
        /// </summary>
        public Proxy Proxy { get; set; }
    }

    /// <summary>
    /// Unattributed, so every property relies on default name matching.
    /// </summary>
    public class ErrorResponse
    {
        public string Status { get; set; }
        public int StatusCode { get; set; }
        public string Error { get; set; }
        public string Action { get; set; }
        public string UId { get; set; }
        public string WarningSpam { get; set; }
    }

    /// <summary>
    /// JsonPropertyName is read only by System.Text.Json. Newtonsoft ignores it but still maps
    /// these camelCase keys through case-insensitive matching.
    /// </summary>
    public class ChangeProtocolResponse
    {
        [JsonPropertyName("status")]
        public string Status { get; set; }

        [JsonPropertyName("statusCode")]
        public int StatusCode { get; set; }

        [JsonPropertyName("protocol")]
        public string Protocol { get; set; }

        [JsonPropertyName("proxy")]
        public Proxy Proxy { get; set; }
    }

    /// <summary>
    /// Same keys as AdditionCost, without change notification.
    /// </summary>
    public class Price
    {
        [JsonProperty("daily")]
        public int? Daily { get; set; }

        [JsonProperty("threeDays")]
        public int? ThreeDays { get; set; }

        [JsonProperty("weekly")]
        public int? Weekly { get; set; }

        [JsonProperty("monthly")]
        public int? Monthly { get; set; }

        [JsonProperty("twoMonths")]
        public int? TwoMonths { get; set; }

        [JsonProperty("threeMonths")]
        public int? ThreeMonths { get; set; }

        [JsonProperty("sixMonths")]
        public int? SixMonths { get; set; }
    }

    public class RealIpResponse
    {
        public string Ip { get; set; }
    }

    /// <summary>
    /// Has location and name, a different shape from the nested CityInfo with Prefix and Options.
    /// </summary>
    public class CityInfo
    {
        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public class AppProxyMapping
    {
        public string ApplicationPath { get; set; }
        public string ApplicationName { get; set; }
        public string ProxyAddress { get; set; }
        public string ProxyType { get; set; }
        public string ManageType { get; set; }
        public string ProxyIp { get; set; }
    }

    public class BrowserProfileMapping
    {
        public string BrowserName { get; set; }
        public string ProfileName { get; set; }
        public string ProxyAddress { get; set; }
        public string ProxyType { get; set; }
        public string MappingKey { get; set; }
        public string ProxyId { get; set; }
        public string ManageType { get; set; }
        public string ResoureId { get; set; }
        public string ProxyIp { get; set; }
    }

    public class ProxyForwardConfig
    {
        public string ProxyUID { get; set; }
        public int ForwardPort { get; set; }
        public bool IsSystemWide { get; set; }
        public string BrowserProfileKey { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Static and shared by the whole process. Setting one property leaves the other two untouched,
    /// and nothing here clears them, so each keeps its last value until reassigned.
    /// </summary>
    public static class ProxyManager
    {
        public static Proxy CurrentSystemProxy { get; set; }
        public static ManageRoationResidentalProxyModel.ProxyCredential CurrentSystemProxyCredential { get; set; }
        public static ObsaVan.ViewModels.ProxyNoLogin CurrentSystemProxyItem { get; set; }
    }
}
