/*
 * Defines the data shapes for a rotating residential proxy service, all nested in one container
 * class. Most are response wrappers a JSON deserializer fills; ProxyItem and ProxyCredential are
 * bindable per-proxy objects that raise PropertyChanged. In both, setting ForwardPort also
 * rewrites State unless State is "ALL PC". ProxyItem keeps a rolling list of login info. It can
 * merge earlier lists from JSON files under local application data, and it saves or reloads that
 * list in a ProxyCredentials folder beside the executable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObsaVan.Models
{
    /// <summary>
    /// Nested types win name lookup inside this class, so CountryInfo and CityInfo used here mean
    /// the nested versions, not the same-named top-level classes in this namespace.
    /// </summary>
    public class ManageRoationResidentalProxyModel
    {
        // Model cho response từ API
        public class ProxyResponse
        {
            public string Status { get; set; }
            public int StatusCode { get; set; }
            public string Message { get; set; }
            public List<ProxyItem> Proxies { get; set; }
        }

        /// <summary>
        /// Only State, ForwardPort and IsUsed raise PropertyChanged; changes to the other
        /// auto-properties reach no binding until it re-reads them.
        /// </summary>
        public class ProxyItem : System.ComponentModel.INotifyPropertyChanged
        {
            private string _state;
            private string _forwardPort;
            private bool _isUsed;

            public string UId { get; set; }
            public string ResourceId { get; set; }
            public string FullCredential { get; set; }
            public string HostIp { get; set; }
            public string PortHttp { get; set; }
            public string PortSocks5 { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            /// <summary>
            /// Typed as object, so it holds whatever the JSON deserializer produces for that token,
            /// and readers must check its runtime type; ProxyInfo uses double? for the same fields.
            /// </summary>
            public object OrderBandwidth { get; set; }
            public object UsedBandwidth { get; set; }
            public object RemainingBandwidth { get; set; }
            /// <summary>
            /// Unlike the two lists below, this one has no initializer and stays null unless
            /// assigned.
            /// </summary>
            public List<string> LoginCredentials { get; set; }
            /// <summary>
            /// Starts empty so AddInfoLogin can call Add directly; a deserializer or
            /// LoadInfoLoginFromFile may replace the instance.
            /// </summary>
            public List<string> InfoLoginCredentials { get; set; } = new();
            public List<string> Credentials { get; set; } = new();
            public DateTime CreatedAt { get; set; }
            public string DateEnd { get; set; }
            public int Price { get; set; }
            public string Note { get; set; }
            public string Country { get; set; }

            public string State
            {
                get => _state;
                set { _state = value; OnPropertyChanged("State"); }
            }

            public string ForwardPort
            {
                get => _forwardPort;
                set
                {
                    _forwardPort = value;
                    OnPropertyChanged("ForwardPort");

                    // "ALL PC" is sticky: once set, port changes leave it alone. Otherwise "8080"
                    // gives "Only Port", while null, "" or "N/A" give "Free". State is assigned
                    // after ForwardPort's own notification, so listeners see ForwardPort change
                    // first.
                    if (State != "ALL PC")
                    {
                        State = !string.IsNullOrEmpty(_forwardPort) && _forwardPort != "N/A"
                            ? "Only Port" : "Free";
                    }
                }
            }

            public bool IsUsed
            {
                get => _isUsed;
                set { _isUsed = value; OnPropertyChanged("IsUsed"); }
            }

            /// <summary>
            /// Keeps a rolling window of the newest entries by appending at the end and dropping
            /// index 0 once the count passes 100. With 100 entries, a 101st removes the oldest. It
            /// drops one item per call, so a list already above 100 keeps its size.
            /// </summary>
            public void AddInfoLogin(string infoLogin)
            {
                InfoLoginCredentials.Add(infoLogin);
                if (InfoLoginCredentials.Count > 100)
                {
                    InfoLoginCredentials.RemoveAt(0);
                }
            }

            /// <summary>
            /// Merges three optional per-UId files from a fixed subfolder of local application
            /// data: an info-login list, a credential list, and a serialized ProxyItem from which
            /// only Country is taken. A missing file or an empty or null list leaves that property
            /// as is. Any exception ends the method silently, keeping what was already merged and
            /// skipping the rest.
            /// </summary>
            public async System.Threading.Tasks.Task LoadSavedCredentialsFromFiles()
            {
                try
                {
                    var appDataPath = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "FenmeZo");

                    // UId is interpolated directly, so a null UId yields "infologin_.json".
                    var infoLoginFile = System.IO.Path.Combine(appDataPath, $"infologin_{UId}.json");
                    if (System.IO.File.Exists(infoLoginFile))
                    {
                        var content = await System.IO.File.ReadAllTextAsync(infoLoginFile);
                        var savedInfoLogins = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(content);

                        if (savedInfoLogins != null && savedInfoLogins.Any())
                        {
                            // Union keeps current entries first, appends saved ones not yet
                            // present, and drops duplicates. With current ["a","b"] and saved
                            // ["b","c"], the result is ["a","b","c"]. No 100-entry cap is applied,
                            // and a null current list takes the saved list as is.
                            InfoLoginCredentials = InfoLoginCredentials?.Union(savedInfoLogins).ToList() ?? savedInfoLogins;
                        }
                    }

                    var credentialsFile = System.IO.Path.Combine(appDataPath, $"credentials_{UId}.json");
                    if (System.IO.File.Exists(credentialsFile))
                    {
                        var content = await System.IO.File.ReadAllTextAsync(credentialsFile);
                        var savedCredentials = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(content);

                        if (savedCredentials != null && savedCredentials.Any())
                        {
                            Credentials = Credentials?.Union(savedCredentials).ToList() ?? savedCredentials;
                        }
                    }

                    var masterFile = System.IO.Path.Combine(appDataPath, $"proxy_master_{UId}.json");
                    if (System.IO.File.Exists(masterFile))
                    {
                        var content = await System.IO.File.ReadAllTextAsync(masterFile);
                        // Deserializing a whole ProxyItem runs its setters, including the
                        // ForwardPort-to-State rule, on this temporary object only.
                        var masterProxy = Newtonsoft.Json.JsonConvert.DeserializeObject<ProxyItem>(content);

                        if (masterProxy != null)
                        {
                            // A null saved Country keeps the current value.
                            this.Country = masterProxy.Country ?? this.Country;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Writes InfoLoginCredentials as a JSON array, creating the folder if needed and
            /// overwriting any file with that name. Any failure is swallowed, so the caller cannot
            /// tell whether the write happened.
            /// </summary>
            public void SaveInfoLoginToFile(string fileName)
            {
                try
                {
                    var folder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProxyCredentials");
                    System.IO.Directory.CreateDirectory(folder);
                    var filePath = System.IO.Path.Combine(folder, fileName);
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(InfoLoginCredentials);
                    System.IO.File.WriteAllText(filePath, json);
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Reads the list SaveInfoLoginToFile wrote under the same fileName. It replaces the
            /// list rather than merging, then trims from the front to the newest 100; for example,
            /// 130 saved entries lose the first 30. A missing file or a JSON null leaves the list
            /// untouched, but any exception, such as malformed JSON, resets it to empty.
            /// </summary>
            public void LoadInfoLoginFromFile(string fileName)
            {
                try
                {
                    var filePath = System.IO.Path.Combine(
                        System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProxyCredentials"),
                        fileName);
                    if (System.IO.File.Exists(filePath))
                    {
                        var savedInfoLogins = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(System.IO.File.ReadAllText(filePath));
                        if (savedInfoLogins != null)
                        {
                            InfoLoginCredentials = savedInfoLogins;
                            while (InfoLoginCredentials.Count > 100)
                            {
                                InfoLoginCredentials.RemoveAt(0);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    InfoLoginCredentials = new List<string>();
                }
            }
        }

        // Model xử lý proxy
        public class ProxyDetailResponse
        {
            public string Status { get; set; }
            public int StatusCode { get; set; }
            public string Message { get; set; }
            public double? PercentUsed { get; set; }
            public ProxyInfo Proxy { get; set; }
            public List<CountryInfo> Countries { get; set; }
        }

        /// <summary>
        /// Bandwidth values are double?, so a missing or null value stays null instead of becoming
        /// 0.
        /// </summary>
        public class ProxyInfo
        {
            public string UId { get; set; }
            public string ResourceId { get; set; }
            public string PlanCode { get; set; }
            public string IpHostname { get; set; }
            public string PortHttp { get; set; }
            public string PortSocks5 { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public double? OrderBandwidth { get; set; }
            public double? UsedBandwidth { get; set; }
            public double? RemainingBandwidth { get; set; }
            public List<string> LoginCredentials { get; set; }
            public List<string> AdditionalCredentials { get; set; }
            public List<string> Whitelists { get; set; }
            public string Note { get; set; }
            public int Price { get; set; }
            public DateTime CreatedAt { get; set; }
            public string DateEnd { get; set; }
        }

        public class CountryInfo
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public string FlagUrl => $"pack://application:,,,/flags/{Code}.svg";
            public string PrefixCountry { get; set; }
            /// <summary>
            /// Holds one CityInfo, a prefix plus an option list, not a list of cities.
            /// </summary>
            public CityInfo Cities { get; set; }
        }

        public class CityInfo
        {
            public string Prefix { get; set; }
            public List<CityOption> Options { get; set; } = new List<CityOption>();
        }

        public class CityOption
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public string PrefixCity { get; set; }
        }

        public class ChangeProxyResponse
        {
            public string Status { get; set; }
            public string Action { get; set; }
            public string Message { get; set; }
            public List<string> InfoLogin { get; set; }
            public List<string> Credentials { get; set; }
            /// <summary>
            /// Reuses ProxyItem, so deserializing this response also applies the
            /// ForwardPort-to-State rule.
            /// </summary>
            public ProxyItem Proxy { get; set; }
        }

        /// <summary>
        /// Each notifying setter raises PropertyChanged even when the value is unchanged; the
        /// auto-properties from FullCredential to Type raise nothing.
        /// </summary>
        public class ProxyCredential : System.ComponentModel.INotifyPropertyChanged, IProxy
        {
            private bool _isUsed;
            private string _ping;
            private bool _isPingChecked;
            private string _realIp;
            private bool _isRealIpChecked;
            private string _uId;
            private string _state;
            private string _forwardPort;

            public string FullCredential { get; set; }
            public string ResourceId { get; set; }
            public bool IsCurrentProxy { get; set; }
            public string Ip { get; set; }
            public string Country { get; set; }
            public string City { get; set; }
            public string Lifetime { get; set; }
            public string Session { get; set; }
            public string Streaming { get; set; }
            public string Type { get; set; }

            public bool IsUsed
            {
                get => _isUsed;
                set
                {
                    _isUsed = value;
                    OnPropertyChanged(nameof(IsUsed));
                }
            }

            public string Ping
            {
                get => _ping;
                set
                {
                    _ping = value;
                    OnPropertyChanged(nameof(Ping));
                }
            }

            public bool IsPingChecked
            {
                get => _isPingChecked;
                set
                {
                    _isPingChecked = value;
                    OnPropertyChanged(nameof(IsPingChecked));
                }
            }

            public string RealIp
            {
                get => _realIp;
                set
                {
                    _realIp = value;
                    OnPropertyChanged(nameof(RealIp));
                }
            }

            public bool IsRealIpChecked
            {
                get => _isRealIpChecked;
                set
                {
                    _isRealIpChecked = value;
                    OnPropertyChanged(nameof(IsRealIpChecked));
                }
            }

            public string UId
            {
                get => _uId;
                set
                {
                    _uId = value;
                    OnPropertyChanged(nameof(UId));
                }
            }

            public string ForwardPort
            {
                get => _forwardPort;
                set
                {
                    _forwardPort = value;
                    OnPropertyChanged(nameof(ForwardPort));

                    // Same rule as ProxyItem.ForwardPort: "ALL PC" stays, otherwise the port
                    // chooses "Only Port" or "Free".
                    if (State != "ALL PC")
                    {
                        State = !string.IsNullOrEmpty(_forwardPort) && _forwardPort != "N/A"
                            ? "Only Port" : "Free";
                    }
                }
            }

            public string State
            {
                get => _state;
                set
                {
                    _state = value;
                    OnPropertyChanged(nameof(State));
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Get-only properties set once in the constructor, so a receiver gets FullCredential,
        /// ForwardPort, State and IsUsed as one fixed set.
        /// </summary>
        public class ProxyCredentialUpdatedMessage
        {
            public string FullCredential { get; }
            public string ForwardPort { get; }
            public string State { get; }
            public bool IsUsed { get; }

            public ProxyCredentialUpdatedMessage(string fullCredential, string forwardPort, string state, bool isUsed)
            {
                FullCredential = fullCredential;
                ForwardPort = forwardPort;
                State = state;
                IsUsed = isUsed;
            }
        }

        /// <summary>
        /// Differs from the top-level ProxyForwardConfig only by adding FullCredential; ForwardPort
        /// is an int here, while the bindable types keep it as a string.
        /// </summary>
        public class ProxyForwardConfigg
        {
            public string FullCredential { get; set; }
            public string ProxyUID { get; set; }
            public int ForwardPort { get; set; }
            public bool IsSystemWide { get; set; }
            public string BrowserProfileKey { get; set; }
            public DateTime CreatedAt { get; set; }
        }

        /// <summary>
        /// Like the top-level AppProxyMapping, without ManageType and ProxyIp.
        /// </summary>
        public class AppProxyMappingg
        {
            public string ApplicationPath { get; set; }
            public string ApplicationName { get; set; }
            public string ProxyAddress { get; set; }
            public string ProxyType { get; set; }
        }

        /// <summary>
        /// Like the top-level BrowserProfileMapping, without ManageType, ResoureId and ProxyIp.
        /// </summary>
        public class BrowserProfileMappingg
        {
            public string BrowserName { get; set; }
            public string ProfileName { get; set; }
            public string ProxyAddress { get; set; }
            public string ProxyType { get; set; }
            public string MappingKey { get; set; }
            public string ProxyId { get; set; }
        }
    }
}
