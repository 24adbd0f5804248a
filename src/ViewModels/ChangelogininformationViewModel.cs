/*
 * Drives the page that changes a rotating residential proxy's login settings. It takes the proxy
 * from the detail page's last view model and lets the user pick country, city, protocol, quantity
 * and an IP-stick time whose form depends on the proxy price. It then posts a changeInfoLogin
 * action to the selected domain's API. On a success status the returned credentials are merged
 * into the proxy, written to JSON files under LocalApplicationData, copied into the detail and
 * proxy list view models and reported to analytics, and then the detail view is rebuilt. The price
 * boundaries 115000 and 159000 are used by PriceTier, UpdateDefaultValuesBasedOnPrice and
 * CalculateStickIpInMinutes, so a boundary change has to be made in all three.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using ObsaVan.Commands;
using ObsaVan.Models;
using static ObsaVan.Models.ManageRoationResidentalProxyModel;
using CountryInfo = ObsaVan.Models.ManageRoationResidentalProxyModel.CountryInfo;
using ObsaVan.Views;

namespace ObsaVan.ViewModels
{
    public class ChangelogininformationViewModel : INotifyPropertyChanged
    {
        private CountryInfo _selectedCountry;
        private DomainProfile _selectedDomain;
        private ProxyItem _proxy;
        private List<CityOption> _filteredCities;
        private CityOption _selectedCity;
        private string _selectedProtocol = "HTTP";
        private int _quantity = 1;
        private int _rotationTypeIndex = 0;
        private bool _isAutoChangeIp = true;
        private bool _isChangeIpAfter = false;
        private string _professionalChangeIpMinutes = "1";
        private string _premiumChangeIpTime = "1";
        /// <summary>
        /// Index 1 into TimeUnits, which ConvertTimeToMinutes treats as minutes, so the typed
        /// numbers count as minutes until the user picks another unit.
        /// </summary>
        private int _professionalTimeUnitIndex = 1;
        private int _premiumTimeUnitIndex = 1;

        private readonly HttpClient _httpClient;

        public CountryInfo SelectedCountry
        {
            get => _selectedCountry;
            set
            {
                // Changing the country swaps FilteredCities to that country's options (null when
                // it has none) and clears SelectedCity. This keeps a city from the previous
                // country from being sent with the new country code. FlagUrl is raised because it
                // is read from the country.
                if (_selectedCountry != value)
                {
                    _selectedCountry = value;
                    OnPropertyChanged("SelectedCountry");
                    OnPropertyChanged("FlagUrl");
                    FilteredCities = value?.Cities?.Options;
                    SelectedCity = null;
                }
            }
        }

        public string FlagUrl => SelectedCountry?.FlagUrl;

        /// <summary>
        /// The countries of the package, as the detail page read them.
        /// </summary>
        public List<CountryInfo> AvailableCountries => ManageRotationResidentalDetaildViewModel.LastViewModel?.FilteredCountries;

        public CityOption SelectedCity
        {
            get => _selectedCity;
            set
            {
                _selectedCity = value;
                OnPropertyChanged("SelectedCity");
            }
        }

        /// <summary>
        /// 0 up to 115000 VND, 1 up to 159000, 2 above: which stick-time choice the page shows.
        /// </summary>
        public int PriceTier => Proxy == null || Proxy.Price <= 115000 ? 0 : Proxy.Price <= 159000 ? 1 : 2;

        public ObservableCollection<DomainProfile> AvailableDomains { get; }

        public DomainProfile SelectedDomain
        {
            get => _selectedDomain;
            set
            {
                _selectedDomain = value;
                OnPropertyChanged();
            }
        }

        public ProxyItem Proxy
        {
            get => _proxy;
            set
            {
                // Assigning a proxy reapplies the price-based defaults, so a middle-tier price
                // turns the professional time box into "3".
                _proxy = value;
                OnPropertyChanged("Proxy");
                UpdateDefaultValuesBasedOnPrice();
            }
        }

        public List<CityOption> FilteredCities
        {
            get => _filteredCities;
            set
            {
                _filteredCities = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The chosen entry is upper-cased before sending, so these strings go out unchanged.
        /// </summary>
        public List<string> ProtocolOptions { get; } = new List<string> { "HTTP", "SOCKS5" };

        public string SelectedProtocol
        {
            get => _selectedProtocol;
            set
            {
                _selectedProtocol = value;
                OnPropertyChanged();
            }
        }

        public int Quantity
        {
            get => _quantity;
            set
            {
                if (_quantity != value)
                {
                    _quantity = value;
                    OnPropertyChanged("Quantity");
                }
            }
        }

        public int RotationTypeIndex
        {
            get => _rotationTypeIndex;
            set
            {
                _rotationTypeIndex = value;
                OnPropertyChanged();
            }
        }

        public bool IsAutoChangeIp
        {
            get => _isAutoChangeIp;
            set
            {
                _isAutoChangeIp = value;
                OnPropertyChanged();
            }
        }

        public bool IsChangeIpAfter
        {
            get => _isChangeIpAfter;
            set
            {
                _isChangeIpAfter = value;
                OnPropertyChanged();
            }
        }

        public string ProfessionalChangeIpMinutes
        {
            get => _professionalChangeIpMinutes;
            set
            {
                _professionalChangeIpMinutes = value;
                OnPropertyChanged();
            }
        }

        public string PremiumChangeIpTime
        {
            get => _premiumChangeIpTime;
            set
            {
                _premiumChangeIpTime = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The order matters. ConvertTimeToMinutes divides index 0 by 60 and multiplies index 2 by
        /// 60, and the range error messages read the unit name by the same index.
        /// </summary>
        public List<string> TimeUnits { get; } = new List<string> { "Giây", "Phút", "Giờ" };

        public int ProfessionalTimeUnitIndex
        {
            get => _professionalTimeUnitIndex;
            set
            {
                _professionalTimeUnitIndex = value;
                OnPropertyChanged();
            }
        }

        public int PremiumTimeUnitIndex
        {
            get => _premiumTimeUnitIndex;
            set
            {
                _premiumTimeUnitIndex = value;
                OnPropertyChanged();
            }
        }

        public ICommand BackCommand { get; }
        public ICommand ChangeProxyConfigCommand { get; }

        /// <summary>
        /// Domains and the default domain are loaded first because the API URL is built from
        /// SelectedDomain. Without a detail view model holding a proxy, a placeholder with price 0
        /// is used, which puts the form in the lowest price tier.
        /// </summary>
        public ChangelogininformationViewModel()
        {
            // Initialize available domains from DomainManager
            AvailableDomains = new ObservableCollection<DomainProfile>(DomainManager.Domains);
            SelectedDomain = DomainManager.GetDefaultDomain();

            // Both commands ignore their parameter.
            BackCommand = new RelayCommand<object>(_ => NavigateBackToManageRotationDetail(), null);
            ChangeProxyConfigCommand = new RelayCommand<object>(_ => ChangeProxyConfigAsync(), null);
            _httpClient = new HttpClient();

            var lastViewModel = ManageRotationResidentalDetaildViewModel.LastViewModel;
            if (lastViewModel != null && lastViewModel.Proxy != null)
            {
                this.Proxy = lastViewModel.Proxy;
            }
            else
            {
                this.Proxy = new ProxyItem { Price = 0 };
            }

            UpdateDefaultValuesBasedOnPrice();
        }

        /// <summary>
        /// Only the middle tier (above 115000 up to 159000) gets a default: "3" minutes, the
        /// smallest value CalculateStickIpInMinutes accepts for that tier. Other prices leave the
        /// boxes as they are.
        /// </summary>
        private void UpdateDefaultValuesBasedOnPrice()
        {
            if (Proxy == null)
            {
                return;
            }

            int price = Proxy.Price;
            if (price > 115000 && price <= 159000)
            {
                ProfessionalChangeIpMinutes = "3";
            }
        }

        /// <summary>
        /// Runs on the UI dispatcher because it replaces the children of the main window's page
        /// host. With no detail view model, it shows a warning and builds a new one around an empty
        /// proxy. Otherwise, when that view model holds the same UId, its country is copied over
        /// and NeedCredentialsReload is set so the detail page reloads credentials.
        /// </summary>
        private void NavigateBackToManageRotationDetail()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
                if (mainWindow == null || mainWindow.ProxyPages == null)
                {
                    return;
                }

                var lastViewModel = ManageRotationResidentalDetaildViewModel.LastViewModel;
                if (lastViewModel == null)
                {
                    MessageBox.Show("Không thể lấy dữ liệu proxy! Tạo lại dữ liệu mặc định.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    lastViewModel = new ManageRotationResidentalDetaildViewModel(new ProxyItem());
                }
                else if (Proxy != null && !string.IsNullOrEmpty(Proxy.UId))
                {
                    if (lastViewModel.Proxy != null && lastViewModel.Proxy.UId == Proxy.UId)
                    {
                        lastViewModel.Proxy.Country = Proxy.Country;
                        lastViewModel.NeedCredentialsReload = true;
                    }
                }

                // The host is cleared before the new detail view is added, so only one page shows.
                // The view gets the existing view model as its DataContext, which keeps that view
                // model's state.
                mainWindow.ProxyPages.Children.Clear();
                var newManageRotationDetail = new ManageRoationResidentalDetaild(lastViewModel.Proxy);
                newManageRotationDetail.DataContext = lastViewModel;
                mainWindow.ProxyPages.Children.Add(newManageRotationDetail);
            });
        }

        /// <summary>
        /// Reads the access token from the first MainScreen window's view model. Returns null when
        /// there is no such window or its DataContext is another type.
        /// </summary>
        private string GetAuthToken()
        {
            var mainWindow = Application.Current.Windows.OfType<Views.MainScreen>().FirstOrDefault();
            return (mainWindow?.DataContext as MainScreenViewModel)?.AccessToken;
        }

        /// <summary>
        /// The checks run in a fixed order, and each failure shows a message and stops: token,
        /// proxy, proxy UId, country, then stick time. A stick time of 0 or less ends the call
        /// silently here. CalculateStickIpInMinutes has either shown its own error (-1) or returned
        /// 0 because no rotation option applied.
        /// </summary>
        private async Task ChangeProxyConfigAsync()
        {
            string authToken = GetAuthToken();
            if (string.IsNullOrEmpty(authToken))
            {
                MessageBox.Show("Bạn chưa đăng nhập. Vui lòng đăng nhập trước.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (Proxy == null)
            {
                MessageBox.Show("Không tìm thấy dữ liệu proxy!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (string.IsNullOrEmpty(Proxy.UId))
            {
                MessageBox.Show("Không tìm thấy uId của proxy!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (SelectedCountry == null)
            {
                MessageBox.Show("Vui lòng chọn quốc gia!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int stickIpInMinutes = CalculateStickIpInMinutes();
            if (stickIpInMinutes <= 0)
            {
                return;
            }

            string countryCode = SelectedCountry.Code;
            // The chosen city; with none an empty code goes out.
            string cityCode = SelectedCity?.Code ?? "";
            // Upper-casing sends "HTTP" or "SOCKS5" for the listed options and normalises any
            // other casing.
            string protocol = SelectedProtocol.ToUpper();

            string url = $"{SelectedDomain.ApiBaseUrl}/proxy/dan-cu-xoay-ip/actions";

            // Json.NET serialises this with the member names as JSON keys, for example
            // {"action":"changeInfoLogin","uId":...,"stickIpInMinutes":5}.
            var request = new
            {
                action = "changeInfoLogin",
                uId = Proxy.UId,
                countryCode = countryCode,
                cityCode = cityCode,
                quantity = this.Quantity,
                protocol = protocol,
                stickIpInMinutes = stickIpInMinutes
            };

            try
            {
                string jsonContent = JsonConvert.SerializeObject(request);
                var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                // A client is created for this call and disposed after it, with the bearer token
                // set on its default headers.
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken);

                    var response = await httpClient.PostAsync(url, content);
                    var responseBody = await response.Content.ReadAsStringAsync();

                    // The body is parsed whatever the HTTP status is. Only a Status of exactly
                    // "success" counts. Anything else, including a body that parses to null, shows
                    // the API error box with the returned message if there is one.
                    var result = JsonConvert.DeserializeObject<ChangeProxyResponse>(responseBody);

                    if (result != null && result.Status == "success")
                    {
                        // Credentials are saved before the success message. An exception from
                        // saving is rethrown there and lands in the outer catch, so no success box
                        // appears in that case.
                        await SaveCredentialsComprehensively(result);
                        MessageBox.Show(result.Message ?? "Cấu hình proxy thành công!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);

                        var analyticsService = new AnalyticsService();
                        string clientId = AnalyticsService.GetClientId();

                        // Analytics goes to two sinks with the same fields, the App Center copy as
                        // strings. Any failure here is swallowed, so tracking cannot block the
                        // navigation that follows.
                        try
                        {
                            var eventData = new Dictionary<string, object>
                    {
                        { "event_category", "Proxy Configuration" },
                        { "event_label", "ChangeProxyConfig_Success" },
                        { "proxy_id", Proxy?.UId ?? "unknown" },
                        { "country_code", countryCode ?? "unknown" },
                        { "city_code", cityCode ?? "unknown" },
                        { "protocol", protocol ?? "unknown" },
                        { "stick_ip_minutes", stickIpInMinutes },
                        { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                    };

                            await analyticsService.SendEventAsync(clientId, "create_login_credentials", eventData);

                            var appCenterEventData = new Dictionary<string, string>
                    {
                        { "event_category", "Proxy Configuration" },
                        { "event_label", "ChangeProxyConfig_Success" },
                        { "proxy_id", Proxy?.UId ?? "unknown" },
                        { "country_code", countryCode ?? "unknown" },
                        { "city_code", cityCode ?? "unknown" },
                        { "protocol", protocol ?? "unknown" },
                        { "stick_ip_minutes", stickIpInMinutes.ToString() },
                        { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                    };
                            Analytics.TrackEvent("create_login_credentials", appCenterEventData);
                        }
                        catch (Exception)
                        {
                        }

                        // Navigation back happens only on success. On an error the user stays on
                        // this page with the inputs kept.
                        NavigateBackToManageRotationDetail();
                    }
                    else
                    {
                        MessageBox.Show($"Lỗi API: {result?.Message ?? "Không xác định"}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception)
            {
                // Network failures, unparsable responses and errors rethrown from saving all end
                // here with one generic message.
                MessageBox.Show($"Lỗi proxy vui lòng thử lại hoặc liên hệ chăm sóc khách hàng ! ");
            }
        }

        /// <summary>
        /// Merges the response's info-login and credential lists into the proxy, writes each merged
        /// list and the whole proxy to files, and pushes the lists to the other view models. Union
        /// keeps existing entries first and drops duplicates: existing [a, b] with returned [b, c]
        /// becomes [a, b, c]. A missing or empty list in the response leaves that proxy list and
        /// its file untouched.
        /// </summary>
        private async Task SaveCredentialsComprehensively(ChangeProxyResponse result)
        {
            try
            {
                var allCredentials = new List<string>();

                if (Proxy.LoginCredentials != null)
                {
                    allCredentials.AddRange(Proxy.LoginCredentials);
                }

                if (Proxy.InfoLoginCredentials != null)
                {
                    allCredentials.AddRange(Proxy.InfoLoginCredentials);
                }

                if (Proxy.Credentials != null)
                {
                    allCredentials.AddRange(Proxy.Credentials);
                }

                if (result.InfoLogin != null && result.InfoLogin.Any())
                {
                    var existingInfoLogin = Proxy.InfoLoginCredentials ?? new List<string>();
                    var mergedInfoLogin = existingInfoLogin.Union(result.InfoLogin).ToList();

                    Proxy.InfoLoginCredentials = mergedInfoLogin;
                    await SaveInfoLoginCredentialsToFile(Proxy.UId, mergedInfoLogin);
                }

                if (result.Credentials != null && result.Credentials.Any())
                {
                    var existingCredentials = Proxy.Credentials ?? new List<string>();
                    var mergedCredentials = existingCredentials.Union(result.Credentials).ToList();

                    Proxy.Credentials = mergedCredentials;
                    await SaveCredentialsToFile(Proxy.UId, mergedCredentials);
                }

                // Runs after both merges so the other view models and the master file get the
                // merged lists.
                await UpdateViewModelsWithNewCredentials();
                await SaveProxyMasterData();
            }
            catch (Exception)
            {
                throw;
            }
        }

        private async Task SaveInfoLoginCredentialsToFile(string proxyUId, List<string> infoLoginCredentials)
        {
            try
            {
                // Files live under LocalApplicationData/FenmeZo and are named per proxy UId; each
                // write replaces the whole file.
                string localAppPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenmeZo");
                System.IO.Directory.CreateDirectory(localAppPath);

                string infoFile = System.IO.Path.Combine(localAppPath, $"infologin_{proxyUId}.json");
                string infoContent = JsonConvert.SerializeObject(infoLoginCredentials, Formatting.Indented);
                // Write errors are swallowed, so a failed write leaves the in-memory merge in
                // place and the flow goes on.
                await System.IO.File.WriteAllTextAsync(infoFile, infoContent);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses the same folder as the info-login writer. It overwrites
        /// credentials_&lt;UId&gt;.json with an indented JSON array on each call and ignores
        /// errors.
        /// </summary>
        public async Task SaveCredentialsToFile(string proxyUId, List<string> credentials)
        {
            try
            {
                string localAppPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenmeZo");
                System.IO.Directory.CreateDirectory(localAppPath);

                string credentialsFile = System.IO.Path.Combine(localAppPath, $"credentials_{proxyUId}.json");
                string credentialsContent = JsonConvert.SerializeObject(credentials, Formatting.Indented);
                await System.IO.File.WriteAllTextAsync(credentialsFile, credentialsContent);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Serialises the whole proxy object, so it has to run after the merges to include the new
        /// credential lists.
        /// </summary>
        private async Task SaveProxyMasterData()
        {
            try
            {
                // Use consistent path
                string localAppPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenmeZo");
                System.IO.Directory.CreateDirectory(localAppPath);

                string masterDataFile = System.IO.Path.Combine(localAppPath, $"proxy_master_{Proxy.UId}.json");
                string masterDataContent = JsonConvert.SerializeObject(Proxy, Formatting.Indented);
                await System.IO.File.WriteAllTextAsync(masterDataFile, masterDataContent);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Assigns the proxy's list references to the detail view model's proxy, so both hold the
        /// same list objects, and flags a credential reload. The list page lookup runs on the UI
        /// dispatcher because it walks the main window's children. The matching entry gets the same
        /// lists. If that entry is the selected proxy, it is reassigned and
        /// NotifyCredentialsChanged is raised so bound views refresh.
        /// </summary>
        private async Task UpdateViewModelsWithNewCredentials()
        {
            try
            {
                var lastViewModel = ManageRotationResidentalDetaildViewModel.LastViewModel;
                if (lastViewModel != null)
                {
                    lastViewModel.Proxy.InfoLoginCredentials = Proxy.InfoLoginCredentials;
                    lastViewModel.Proxy.Credentials = Proxy.Credentials;
                    lastViewModel.Proxy.LoginCredentials = Proxy.LoginCredentials;
                    lastViewModel.NeedCredentialsReload = true; // Force reload when navigating back
                }

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
                    var proxyPage = mainWindow?.ProxyPages.Children.OfType<ManageRoationResidentalProxy>().FirstOrDefault();
                    if (proxyPage?.DataContext is ManageRoationResidentalProxyViewModel viewModel && viewModel.ProxyList != null)
                    {
                        var proxyInList = viewModel.ProxyList.FirstOrDefault(p => p.UId == Proxy.UId);
                        if (proxyInList != null)
                        {
                            proxyInList.InfoLoginCredentials = Proxy.InfoLoginCredentials;
                            proxyInList.Credentials = Proxy.Credentials;
                            proxyInList.LoginCredentials = Proxy.LoginCredentials;

                            if (viewModel.SelectedProxy?.UId == Proxy.UId)
                            {
                                viewModel.SelectedProxy = proxyInList;
                                viewModel.NotifyCredentialsChanged();
                            }
                        }
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces only the Credentials list of the matching entry on the proxy list page. Returns
        /// at once for an empty UId or a null or empty list, and raises NotifyCredentialsChanged
        /// only when that proxy is the selected one.
        /// </summary>
        private void UpdateMainProxyList(string proxyUId, List<string> newCredentials)
        {
            if (string.IsNullOrEmpty(proxyUId) || newCredentials == null || !newCredentials.Any())
            {
                return;
            }

            try
            {
                var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
                var proxyPage = mainWindow?.ProxyPages.Children.OfType<ManageRoationResidentalProxy>().FirstOrDefault();

                if (proxyPage?.DataContext is ManageRoationResidentalProxyViewModel viewModel && viewModel.ProxyList != null)
                {
                    var matchingProxy = viewModel.ProxyList.FirstOrDefault(p => p.UId == proxyUId);
                    if (matchingProxy != null)
                    {
                        matchingProxy.Credentials = newCredentials;

                        if (viewModel.SelectedProxy != null && viewModel.SelectedProxy.UId == proxyUId)
                        {
                            viewModel.NotifyCredentialsChanged();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the stick time in minutes, -1 after showing an error for bad input, or 0 when no
        /// option yields a value. Low tier: RotationTypeIndex 0 picks a random 1 to 59 (Random.Next
        /// excludes its upper bound), 1 gives 60, any other index gives 0. Middle tier: auto change
        /// picks 3 to 29, fixed change converts the typed value and needs 3 to 30, and neither flag
        /// gives 0. Top tier always uses the typed premium time, which has to convert to 1 to 60.
        /// </summary>
        private int CalculateStickIpInMinutes()
        {
            if (Proxy == null)
            {
                return 0;
            }

            int stickIpInMinutes = 0;
            int price = Proxy.Price;

            if (price <= 115000)
            {
                if (RotationTypeIndex == 0)
                {
                    stickIpInMinutes = new Random().Next(1, 60);
                }
                else if (RotationTypeIndex == 1)
                {
                    stickIpInMinutes = 60;
                }
            }
            else if (price <= 159000)
            {
                if (IsAutoChangeIp)
                {
                    stickIpInMinutes = new Random().Next(3, 30);
                }
                else if (IsChangeIpAfter)
                {
                    if (!int.TryParse(ProfessionalChangeIpMinutes, out int rawValue))
                    {
                        MessageBox.Show("Vui lòng nhập một số hợp lệ cho thời gian đổi IP.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                        return -1;
                    }

                    stickIpInMinutes = ConvertTimeToMinutes(rawValue, ProfessionalTimeUnitIndex);

                    // Checked after conversion: 180 seconds becomes 3 and passes, 120 seconds
                    // becomes 2 and fails, and 1 hour becomes 60 and fails.
                    if (stickIpInMinutes < 3 || stickIpInMinutes > 30)
                    {
                        string unit = TimeUnits[ProfessionalTimeUnitIndex].ToLower();
                        MessageBox.Show($"Thời gian đổi IP phải từ 3 đến 30 phút (tương ứng với {unit}).", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                        return -1;
                    }
                }
            }
            else
            {
                if (!int.TryParse(PremiumChangeIpTime, out int rawValue))
                {
                    MessageBox.Show("Vui lòng nhập một số hợp lệ cho thời gian đổi IP.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    return -1;
                }

                stickIpInMinutes = ConvertTimeToMinutes(rawValue, PremiumTimeUnitIndex);

                // For example, "2" with the hour unit gives 120 and is rejected, and "45" seconds
                // gives 0 and is rejected too.
                if (stickIpInMinutes < 1 || stickIpInMinutes > 60)
                {
                    string unit = TimeUnits[PremiumTimeUnitIndex].ToLower();
                    MessageBox.Show($"Thời gian đổi IP phải từ 1 đến 60 phút (tương ứng với {unit}).", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    return -1;
                }
            }

            return stickIpInMinutes;
        }

        /// <summary>
        /// Index 0 divides by 60 with integer truncation (90 seconds gives 1 minute, 59 gives 0).
        /// Index 2 multiplies by 60. Index 1 or any other value is taken as minutes unchanged.
        /// </summary>
        private int ConvertTimeToMinutes(int timeValue, int timeUnitIndex)
        {
            switch (timeUnitIndex)
            {
                case 0:
                    return timeValue / 60;
                case 2:
                    return timeValue * 60;
                default:
                    return timeValue;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The parameter has no CallerMemberName attribute, so setters that call this with no
        /// argument raise the event with a null name, which bindings take as every property having
        /// changed.
        /// </summary>
        protected void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
