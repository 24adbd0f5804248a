/*
 * Keeps, for each proxy credential string, the local forward port assigned to it. Both maps live
 * on one shared, lazily created instance. Saved configurations are written as indented JSON to a
 * file under the application-data folder and read back from it. Temporary ports stay in memory;
 * the file write covers only the saved map. Save, load and remove methods update the maps and the
 * file and copy ports onto ProxyCredential objects. They also raise PropertyChanged with the
 * dictionary field names. Exceptions in loading, saving and removing are caught and dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ObsaVan.Models;
using static ObsaVan.Models.ManageRoationResidentalProxyModel;

namespace ObsaVan.Services
{
    public class ProxyConfigurationService : INotifyPropertyChanged
    {
        private static ProxyConfigurationService _instance;
        /// <summary>
        /// Keyed by ProxyCredential.FullCredential; this is the only map serialized to the JSON
        /// file.
        /// </summary>
        internal Dictionary<string, ProxyForwardConfigg> _savedProxyConfigurations;
        /// <summary>
        /// Also keyed by FullCredential; values are port strings and can be null after a temporary
        /// save without a port.
        /// </summary>
        internal Dictionary<string, string> _temporaryForwardPorts;

        /// <summary>
        /// Creates the instance on first read and returns the same one afterwards.
        /// </summary>
        public static ProxyConfigurationService Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new ProxyConfigurationService();
                return _instance;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private ProxyConfigurationService(){
            _savedProxyConfigurations = new Dictionary<string, ProxyForwardConfigg>();
            _temporaryForwardPorts = new Dictionary<string, string>();
        }

        /// <summary>
        /// Stores the config under FullCredential, replacing any earlier entry, and rewrites the
        /// whole file. It then mirrors the port into the temporary map and onto the proxy object,
        /// so that GetForwardPort and bound views see it. A null proxy does nothing.
        /// </summary>
        public async Task SaveProxyConfiguration(ProxyCredential proxy, int localPort, string browserProfileKey = null, bool isSystemWide = false)
        {
            if (proxy == null) return;

            var config = new ProxyForwardConfigg
            {
                FullCredential = proxy.FullCredential,
                ForwardPort = localPort,
                IsSystemWide = isSystemWide,
                BrowserProfileKey = browserProfileKey
            };

            _savedProxyConfigurations[proxy.FullCredential] = config;
            await SaveProxyConfigurationsToFile();

            // Update temporary port tracking
            _temporaryForwardPorts[proxy.FullCredential] = localPort.ToString();
            proxy.ForwardPort = localPort.ToString();
            OnPropertyChanged(nameof(_temporaryForwardPorts));
        }
        /// <summary>
        /// Changes memory only: the port goes into the temporary map and onto the proxy, and a null
        /// localPort stores null.
        /// </summary>
        public async Task SaveProxyTemporaryConfiguration(ProxyCredential proxy, int? localPort, string browserProfileKey = null, bool isSystemWide = false)
        {
            if (proxy == null) return;

            // Initialize if null
            if (_temporaryForwardPorts == null)
            {
                _temporaryForwardPorts = new Dictionary<string, string>();
            }

            // Set the value for the key
            _temporaryForwardPorts[proxy.FullCredential] = localPort?.ToString();

            // Update the proxy object directly
            proxy.ForwardPort = localPort?.ToString();

            OnPropertyChanged(nameof(_temporaryForwardPorts));
        }

        /// <summary>
        /// Copies each known temporary port onto its matching credential, and marks it used when
        /// the port is non-empty; credentials without an entry are left unchanged. Then it replaces
        /// the saved map with the file contents, or an empty map when the file holds JSON null. A
        /// missing file leaves the saved map as it is.
        /// </summary>
        public async Task LoadSavedProxyTemporaryConfigurations(List<ProxyCredential> credentialsList)
        {
            try
            {
                if (_temporaryForwardPorts == null)
                {
                    _temporaryForwardPorts = new Dictionary<string, string>();
                }

                foreach (var credential in credentialsList)
                {
                    if (_temporaryForwardPorts.ContainsKey(credential.FullCredential))
                    {
                        credential.ForwardPort = _temporaryForwardPorts[credential.FullCredential];
                        credential.IsUsed = !string.IsNullOrEmpty(credential.ForwardPort);
                    }
                }

                var filePath = Path.Combine(
                   Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                   "ObsaVan", "proxy_configurationss.json");

                if (File.Exists(filePath))
                {
                    var json = await File.ReadAllTextAsync(filePath);
                    _savedProxyConfigurations = JsonConvert.DeserializeObject<Dictionary<string, ProxyForwardConfigg>>(json)
                        ?? new Dictionary<string, ProxyForwardConfigg>();
                }

                OnPropertyChanged(nameof(_temporaryForwardPorts));
            }
            catch (Exception ex)
            {
                // Error loading saved proxy configurations
            }
        }

        /// <summary>
        /// Returns null both when the credential has no entry and when its stored port is null.
        /// </summary>
        public string GetForwardPort(string fullCredential)
        {
            if (_temporaryForwardPorts == null || !_temporaryForwardPorts.ContainsKey(fullCredential))
                return null;

            return _temporaryForwardPorts[fullCredential];
        }

        /// <summary>
        /// Serializes only the saved map and replaces the whole file each time; CreateDirectory
        /// does nothing when the folder already exists.
        /// </summary>
        public async Task SaveProxyConfigurationsToFile()
        {
            try
            {
                var filePath = Path.Combine(
                   Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                   "ObsaVan", "proxy_configurationss.json");

                // Ensure directory exists
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                var json = JsonConvert.SerializeObject(_savedProxyConfigurations, Formatting.Indented);
                await File.WriteAllTextAsync(filePath, json);
            }
            catch (Exception ex)
            {
                // Error saving proxy configurations
            }
        }

        /// <summary>
        /// Removes the credential from both maps, then rewrites the file even when nothing was
        /// removed.
        /// </summary>
        public async Task RemoveProxyConfiguration(string fullCredential)
        {
            try
            {
                if (string.IsNullOrEmpty(fullCredential))
                    return;

                // Remove from saved configurations
                if (_savedProxyConfigurations.ContainsKey(fullCredential))
                {
                    _savedProxyConfigurations.Remove(fullCredential);
                }

                // Remove from temporary configurations
                if (_temporaryForwardPorts != null && _temporaryForwardPorts.ContainsKey(fullCredential))
                {
                    _temporaryForwardPorts.Remove(fullCredential);
                }

                // Save changes to file
                await SaveProxyConfigurationsToFile();

                OnPropertyChanged(nameof(_temporaryForwardPorts));
                OnPropertyChanged(nameof(_savedProxyConfigurations));
            }
            catch (Exception ex)
            {
                // Error removing proxy configuration
            }
        }

        public async Task RemoveProxyConfiguration(ProxyCredential proxy)
        {
            if (proxy == null) return;
            await RemoveProxyConfiguration(proxy.FullCredential);
        }

        public async Task RemoveAllProxyConfigurations()
        {
            try
            {
                _savedProxyConfigurations.Clear();
                _temporaryForwardPorts?.Clear();

                await SaveProxyConfigurationsToFile();

                OnPropertyChanged(nameof(_temporaryForwardPorts));
                OnPropertyChanged(nameof(_savedProxyConfigurations));
            }
            catch (Exception ex)
            {
                // Error removing all proxy configurations
            }
        }

        /// <summary>
        /// Removes every key in either map that contains pattern as a case-sensitive ordinal
        /// substring; a host string as pattern removes all credentials containing it. Keys are
        /// gathered first because removing from a Dictionary while enumerating its Keys throws.
        /// </summary>
        public async Task RemoveProxyConfigurationsByPattern(string pattern)
        {
            try
            {
                if (string.IsNullOrEmpty(pattern))
                    return;

                var keysToRemove = new List<string>();

                // Find matching keys in saved configurations
                foreach (var key in _savedProxyConfigurations.Keys)
                {
                    if (key.Contains(pattern))
                    {
                        keysToRemove.Add(key);
                    }
                }

                // Remove matching saved configurations
                foreach (var key in keysToRemove)
                {
                    _savedProxyConfigurations.Remove(key);
                }

                // Clear the list and find matching keys in temporary configurations
                keysToRemove.Clear();
                if (_temporaryForwardPorts != null)
                {
                    foreach (var key in _temporaryForwardPorts.Keys)
                    {
                        if (key.Contains(pattern))
                        {
                            keysToRemove.Add(key);
                        }
                    }

                    // Remove matching temporary configurations
                    foreach (var key in keysToRemove)
                    {
                        _temporaryForwardPorts.Remove(key);
                    }
                }

                await SaveProxyConfigurationsToFile();

                OnPropertyChanged(nameof(_temporaryForwardPorts));
                OnPropertyChanged(nameof(_savedProxyConfigurations));
            }
            catch (Exception ex)
            {
                // Error removing proxy configurations by pattern
            }
        }

        /// <summary>
        /// True when the credential is in either map, even if its temporary port is null.
        /// </summary>
        public bool HasProxyConfiguration(string fullCredential)
        {
            if (string.IsNullOrEmpty(fullCredential))
                return false;

            return _savedProxyConfigurations.ContainsKey(fullCredential) ||
                   (_temporaryForwardPorts != null && _temporaryForwardPorts.ContainsKey(fullCredential));
        }

        /// <summary>
        /// Looks only at the saved map, so a credential with only a temporary port gives null.
        /// </summary>
        public ProxyForwardConfigg GetProxyConfiguration(string fullCredential)
        {
            if (string.IsNullOrEmpty(fullCredential))
                return null;

            _savedProxyConfigurations.TryGetValue(fullCredential, out var config);
            return config;
        }

        /// <summary>
        /// Listeners receive the dictionary field names as property names.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
