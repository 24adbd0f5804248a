/*
 * Holds the session behind the main window and routes every menu command to ShowPage, which swaps
 * the single child of the window's ProxyPages panel. The window must be set through
 * SetCurrentWindow or DashboardProxy before any command runs. Proxy list screens are cached per
 * ProxyType in ProxyScreenViewModel's static dictionary, and the rotating residential list is kept
 * in a static shared instance. DashboardProxy clears both on the first load after a login.
 * LoadUserDataAsync fills Username and Balance from /user/me using AccessToken.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using ObsaVan.Commands;
using ObsaVan.Enum;
using ObsaVan.Models;
using ObsaVan.Services;
using ObsaVan.Views;

namespace ObsaVan.ViewModels
{
    /// <summary>
    /// The logged-in session behind the main window: token, domain, the user's name and balance,
    /// the update notice, and the menu that places each screen into ProxyPages.
    /// </summary>
    public class MainScreenViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// One client is shared by all instances, and the token goes on each request rather than on
        /// the client.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private MainScreen _mainScreen;
        private NoLogin _noLogin;
        private string _username;
        private long _balance;
        private bool _isUpdateAvailable;

        public MainScreenViewModel()
        {
            // The domain gives the API base for user data and update checks; AccessToken stays
            // null until a caller sets it.
            SelectedDomain = DomainManager.GetDefaultDomain();
            ProxyIPv4Command = new RelayCommand<object>(_ => ShowProxyScreen(ProxyType.DatacenterIPv4));
            ProxyIPv6Command = new RelayCommand<object>(_ => ShowProxyScreen(ProxyType.DatacenterIPv6));
            ProxyVietNamResidentialCommand = new RelayCommand<object>(_ => ShowProxyScreen(ProxyType.DatacenterVietNam));
            ProxyStaticResidentialCommand = new RelayCommand<object>(_ => ShowProxyScreen(ProxyType.DatacenterDanCuTinh));
            ProxyRotatingDatacenterCommand = new RelayCommand<object>(_ => ShowProxyScreen(ProxyType.DatacenterProxyXoay));
            ProxyUSACommand = new RelayCommand<object>(_ => ShowProxyScreen(ProxyType.USA));
            ManageRotationResidentialProxyCommand = new RelayCommand<object>(_ => ShowRotationResidentialList());
            NoLoginCommand = new RelayCommand<object>(_ => ShowPage(GetNoLogin()));
            // Purchase pages are built fresh on every click, so their selections and loads start
            // over; only the list screens and NoLogin are reused.
            BuyDatacenterProxyCommand = new RelayCommand<object>(_ => ShowPage(new BuyProxy(new BuyProxyViewModel())));
            BuyStaticResidentialProxyCommand = new RelayCommand<object>(_ => ShowPage(new BuyProxyIPstatic()));
            BuyVietNamResidentialProxyCommand = new RelayCommand<object>(_ => ShowPage(new BuyProxyDanCuVietNam()));
            BuyUSAProxyCommand = new RelayCommand<object>(_ => ShowPage(new BuyProxyUSAView()));
            // The rotating datacenter purchase is the rotating list opened with its product type.
            BuyRotatingDatacenterProxyCommand = new RelayCommand<object>(_ =>
                ShowPage(new ProxyxoayDatacenterUnlimitedBandwidth(BuyProxyType.DatacenterProxyXoay)));
            BuyRotationResidentialProxyCommand = new RelayCommand<object>(_ => ShowPage(new BuyRotationResidentialProxy()));
        }

        public ICommand ProxyIPv4Command { get; }
        public ICommand ProxyIPv6Command { get; }
        public ICommand ProxyVietNamResidentialCommand { get; }
        public ICommand ProxyStaticResidentialCommand { get; }
        public ICommand ProxyRotatingDatacenterCommand { get; }
        public ICommand ProxyUSACommand { get; }
        public ICommand ManageRotationResidentialProxyCommand { get; }
        public ICommand NoLoginCommand { get; }
        public ICommand BuyDatacenterProxyCommand { get; }
        public ICommand BuyStaticResidentialProxyCommand { get; }
        public ICommand BuyVietNamResidentialProxyCommand { get; }
        public ICommand BuyUSAProxyCommand { get; }
        public ICommand BuyRotatingDatacenterProxyCommand { get; }
        public ICommand BuyRotationResidentialProxyCommand { get; }

        public string AccessToken { get; set; }

        public DomainProfile SelectedDomain { get; set; }

        public string Username
        {
            get => _username;
            set { _username = value; OnPropertyChanged(); }
        }

        public long Balance
        {
            get => _balance;
            set { _balance = value; OnPropertyChanged(); }
        }

        public bool IsUpdateAvailable
        {
            get => _isUpdateAvailable;
            set { _isUpdateAvailable = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Only records the window; nothing is shown.
        /// </summary>
        public void SetCurrentWindow(MainScreen window)
        {
            _mainScreen = window;
        }

        /// <summary>
        /// Shows the first screen. On the first load after a login the lists cached under the last
        /// login are dropped and the user's data is read.
        /// </summary>
        public void DashboardProxy(MainScreen window, bool isFirstLoad)
        {
            _mainScreen = window;
            // Clearing the caches on the first load keeps lists built under an earlier login from
            // showing that login's data.
            if (isFirstLoad)
            {
                ProxyScreenViewModel._cachedViewModels.Clear();
                ManageRoationResidentalProxyViewModel.SharedViewModel = null;
                // Not awaited, so the first screen appears while the user data loads.
                _ = LoadUserDataAsync();
            }
            ShowProxyScreen(ProxyType.DatacenterIPv4);
        }

        /// <summary>
        /// Reads the user's name and balance; called at start and after each purchase.
        /// </summary>
        public async Task LoadUserDataAsync()
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, SelectedDomain.ApiBaseUrl + "/user/me");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
                var response = await _httpClient.SendAsync(request);
                // A failed status quietly keeps the previous name and balance.
                if (!response.IsSuccessStatusCode)
                {
                    return;
                }

                var data = JObject.Parse(await response.Content.ReadAsStringAsync())["data"];
                Username = data?["username"]?.ToString();
                // A missing balance becomes 0 rather than keeping the old value.
                Balance = data?["balance"]?.Value<long>() ?? 0;
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException is reported here; other exceptions reach the awaiting
                // caller.
                MessageBox.Show("Không thể tải thông tin tài khoản: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the download address of the newest version.
        /// </summary>
        public async Task ExecuteUpdateVersionCommand()
        {
            var result = await new UpdateService(AccessToken, SelectedDomain).CheckForUpdatesAsync();
            // Nothing happens when there is no update or no download address.
            if (result.HasUpdate && !string.IsNullOrEmpty(result.DownloadUrl))
            {
                // UseShellExecute lets the system open the address with its default handler.
                Process.Start(new ProcessStartInfo { FileName = result.DownloadUrl, UseShellExecute = true });
            }
        }

        /// <summary>
        /// Shows a product's proxy list, reusing its cached view model as the screen's GoBack does.
        /// </summary>
        private void ShowProxyScreen(ProxyType proxyType)
        {
            string key = proxyType.ToString();
            // The key is the enum name, e.g. "DatacenterIPv4"; a cached view model is refreshed
            // with LoadProxies before it is shown again.
            if (!ProxyScreenViewModel._cachedViewModels.TryGetValue(key, out var viewModel))
            {
                viewModel = new ProxyScreenViewModel(proxyType);
                ProxyScreenViewModel._cachedViewModels[key] = viewModel;
            }
            else
            {
                viewModel.LoadProxies();
            }
            ShowPage(new ProxyScreen(viewModel));
        }

        /// <summary>
        /// One rotating residential list for the session, which the detail page shares, so its
        /// forwards stay known; showing it again reloads the packages.
        /// </summary>
        private void ShowRotationResidentialList()
        {
            var viewModel = ManageRoationResidentalProxyViewModel.SharedViewModel;
            if (viewModel == null)
            {
                // Stores the new instance so later visits and the detail page get the same one.
                viewModel = ManageRoationResidentalProxyViewModel.SharedViewModel = new ManageRoationResidentalProxyViewModel();
            }
            else
            {
                // The reload is not awaited, so the page shows at once and fills in when the
                // packages arrive.
                _ = viewModel.LoadProxyListAsync();
            }
            ShowPage(new ManageRoationResidentalProxy(viewModel));
        }

        /// <summary>
        /// One imported-proxy screen for the session, so its forwards survive switching screens; on
        /// exit it stops them and saves the list.
        /// </summary>
        private NoLogin GetNoLogin()
        {
            if (_noLogin == null)
            {
                _noLogin = new NoLogin();
                _noLogin.SetLoginStatus(true);
                // Hooked once, when the instance is created, so the exit handler runs even when
                // that page is not on screen.
                Application.Current.Exit += (s, e) => _noLogin.OnApplicationExit();
            }
            return _noLogin;
        }

        private void ShowPage(UIElement page)
        {
            // Needs _mainScreen to be set first by SetCurrentWindow or DashboardProxy.
            _mainScreen.ProxyPages.Children.Clear();
            _mainScreen.ProxyPages.Children.Add(page);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
