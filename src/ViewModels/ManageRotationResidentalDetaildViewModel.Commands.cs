/*
 * Commands of the detail page for one rotating residential package, each created on first read and
 * then reused. The page owns none of its forwarding records. Each access goes through
 * GetSharedViewModel to the list view model in SharedViewModel, which is created if no list opened
 * the page. Forward ports and saved configurations come from ProxyConfigurationService.Instance,
 * so both pages see the same state and SaveMappingsToFile persists both. LoadProxyCredentials
 * starts the credential and country loads without awaiting them. The checks reuse the list view
 * model's static ping and real-IP methods, and ChoicePort builds a port picker window in code.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using ObsaVan.Commands;
using ObsaVan.Models;
using ObsaVan.Services;
using ObsaVan.Views;
using static ObsaVan.Models.ManageRoationResidentalProxyModel;
using static ObsaVan.ViewModels.ManageRoationResidentalProxyViewModel;

namespace ObsaVan.ViewModels
{
    /// <summary>
    /// One rotating residential package: its credentials, with change of IP, whole-PC (TUN)
    /// faking, a chosen forward port, clearing the system proxy and the change-login page.
    /// </summary>
    public partial class ManageRotationResidentalDetaildViewModel : INotifyPropertyChanged, IProxyViewModel
    {
        /// <summary>
        /// A single-permit lock held per detail view model, so only one caller at a time can hold
        /// it.
        /// </summary>
        private readonly SemaphoreSlim _forwardSystemLock = new SemaphoreSlim(1, 1);
        private Window _currentWindow;
        private ICommand _changeNewIpCommand;
        private ICommand _forwardSystemCommand;
        private ICommand _disableForwardSystemCommand;
        private ICommand _choicePortCommand;
        private ICommand _clearSystemProxyCommand;
        private ICommand _changeLoginInformationCommand;

        /// <summary>
        /// ??= builds the command once, and every later binding read gets the same instance. The
        /// popup closes after ChangeNewIp returns, whatever its outcome, unless it throws.
        /// </summary>
        public ICommand ChangeNewIpCommand => _changeNewIpCommand ??= new RelayCommand<ProxyCredential>(async proxy =>
        {
            await ChangeNewIp(proxy);
            CloseEditPopup();
        });
        public ICommand ForwardSystemCommand => _forwardSystemCommand ??= new RelayCommand<ProxyCredential>(async proxy => await ForwardSystemConnection(proxy));
        public ICommand DisableForwardSystemCommand => _disableForwardSystemCommand ??= new RelayCommand<object>(async _ => await DisableForwardSystem("DisableForwardSystem"));
        public ICommand ChoicePortCommand => _choicePortCommand ??= new RelayCommand<ProxyCredential>(async proxy => await ChoicePort(proxy));
        public ICommand ClearSystemProxyCommand => _clearSystemProxyCommand ??= new RelayCommand<object>(_ => ClearSystemProxy());
        public ICommand ChangeLoginInformationCommand => _changeLoginInformationCommand ??= new RelayCommand<object>(_ => OpenChangeLoginInformation());

        // Forwarding runs in the list view model that opened this page; its records are these.
        private Dictionary<string, string> _proxyForwardMapping => GetSharedViewModel()._proxyForwardMapping;
        private Dictionary<string, Dictionary<string, string>> _proxyProfileForwardMapping => GetSharedViewModel()._proxyProfileForwardMapping;
        private Dictionary<string, string> _appProxyMappings => GetSharedViewModel()._appProxyMappings;
        private Dictionary<string, string> _browserProfileProxyMappings => GetSharedViewModel()._browserProfileProxyMappings;
        private Dictionary<string, TcpListener> _activeListeners => GetSharedViewModel()._activeListeners;
        private Dictionary<string, Socks5ProxyForwarder> _activeForwarders => GetSharedViewModel()._activeForwarders;
        // The forward ports themselves are kept by ProxyConfigurationService.
        private Dictionary<string, string> _temporaryForwardPorts => ProxyConfigurationService.Instance._temporaryForwardPorts;
        private Dictionary<string, ProxyForwardConfigg> _savedProxyConfigurations => ProxyConfigurationService.Instance._savedProxyConfigurations;

        private ManageRoationResidentalProxyViewModel GetSharedViewModel()
        {
            // When no list page opened this one, a new list view model is created and stored. Its
            // constructor reads the mappings from file and starts its own package load.
            return ManageRoationResidentalProxyViewModel.SharedViewModel ??= new ManageRoationResidentalProxyViewModel();
        }

        private string GetAuthToken() => BuyDetailProxyUSAViewModel.GetAuthToken();

        private void SaveMappingsToFile()
        {
            // The list's mappings are written first. Saving the forward configurations is started
            // without awaiting, so its errors are not seen here.
            GetSharedViewModel().SaveMappingsToFile();
            _ = ProxyConfigurationService.Instance.SaveProxyConfigurationsToFile();
        }

        /// <summary>
        /// Rebuilds the credential rows with their forward ports and reads the package's countries.
        /// </summary>
        public void LoadProxyCredentials()
        {
            // Both loads are started without awaiting. A null _proxy passes nulls on, and
            // LoadCountriesAsync returns early for a missing UId.
            _ = LoadProxyCredentialsAsync(_proxy?.InfoLoginCredentials, _proxy?.UId);
            _ = LoadCountriesAsync();
        }

        private async Task LoadCountriesAsync()
        {
            string token = GetAuthToken();
            // Without a token or a package id, FilteredCountries keeps whatever it held.
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(_proxy?.UId))
            {
                return;
            }

            try
            {
                using var httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                var response = await httpClient.GetAsync($"{SelectedDomain.ApiBaseUrl}/proxy/dan-cu-xoay-ip/detail/{_proxy.UId}");
                if (response.IsSuccessStatusCode)
                {
                    var detail = JsonConvert.DeserializeObject<ProxyDetailResponse>(await response.Content.ReadAsStringAsync());
                    // A null detail or null country list becomes an empty list. A failed status or
                    // an exception leaves the previous countries in place.
                    FilteredCountries = detail?.Countries ?? new List<ManageRoationResidentalProxyModel.CountryInfo>();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The credential that fakes the whole PC shows as such.
        /// </summary>
        private void RestoreProxyStates()
        {
            var current = ProxyManager.CurrentSystemProxyCredential;
            // Only credentials whose full string equals the one that fakes the whole PC are
            // marked. The other credentials keep their current state.
            foreach (var credential in CredentialsList.Where(c => c.FullCredential == current?.FullCredential))
            {
                credential.State = "ALL PC";
                credential.IsUsed = true;
            }
            UpdateProxyDisplay();
        }

        private void UpdateProxyDisplay()
        {
            var current = ProxyManager.CurrentSystemProxyCredential;
            CurrentProxyDisplay = current == null ? null : string.Join(":", current.FullCredential.Split(':').Take(2));
        }

        private async Task RemoveOldProxyForwarding(string oldFullCredential, string forwardPort)
        {
            await StopRunningForwarder(oldFullCredential);
        }

        private async Task CheckProxyAll(ProxyCredential proxy, string type)
        {
            // The checks run one after the other, so the real-IP check starts only after the ping
            // has finished.
            await CheckProxyPing(proxy, type);
            await CheckRealIp(proxy);
        }

        private async Task SendChangeNewIpAnalytics(ProxyCredential proxy)
        {
            try
            {
                var eventParams = new Dictionary<string, string>
                {
                    { "event_category", "Change New IP" },
                    { "event_label", "ChangeNewIp" },
                    { "proxy_id", proxy?.UId ?? "unknown" },
                    { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                };
                await new AnalyticsService().SendEventAsync(AnalyticsService.GetClientId(), "Change_New_IP", eventParams.ToDictionary(k => k.Key, v => (object)v.Value));
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Change_New_IP", eventParams);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A window listing the free ports; choosing one forwards the credential on it.
        /// </summary>
        private async Task ChoicePort(ProxyCredential proxy)
        {
            if (proxy == null)
            {
                MessageBox.Show("Vui lòng chọn proxy trước!");
                return;
            }

            // The port scan runs on the thread pool so the UI thread stays free. The window is
            // built after the await, back on the caller's context.
            var availablePorts = await Task.Run(() => GetSharedViewModel().FindAvailablePorts());
            var portSelectionWindow = new Window
            {
                Title = "Chọn Port",
                Width = 300,
                Height = 450,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            var searchBox = new TextBox { Margin = new Thickness(10), Text = "Tìm kiếm port..." };
            var listBox = new ListBox { Height = 300, Margin = new Thickness(10) };
            var selectButton = new Button { Content = "Chọn", Margin = new Thickness(10), Width = 100 };

            searchBox.GotFocus += ProxyPortSearchBox_GotFocus;
            searchBox.LostFocus += ProxyPortSearchBox_LostFocus;
            searchBox.TextChanged += (sender, e) => ProxyPortSearchBox_TextChanged(searchBox, listBox, availablePorts);
            // The click handler receives the credential, the list box and the window it needs to
            // act on the chosen port.
            selectButton.Click += (sender, e) => OnProxyPortItemClick(sender, e, proxy, listBox, portSelectionWindow);
            // Called once before the window opens, so the list is filled with every free port
            // before any typing.
            ProxyPortSearchBox_TextChanged(searchBox, listBox, availablePorts);

            var stackPanel = new StackPanel();
            stackPanel.Children.Add(searchBox);
            stackPanel.Children.Add(listBox);
            stackPanel.Children.Add(selectButton);
            portSelectionWindow.Content = stackPanel;
            // ShowDialog blocks until the window closes, and only then does the ChoicePort task
            // complete.
            portSelectionWindow.ShowDialog();
        }

        private void OpenChangeLoginInformation()
        {
            var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
            if (mainWindow == null)
            {
                return;
            }

            // The page reads this view model's package and comes back to it.
            LastViewModel = this;
            // The current page is removed and the change-login page takes its place in the main
            // window.
            mainWindow.ProxyPages.Children.Clear();
            mainWindow.ProxyPages.Children.Add(new Changelogininformation());
        }
    }
}
