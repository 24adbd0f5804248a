/*
 * Backs the order form for one proxy plan. The constructor takes the plan's code, prices,
 * protocols and cities, turns the prices into display strings in PricesList and picks the first
 * one. Changing SelectedPrice or Quantity recomputes TotalPrice from the digits of the chosen
 * price string. BuyProxy posts the order with the bearer token read from the main window's view
 * model, optionally turns on auto-renew for each proxy returned, reloads the user's data and swaps
 * the page back to the plan list. ProductSegment and CreateListView are virtual, so derived order
 * screens reuse this flow with their own URL segment and list page.
 */
using ObsaVan.Commands;
using ObsaVan.Models;
using static ObsaVan.Models.DatacenterUnlimitedBandwidthModel;
using Prices = ObsaVan.Models.DatacenterUnlimitedBandwidthModel.Prices;
using BuyProxyResponse = ObsaVan.Models.ManageRoationResidentalProxyModel.ProxyResponse;
using ObsaVan.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace ObsaVan.ViewModels
{
    public class BuyDetailProxyUSAViewModel : INotifyPropertyChanged
    {
        public ICommand BuyProxyCommand { get; }
        public ICommand BackCommand { get; }
        private string _selectedPlanCode;
        private City _selectedCity;
        private int _minTimeChangeBySecond;
        private string _selectedPrice;
        private string _selectedPeriod;
        private bool _autoRenew;
        private string _typeNetwork;
        public string SelectedPlanCode
        {
            get => _selectedPlanCode;
            set
            {
                if (_selectedPlanCode != value)
                {
                    _selectedPlanCode = value;
                    OnPropertyChanged(nameof(SelectedPlanCode));
                    // Any change calls UpdatePriceList with no prices. That empties PricesList but
                    // leaves SelectedPrice as it was, so the constructor must set this before it
                    // fills the list.
                    UpdatePriceList();
                }
            }
        }
        private ObservableCollection<City> _locations = new ObservableCollection<City>();
        public ObservableCollection<City> Locations
        {
            get => _locations;
            set
            {
                _locations = value;
                OnPropertyChanged(nameof(Locations));
            }
        }
        public City SelectedCity
        {
            get => _selectedCity;
            set
            {
                if (_selectedCity != value)
                {
                    _selectedCity = value;
                    OnPropertyChanged(nameof(SelectedCity));
                }
            }
        }
        public int MinTimeChangeBySecond
        {
            get => _minTimeChangeBySecond;
            set
            {
                if (_minTimeChangeBySecond != value)
                {
                    _minTimeChangeBySecond = value;
                    OnPropertyChanged(nameof(MinTimeChangeBySecond));
                }
            }
        }
        public string SelectedPrice
        {
            get => _selectedPrice;
            set
            {
                if (_selectedPrice != value)
                {
                    _selectedPrice = value;
                    OnPropertyChanged(nameof(SelectedPrice));
                    CalculateTotalPrice();
                }
            }
        }
        /// <summary>
        /// Starts at 1, so a fresh form totals one unit of the first price.
        /// </summary>
        private int _quantity = 1;
        public int Quantity
        {
            get => _quantity;
            set
            {
                if (value <= 0) value = 1; // Prevent less than 1
                if (_quantity != value)
                {
                    _quantity = value;
                    OnPropertyChanged(nameof(Quantity));
                    CalculateTotalPrice(); // <- CỰC KỲ QUAN TRỌNG: Cần gọi lại khi thay đổi số lượng
                }
            }
        }
        /// <summary>
        /// TotalPrice keeps this text until a price is picked; the first price the constructor
        /// selects replaces it.
        /// </summary>
        private string _totalPrice = "0 đ";
        public string TotalPrice
        {
            get => _totalPrice;
            set
            {
                if (_totalPrice != value)
                {
                    _totalPrice = value;
                    OnPropertyChanged(nameof(TotalPrice));
                }
            }
        }
        public string SelectedPeriod
        {
            get => _selectedPeriod;
            set
            {
                if (_selectedPeriod != value)
                {
                    _selectedPeriod = value;
                    OnPropertyChanged(nameof(SelectedPeriod));
                }
            }
        }
        public bool AutoRenew
        {
            get => _autoRenew;
            set
            {
                if (_autoRenew != value)
                {
                    _autoRenew = value;
                    OnPropertyChanged(nameof(AutoRenew));
                }
            }
        }
        public string TypeNetwork
        {
            get => _typeNetwork;
            set
            {
                if (_typeNetwork != value)
                {
                    _typeNetwork = value;
                    OnPropertyChanged(nameof(TypeNetwork));
                }
            }
        }
        private void CalculateTotalPrice()
        {
            if (string.IsNullOrEmpty(SelectedPrice))
            {
                TotalPrice = "0 đ";
                return;
            }

            // Lọc lấy số ra khỏi chuỗi như "3,700 đ/ngày"
            var digitsOnly = new string(SelectedPrice.Where(char.IsDigit).ToArray());
            // Worked example: SelectedPrice "3,700 đ/ngày" gives digitsOnly "3700", and Quantity 3
            // gives 11100, shown as "11,100 đ" under a culture that groups with commas, since N0
            // follows the current culture. Every digit in the string counts, and a digit run too
            // long for int fails TryParse and yields "0 đ".
            if (int.TryParse(digitsOnly, out int basePrice))
            {
                // Multiplied as long, so a large price times a large quantity does not wrap around.
                long total = (long)basePrice * Quantity;
                TotalPrice = $"{total:N0} đ";
            }
            else
            {
                TotalPrice = "0 đ";
            }
        }
        /// <summary>
        /// Reads the token from the view model of the first open MainScreen. It gives null when no
        /// such window is open, when its DataContext is not a MainScreenViewModel, or when no token
        /// is set.
        /// </summary>
        internal static string GetAuthToken()
        {
            var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
            var vm = mainWindow?.DataContext as MainScreenViewModel;
            return vm?.AccessToken;
        }
        /// <summary>
        /// The API of the domain chosen at login.
        /// </summary>
        internal static string GetApiBaseUrl() => DomainManager.GetDefaultDomain().ApiBaseUrl;
        /// <summary>
        /// GETs a plans reply from the selected domain with the user's token, read as T. Shows the
        /// message and gives null when not signed in, on an HTTP error, or when isValid refuses it.
        /// </summary>
        internal static async Task<T> GetPlansReplyAsync<T>(string path, Func<T, bool> isValid) where T : class
        {
            // Exceptions from the request, from JSON parsing or from isValid all land in the catch
            // below, which shows ex.Message and also returns null.
            try
            {
                var token = GetAuthToken();
                if (string.IsNullOrEmpty(token))
                {
                    MessageBox.Show("Bạn chưa đăng nhập. Vui lòng đăng nhập trước.",
                        "Thông báo",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return null;
                }
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    client.DefaultRequestHeaders.Add("Accept", "application/json");
                    // path is joined to the base URL by plain concatenation, with no separator
                    // added.
                    var response = await client.GetAsync(GetApiBaseUrl() + path);
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        MessageBox.Show($"Lỗi tải dữ liệu: {response.StatusCode} - {response.ReasonPhrase}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                        return null;
                    }
                    // isValid runs only on a non-null reply, so it need not check for null itself.
                    var reply = JsonConvert.DeserializeObject<T>(jsonResponse);
                    if (reply == null || !isValid(reply))
                    {
                        MessageBox.Show("Dữ liệu không hợp lệ!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                        return null;
                    }
                    return reply;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi tải dữ liệu: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }
        /// <summary>
        /// The product segment of the order URLs; the other order screens derive from this one.
        /// </summary>
        protected virtual string ProductSegment => "backconnect-residential";
        /// <summary>
        /// Holds the price strings in daily, weekly, monthly order as UpdatePriceList builds them;
        /// GetPeriodKey later reads the period back out of the same text.
        /// </summary>
        public ObservableCollection<string> PricesList { get; set; } = new ObservableCollection<string>();
        /// <summary>
        /// Starts as "http" whatever Protocols holds; BuyProxy lowercases it and falls back to
        /// "http" when it is empty.
        /// </summary>
        public string SelectedProtocol { get; set; } = "http";
        public List<string> Protocols { get; } = new List<string>();
        public BuyDetailProxyUSAViewModel(string selectedPlanCode, int minTimeChangeBySecond, Prices prices, List<string> protocols, List<City> cities, string typeNetwork)
        {
            // Exceptions inside BuyProxy are caught and shown by BuyProxy itself.
            BuyProxyCommand = new RelayCommand<object>(async (param) => await BuyProxy());
            BackCommand = new RelayCommand<object>((param) => NavigateBack());

            // Must come before UpdatePriceList(prices), because this setter clears PricesList and
            // would otherwise wipe the prices just added.
            SelectedPlanCode = selectedPlanCode;
            MinTimeChangeBySecond = minTimeChangeBySecond;
            TypeNetwork = typeNetwork;

            UpdatePriceList(prices);

            // UpdatePriceList has already chosen this entry, so this assignment finds the same
            // string and the setter does nothing further.
            if (PricesList.Count > 0)
                SelectedPrice = PricesList[0];

            // A null list leaves Protocols empty.
            if (protocols != null)
                Protocols.AddRange(protocols);

            // With no cities, one placeholder City is shown whose Name is that text. An order
            // placed in this state sends "random" as the network value.
            Locations = (cities == null || !cities.Any())
                ? new ObservableCollection<City> { new City { Name = "Không có dữ liệu" } }
                : new ObservableCollection<City>(cities);
            SelectedCity = Locations.FirstOrDefault();

            // Raised again unconditionally, whether or not the setters above saw a change.
            OnPropertyChanged(nameof(Locations));
            OnPropertyChanged(nameof(SelectedCity));
        }
        /// <summary>
        /// Goes back to the list page that CreateListView builds.
        /// </summary>
        private void NavigateBack()
        {
            // Without a MainScreen there is no ProxyPages panel to swap, so an error box is shown
            // instead.
            var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
            if (mainWindow == null)
            {
                MessageBox.Show("Không tìm thấy cửa sổ chính.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The list page is rebuilt each time, so it gets a new view model and the order form's
            // state is dropped.
            mainWindow.ProxyPages.Children.Clear();
            mainWindow.ProxyPages.Children.Add(CreateListView());
        }
        /// <summary>
        /// Derived screens override this to return their own list page; this one returns a new
        /// BuyProxyUSAView with a fresh BuyProxyUSAViewModel.
        /// </summary>
        protected virtual UIElement CreateListView()
        {
            return new BuyProxyUSAView
            {
                DataContext = new BuyProxyUSAViewModel()
            };
        }
        /// <summary>
        /// Adds one string per price that has a value, daily first, so the first entry is the
        /// shortest period on offer. For example, Daily 3700 and Monthly 90000 give "3,700 đ/ngày"
        /// then "90,000 đ/tháng". Called with no argument it only clears the list.
        /// </summary>
        private void UpdatePriceList(Prices prices = null)
        {
            PricesList.Clear();

            if (prices != null)
            {
                if (prices.Daily.HasValue)
                    PricesList.Add($"{prices.Daily.Value:N0} đ/ngày");
                if (prices.Weekly.HasValue)
                    PricesList.Add($"{prices.Weekly.Value:N0} đ/tuần");
                if (prices.Monthly.HasValue)
                    PricesList.Add($"{prices.Monthly.Value:N0} đ/tháng");
            }

            // Selecting the first entry runs CalculateTotalPrice through the SelectedPrice setter,
            // so TotalPrice is filled in as well.
            if (PricesList.Count > 0)
                SelectedPrice = PricesList[0];
        }
        /// <summary>
        /// Checks the token and the price, then posts the order. On success it runs the follow-up
        /// steps in order: optional auto-renew for each new proxy, a reload of the user's data,
        /// then the return to the list.
        /// </summary>
        public async Task BuyProxy()
        {
            try
            {
                var token = GetAuthToken();

                if (string.IsNullOrEmpty(token))
                {
                    MessageBox.Show("Bạn chưa đăng nhập. Vui lòng đăng nhập trước.",
                     "Thông báo",
                     MessageBoxButton.OK,
                     MessageBoxImage.Warning);
                    return;
                }
                // Nothing is sent until a price, and with it a period, is chosen.
                if (SelectedPrice == null)
                {
                    MessageBox.Show("Vui lòng chọn thời hạn trước!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // With the default ProductSegment this is GetApiBaseUrl() +
                // "/proxy/backconnect-residential/create".
                string url = GetApiBaseUrl() + "/proxy/" + ProductSegment + "/create";
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    client.DefaultRequestHeaders.Add("Accept", "application/json");
                    // For example, "HTTP" becomes "http", and null or empty falls back to "http".
                    var protocol = string.IsNullOrEmpty(SelectedProtocol) ? "http" : SelectedProtocol.ToLower();
                    // The anonymous object's member names become the JSON keys: plan_code, period,
                    // network, protocol and quantity.
                    var requestBody = new
                    {
                        plan_code = SelectedPlanCode,
                        period = GetPeriodKey(SelectedPrice),
                        network = SelectedCity?.Location ?? "random",
                        protocol = protocol,
                        quantity = Quantity
                    };

                    var json = JsonConvert.SerializeObject(requestBody);
                    var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(url, content);
                    var responseString = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        // The success box appears before the body is parsed, so a reply without a
                        // Proxies list still counts as a finished purchase.
                        MessageBox.Show("Mua proxy thành công!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                        var proxyResponse = JsonConvert.DeserializeObject<BuyProxyResponse>(responseString);
                        if (proxyResponse?.Proxies != null && proxyResponse.Proxies.Any())
                        {
                            if (AutoRenew)
                            {
                                // The calls run one after another, each awaiting the previous one.
                                // Every call shows its own message box, so buying three proxies
                                // with AutoRenew shows three.
                                foreach (var proxy in proxyResponse.Proxies)
                                {
                                    await SetAutoRenew(proxy.UId, true, token);
                                }
                            }
                        }
                        // Reloads the main screen's user data after the purchase, before leaving
                        // this page.
                        var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
                        if (mainWindow != null)
                        {
                            var vm = mainWindow.DataContext as MainScreenViewModel;
                            await vm.LoadUserDataAsync();
                        }
                        NavigateBack();
                    }
                    else
                    {
                        // The raw response body is shown as the error text.
                        MessageBox.Show("Lỗi: " + responseString, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi hệ thống: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Posts a setAutoRenew action for one proxy to the product's actions URL. Success and
        /// failure are reported only through a message box and never thrown, so BuyProxy goes on to
        /// the next proxy and then to the reload either way.
        /// </summary>
        private async Task SetAutoRenew(string uId, bool autoRenew, string token)
        {
            try
            {
                string url = GetApiBaseUrl() + "/proxy/" + ProductSegment + "/actions";

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    client.DefaultRequestHeaders.Add("Accept", "application/json");

                    var body = new
                    {
                        action = "setAutoRenew",
                        uId = uId,
                        auto_renew = autoRenew
                    };

                    var json = JsonConvert.SerializeObject(body);
                    var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                    var response = await client.PostAsync(url, content);
                    if (response.IsSuccessStatusCode)
                    {
                        MessageBox.Show("Gia hạn thành công", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("Gia hạn thất bại", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Gia hạn thất bại", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Maps the price text back to the API's period key by its suffix, checked in the order
        /// ngày, tuần, tháng; for example, "90,000 đ/tháng" gives "monthly". Text with none of the
        /// three falls back to "daily".
        /// </summary>
        private string GetPeriodKey(string selectedPrice)
        {
            if (selectedPrice.Contains("ngày")) return "daily";
            if (selectedPrice.Contains("tuần")) return "weekly";
            if (selectedPrice.Contains("tháng")) return "monthly";
            return "daily";
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Callers pass the property name explicitly with nameof; this overload has no
        /// CallerMemberName default.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
