using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using ObsaVan.Models;
using static ObsaVan.Models.ManageRoationResidentalProxyModel;
using CountryInfo = ObsaVan.Models.ManageRoationResidentalProxyModel.CountryInfo;

namespace ObsaVan.ViewModels
{
    /// <summary>
    /// The detail page's state that needs no WPF: the package, its credentials, the edit popup
    /// and the local files the credentials are kept in.
    /// </summary>
    public partial class ManageRotationResidentalDetaildViewModel
    {
        private readonly ProxyItem _proxy;
        private bool _isSystemProxyEnabled;
        private bool _isChangingIp;
        private string _currentProxyDisplay;
        private List<CountryInfo> _filteredCountries = new List<CountryInfo>();
        private List<CityOption> _availableCities = new List<CityOption>();
        private ProxyCredential _editingProxy;
        private bool _isEditPopupOpen;

        public ManageRotationResidentalDetaildViewModel(ProxyItem proxy)
        {
            _proxy = proxy;
            LastViewModel = this;
            SelectedDomain = DomainManager.GetDefaultDomain();
            // The first Loaded of the page reads the credentials.
            NeedCredentialsReload = true;
        }

        /// <summary>
        /// The detail page the change-login page reads its package from and goes back to.
        /// </summary>
        public static ManageRotationResidentalDetaildViewModel LastViewModel { get; set; }

        public ProxyItem Proxy => _proxy;

        public bool NeedCredentialsReload { get; set; }

        public DomainProfile SelectedDomain { get; set; }

        public string Username { get; set; }
        public string Password { get; set; }

        public ObservableCollection<ProxyCredential> CredentialsList { get; set; } = new ObservableCollection<ProxyCredential>();

        /// <summary>
        /// Same collection as CredentialsList; the name is what change notifications use.
        /// </summary>
        public ObservableCollection<ProxyCredential> Proxies => CredentialsList;

        public bool IsSystemProxyEnabled
        {
            get => _isSystemProxyEnabled;
            set { _isSystemProxyEnabled = value; OnPropertyChanged(); }
        }

        public bool IsChangingIp
        {
            get => _isChangingIp;
            set { _isChangingIp = value; OnPropertyChanged(); }
        }

        public Proxy CurrentSystemProxy { get; set; }
        public ProxyCredential CurrentSystemProxyCredential { get; set; }
        public ProxyNoLogin CurrentSystemProxyItem { get; set; }

        /// <summary>
        /// host:port of the credential that fakes the whole PC, if it is one of this package's.
        /// </summary>
        public string CurrentProxyDisplay
        {
            get => _currentProxyDisplay;
            set { _currentProxyDisplay = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The countries (and their cities) the package can take, from its detail.
        /// </summary>
        public List<CountryInfo> FilteredCountries
        {
            get => _filteredCountries;
            set { _filteredCountries = value; OnPropertyChanged(); }
        }

        public List<CityOption> AvailableCities
        {
            get => _availableCities;
            set { _availableCities = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The credential the edit popup changes (country, city, lifetime) before its IP is changed.
        /// </summary>
        public ProxyCredential EditingProxy
        {
            get => _editingProxy;
            set { _editingProxy = value; OnPropertyChanged(); }
        }

        public bool IsEditPopupOpen
        {
            get => _isEditPopupOpen;
            set { _isEditPopupOpen = value; OnPropertyChanged(); }
        }

        public class ViewLoadedMessage
        {
            public string ViewName { get; set; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void ParseCredentials(ProxyItem item)
        {
            CredentialsList = new ObservableCollection<ProxyCredential>(ManageRoationResidentalProxyViewModel.ParseCredentialList(item));
            OnPropertyChanged(nameof(CredentialsList));
        }

        private ProxyCredential CreateProxyCredential(string credential)
        {
            return ManageRoationResidentalProxyViewModel.NewCredential(credential, _proxy);
        }

        public void ShowEditProxyPopup(ProxyCredential proxy)
        {
            // The cities come first, so the city box finds the credential's city among them.
            UpdateAvailableCities(FilteredCountries?.FirstOrDefault(c => c.Code == proxy?.Country
                || string.Equals(c.Name, proxy?.Country, StringComparison.OrdinalIgnoreCase)));
            EditingProxy = proxy;
            IsEditPopupOpen = true;
        }

        public void CloseEditPopup()
        {
            IsEditPopupOpen = false;
            EditingProxy = null;
        }

        public void UpdateAvailableCities(CountryInfo country)
        {
            AvailableCities = country?.Cities?.Options ?? new List<CityOption>();
        }

        /// <summary>
        /// Minutes the IP is kept, from the leading number of the lifetime ("30", "30 phút"); 0
        /// when there is none.
        /// </summary>
        private static int ParseStickIpFromLifetime(string lifetime)
        {
            string digits = new string((lifetime ?? "").Trim().TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(digits, out int minutes) ? minutes : 0;
        }

        // The folder the change-login page and ProxyItem.LoadSavedCredentialsFromFiles use.
        private static string StorageFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenmeZo");

        /// <summary>
        /// Drops a credential whose IP was changed from the package's saved files and lists, so it
        /// does not come back on the next load.
        /// </summary>
        internal async Task RemoveOldProxyFromStorageFiles(string oldFullCredential)
        {
            foreach (var name in new[] { $"infologin_{_proxy.UId}.json", $"credentials_{_proxy.UId}.json" })
            {
                string path = Path.Combine(StorageFolder, name);
                if (File.Exists(path))
                {
                    var saved = JsonConvert.DeserializeObject<List<string>>(await File.ReadAllTextAsync(path)) ?? new List<string>();
                    saved.RemoveAll(c => c == oldFullCredential);
                    await File.WriteAllTextAsync(path, JsonConvert.SerializeObject(saved, Formatting.Indented));
                }
            }

            _proxy.LoginCredentials?.RemoveAll(c => c == oldFullCredential);
            _proxy.InfoLoginCredentials?.RemoveAll(c => c == oldFullCredential);
            _proxy.Credentials?.RemoveAll(c => c == oldFullCredential);
        }

        internal Task SaveNewInfoLoginCredentialsToFile(List<string> infoLogin)
        {
            return AddToStorageFile($"infologin_{_proxy.UId}.json", infoLogin);
        }

        internal Task SaveNewCredentialsToFile(List<string> credentials)
        {
            return AddToStorageFile($"credentials_{_proxy.UId}.json", credentials);
        }

        private static async Task AddToStorageFile(string name, List<string> credentials)
        {
            Directory.CreateDirectory(StorageFolder);
            string path = Path.Combine(StorageFolder, name);
            var saved = File.Exists(path)
                ? JsonConvert.DeserializeObject<List<string>>(await File.ReadAllTextAsync(path)) ?? new List<string>()
                : new List<string>();
            await File.WriteAllTextAsync(path, JsonConvert.SerializeObject(saved.Union(credentials).ToList(), Formatting.Indented));
        }
    }
}
