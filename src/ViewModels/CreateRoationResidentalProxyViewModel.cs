/*
 * Backs a form for ordering a rotating residential proxy and sends the order to a remote API. The
 * constructor takes the chosen country, unit price and plan code from the caller and sets defaults
 * for protocol, bandwidth and API domain. Price and Bandwidth changes recompute TotalPrice, and
 * changing the country name re-resolves the matching country object and its flag. Submit checks
 * that a country and a login token exist, posts the form as JSON with a bearer token, shows the
 * outcome in a message box and, on success, reloads the main screen's user data.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObsaVan.Models;
using ObsaVan.Models.RoationResidentalModels;
using ObsaVan.Views;

namespace ObsaVan.ViewModels
{
    /// <summary>
    /// Every settable property raises PropertyChanged so that bound controls refresh.
    /// </summary>
    public class CreateRoationResidentalProxyViewModel : INotifyPropertyChanged
    {
        private string _selectedCountry;
        /// <summary>
        /// Kept in step with _selectedCountry by the SelectedCountry setter; Submit reads this
        /// object, not the name.
        /// </summary>
        private ObsaVan.Models.RoationResidentalModels.Country _selectedCountryObject;
        private string _price;
        private string _username;
        private string _password;
        private string _protocol;
        private int _bandwidth;
        private string _totalPrice;
        private City _selectedCity;
        private string _note;
        private int _stickIpInMinutes;
        private DomainProfile _selectedDomain;
        /// <summary>
        /// Set only in the constructor and sent unchanged as plan_code.
        /// </summary>
        public string SelectedPlanCode { get; }
        public BuyRotationResidentialProxyViewModel PreviousViewModel { get; }

        public CreateRoationResidentalProxyViewModel(string country, string price, string planCode, ObservableCollection<City> cities,ObservableCollection<ObsaVan.Models.RoationResidentalModels.Country> availableCountries, BuyRotationResidentialProxyViewModel previousViewModel)
        {
            // The domain list is copied into a new collection, and the selected domain's
            // ApiBaseUrl becomes the base of the Submit request URL.
            AvailableDomains = new ObservableCollection<DomainProfile>(DomainManager.Domains);
            SelectedDomain = DomainManager.GetDefaultDomain(); 

            PreviousViewModel = previousViewModel;
            // Must be assigned before SelectedCountry, because that setter looks the country up in
            // this collection; in the other order the lookup yields null and Submit refuses to
            // proceed.
            AvailableCountries = availableCountries;
            SelectedCountry = country;
            // At this point Bandwidth is still 0, so any recompute triggered here sets TotalPrice
            // to "0 VNĐ" until Bandwidth is set below.
            Price = price;
            Cities = cities;
            SelectedPlanCode = planCode;
            Protocols = new ObservableCollection<string> { "HTTP", "SOCKS5" };
            BandwidthOptions = new ObservableCollection<int> { 1, 2, 3, 4, 5 };
            // Defaults to "HTTP" and a bandwidth of 1, the first entry of each list.
            Protocol = Protocols.FirstOrDefault();
            Bandwidth = BandwidthOptions.FirstOrDefault();
            // Ensures TotalPrice reflects the final Price and Bandwidth once both are set.
            CalculateTotalPrice();
        }
        public ObservableCollection<string> Protocols { get; set; }
        public ObservableCollection<int> BandwidthOptions { get; set; }
        public ObservableCollection<City> Cities { get; set; }
        public ObservableCollection<ObsaVan.Models.RoationResidentalModels.Country> AvailableCountries { get; set; }
        public string SelectedCountry
        {
            get => _selectedCountry;
            set
            {
                _selectedCountry = value;
                OnPropertyChanged(nameof(SelectedCountry));
                // Matches on exact, case-sensitive Name equality; with no match, or no country
                // list, the object becomes null.
                SelectedCountryObject = AvailableCountries?.FirstOrDefault(c => c.Name == value);
            }
        }
        public City SelectedCity
        {
            get => _selectedCity;
            set
            {
                _selectedCity = value;
                OnPropertyChanged(nameof(SelectedCity));
            }
        }
        public ObsaVan.Models.RoationResidentalModels.Country SelectedCountryObject
        {
            get => _selectedCountryObject;
            set
            {
                _selectedCountryObject = value;
                OnPropertyChanged(nameof(SelectedCountryObject));
                // FlagUrl is computed from this object, so it needs its own notification.
                OnPropertyChanged(nameof(FlagUrl));
            }
        }
        public ObservableCollection<DomainProfile> AvailableDomains { get; }
        public DomainProfile SelectedDomain
        {
            get => _selectedDomain;
            set
            {
                _selectedDomain = value;
                OnPropertyChanged(nameof(SelectedDomain));
            }
        }

        public string FlagUrl => SelectedCountryObject?.FlagUrl;

        public string Price
        {
            get => _price;
            set
            {
                // Skips the recompute when the value is unchanged.
                if (_price != value)
                {
                    _price = value;
                    OnPropertyChanged(nameof(Price));
                    CalculateTotalPrice();
                }
            }
        }
        public string TotalPrice
        {
            get => _totalPrice;
            set
            {
                _totalPrice = value;
                OnPropertyChanged(nameof(TotalPrice));
            }
        }
        public string Protocol
        {
            get => _protocol;
            set
            {
                _protocol = value;
                OnPropertyChanged(nameof(Protocol));
            }
        }
        public int Bandwidth
        {
            get => _bandwidth;
            set
            {
                // Same guard as Price: the total is only recomputed on a real change.
                if (_bandwidth != value)
                {
                    _bandwidth = value;
                    OnPropertyChanged(nameof(Bandwidth));
                    CalculateTotalPrice();
                }
            }
        }
        public string Username
        {
            get => _username;
            set
            {
                _username = value;
                OnPropertyChanged(nameof(Username));
            }
        }
        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                OnPropertyChanged(nameof(Password));
            }
        }
        public string Note
        {
            get => _note;
            set
            {
                _note = value;
                OnPropertyChanged(nameof(Note));
            }
        }
        public int StickIpInMinutes
        {
            get => _stickIpInMinutes;
            set
            {
                _stickIpInMinutes = value;
                OnPropertyChanged(nameof(StickIpInMinutes));
            }
        }

        /// <summary>
        /// Keeps only the digit characters of Price, parses them and multiplies by Bandwidth. For
        /// example "50,000 VNĐ" becomes 50000, and with Bandwidth 3 the result is 150000, formatted
        /// with group separators by the current culture. Separators are dropped along with the
        /// other non-digits, so "12.50" reads as 1250. With no digits, or Bandwidth 0 or less, the
        /// total is "0 VNĐ".
        /// </summary>
        private void CalculateTotalPrice()
        {
            if (decimal.TryParse(new string(Price.Where(char.IsDigit).ToArray()), out var priceValue) && Bandwidth > 0)
            {
                decimal total = priceValue * Bandwidth;
                TotalPrice = $"{total:N0} VNĐ";
            }
            else
            {
                TotalPrice = "0 VNĐ";
            }
        }
        
        /// <summary>
        /// Takes the token from the first open MainScreen window whose DataContext is a
        /// MainScreenViewModel; otherwise it returns null.
        /// </summary>
        private string GetAuthToken()
        {
            var mainScreen = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
            if (mainScreen != null) 
            {
                var mainViewModel = mainScreen.DataContext as MainScreenViewModel;
                return mainViewModel?.AccessToken;
            }
            return null;
        }

        /// <summary>
        /// Runs as a fire-and-forget async handler, so the method catches its own exceptions and
        /// reports them in message boxes rather than throwing.
        /// </summary>
        public async void Submit()
        {
            if (SelectedCountryObject == null)
            {
                MessageBox.Show("Quốc gia không được để trống.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string authToken = GetAuthToken();
            if (string.IsNullOrEmpty(authToken))
            {
                MessageBox.Show("Bạn chưa đăng nhập. Vui lòng đăng nhập trước.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                // A new client is created for each submission and disposed once the response has
                // been handled.
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", authToken);
                    // A missing city or note is sent as an empty string. The quantity field
                    // carries the bandwidth and the duration field carries StickIpInMinutes.
                    var postData = new
                    {
                        type_package = "dan-cu-xoay-ip",
                        plan_code = this.SelectedPlanCode,
                        country = this.SelectedCountryObject.Code ?? string.Empty,
                        city = this.SelectedCity?.Code ?? string.Empty, 
                        quantity = this.Bandwidth,
                        type_proxy = this.Protocol,
                        duration = this.StickIpInMinutes,
                        note = this.Note ?? string.Empty
                    };
                    var content = new StringContent(JsonConvert.SerializeObject(postData), Encoding.UTF8,
                        "application/json");
                    // The URL is ApiBaseUrl with the fixed path appended. A null SelectedDomain
                    // raises here and is reported by the outer catch.
                    var response = await httpClient.PostAsync(SelectedDomain.ApiBaseUrl + "/proxy/dan-cu-xoay-ip/create", content);
                    var responseBody = await response.Content.ReadAsStringAsync();
                    try {
                        // A response counts as successful only with a success HTTP code and no
                        // "status" equal to "error".
                        var jsonResponse = JObject.Parse(responseBody);
                        if (!response.IsSuccessStatusCode || jsonResponse["status"]?.ToString() == "error") {
                            // Prefers the JSON "error" field and falls back to the raw response
                            // body.
                            string errorMsg = jsonResponse["error"]?.ToString() ?? responseBody;
                            MessageBox.Show($"Lỗi API: {errorMsg}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                        } else {
                            MessageBox.Show("Tạo proxy thành công!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                            // Looks only at Application.Current.MainWindow, unlike GetAuthToken,
                            // which searches every open window. The user data reload happens only
                            // if that window is a MainScreen.
                            var mainScreen = Application.Current.MainWindow as MainScreen;
                            if (mainScreen != null) {
                                var mainViewModel = mainScreen.DataContext as MainScreenViewModel;
                                if (mainViewModel != null) {
                                    await mainViewModel.LoadUserDataAsync();
                                }
                            }
                        }
                    } catch (JsonException) {
                        // A body that is not valid JSON lands here and is shown raw, even when the
                        // HTTP status was a success.
                        MessageBox.Show($"Lỗi API: {responseBody}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network failures and any other exceptions from the request end up here.
                MessageBox.Show("Lỗi: " + ex.Message);
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given name, or does nothing when no handler is attached.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
