using System.Collections.ObjectModel;
using System.IO;
using System.Net.Sockets;
using Newtonsoft.Json;
using static ObsaVan.Models.ManageRoationResidentalProxyModel;

namespace ObsaVan.ViewModels
{
    /// <summary>
    /// The list screen's state that needs no WPF: the packages, the credentials of the selected
    /// package, the forwarding records and the application / browser mappings with their file.
    /// </summary>
    public partial class ManageRoationResidentalProxyViewModel
    {
        public ObservableCollection<ProxyItem> ProxyList { get; } = new ObservableCollection<ProxyItem>();

        public ObservableCollection<ProxyCredential> CredentialsList { get; set; } = new ObservableCollection<ProxyCredential>();

        /// <summary>
        /// Same collection as CredentialsList; the name is what change notifications use.
        /// </summary>
        public ObservableCollection<ProxyCredential> Proxies => CredentialsList;

        public string Username { get; set; }
        public string Password { get; set; }

        public List<int> AvailablePorts { get; set; } = new List<int>();

        // Forwarding state per FullCredential, read by the list view and the detail page.
        internal Dictionary<string, (string SelectedOption, string FinalState)> _forwardedProxyStates = new Dictionary<string, (string SelectedOption, string FinalState)>();

        // Upstream "ip:port" → local HTTP listener.
        internal Dictionary<string, TcpListener> _activeListeners = new Dictionary<string, TcpListener>();
        // FullCredential → local port.
        internal Dictionary<string, string> _proxyForwardMapping = new Dictionary<string, string>();
        // FullCredential → browser profile key → local port.
        internal Dictionary<string, Dictionary<string, string>> _proxyProfileForwardMapping = new Dictionary<string, Dictionary<string, string>>();
        // Application path → "127.0.0.1:port|TYPE|FullCredential".
        internal Dictionary<string, string> _appProxyMappings = new Dictionary<string, string>();
        // "Browser|profile" → "127.0.0.1:port|TYPE|FullCredential".
        internal Dictionary<string, string> _browserProfileProxyMappings = new Dictionary<string, string>();

        public void UpdateForwardedProxyState(string fullCredential, string selectedOption, string finalState)
        {
            _forwardedProxyStates[fullCredential] = (selectedOption, finalState);
        }

        /// <summary>
        /// Fills CredentialsList with the credentials of the package.
        /// </summary>
        public void ParseCredentials(ProxyItem item)
        {
            CredentialsList.Clear();
            foreach (var credential in ParseCredentialList(item))
            {
                CredentialsList.Add(credential);
            }
        }

        /// <summary>
        /// One row per distinct credential of the package ("host:port:user:pass", the password may
        /// hold ':'), from its login, info-login and credential lists in that order.
        /// </summary>
        internal static List<ProxyCredential> ParseCredentialList(ProxyItem item)
        {
            if (item == null)
            {
                return new List<ProxyCredential>();
            }

            return (item.LoginCredentials ?? new List<string>())
                .Concat(item.InfoLoginCredentials ?? new List<string>())
                .Concat(item.Credentials ?? new List<string>())
                .Where(credential => !string.IsNullOrWhiteSpace(credential))
                .Select(credential => credential.Trim())
                .Distinct()
                .Select(credential => NewCredential(credential, item))
                .ToList();
        }

        internal static ProxyCredential NewCredential(string credential, ProxyItem item)
        {
            return new ProxyCredential
            {
                FullCredential = credential,
                Ip = credential.Split(':')[0],
                UId = item?.UId,
                ResourceId = item?.ResourceId,
                Country = item?.Country,
                Type = "HTTP",
                State = "Free"
            };
        }

        private static string MappingsFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ObsaVan", "residential_proxy_mappings.json");

        /// <summary>
        /// Writes the application and browser mappings; errors reach the caller.
        /// </summary>
        internal void SaveMappingsToFile()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MappingsFilePath));
            var mappings = new Dictionary<string, Dictionary<string, string>>
            {
                ["AppProxyMappings"] = _appProxyMappings,
                ["BrowserProfileProxyMappings"] = _browserProfileProxyMappings
            };
            File.WriteAllText(MappingsFilePath, JsonConvert.SerializeObject(mappings, Formatting.Indented));
        }

        /// <summary>
        /// Reads the mappings saved by SaveMappingsToFile; a missing or unreadable file leaves them
        /// empty.
        /// </summary>
        internal void LoadMappingsFromFile()
        {
            try
            {
                if (!File.Exists(MappingsFilePath))
                {
                    return;
                }

                var mappings = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(MappingsFilePath));
                if (mappings != null && mappings.TryGetValue("AppProxyMappings", out var apps) && apps != null)
                {
                    _appProxyMappings = apps;
                }
                if (mappings != null && mappings.TryGetValue("BrowserProfileProxyMappings", out var browsers) && browsers != null)
                {
                    _browserProfileProxyMappings = browsers;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
