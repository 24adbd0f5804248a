/*
 * Backs a purchase screen. LoadPlansAsync fetches the plans of the product segment and selects the
 * first, which rebuilds the period prices, and then fills that plan's countries. The choices live
 * in SelectedPlan, SelectedCountryForIP, SelectedPeriod and Quantity. BuyProxyCommand posts them
 * as one order to the segment's create endpoint with the stored bearer token. Subclasses reuse the
 * same flow by passing another segment and their own query, and a successful purchase reloads the
 * main window's user data so the balance updates.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using ObsaVan.Commands;
using ObsaVan.Models;
using ObsaVan.Views;

namespace ObsaVan.ViewModels
{
    /// <summary>
    /// Datacenter purchase: the plans (servers) with their countries, one period price, a quantity
    /// of 1 to 10, and the order posted with the signed-in user's bearer token.
    /// </summary>
    public class BuyProxyViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Path part between /proxy/ and /plans or /create, fixed at construction.
        /// </summary>
        private readonly string _productSegment;
        private PlanInfo _selectedPlan;
        private CountryInfo _selectedCountryForIP;
        private KeyValuePair<string, string> _selectedPeriod;
        /// <summary>
        /// Starts at 1, so an order placed without touching the quantity buys one.
        /// </summary>
        private int _quantity = 1;

        public ObservableCollection<PlanInfo> Plans { get; } = new ObservableCollection<PlanInfo>();
        public ObservableCollection<CountryInfo> Countries { get; } = new ObservableCollection<CountryInfo>();
        // Key: the period sent with the order; Value: the price shown.
        public ObservableCollection<KeyValuePair<string, string>> PricesList { get; } = new ObservableCollection<KeyValuePair<string, string>>();
        public ICommand BuyProxyCommand { get; }

        public PlanInfo SelectedPlan
        {
            get => _selectedPlan;
            set
            {
                // Marks only the new plan so the view can highlight it; a null value clears every
                // mark.
                foreach (var plan in Plans)
                    plan.IsSelected = plan == value;
                _selectedPlan = value;
                OnPropertyChanged(nameof(SelectedPlan));
                // Rebuilding the prices also resets SelectedPeriod; countries are not refreshed
                // here, so LoadPlansAsync calls UpdateCountries after setting the plan.
                UpdatePriceList();
            }
        }

        public CountryInfo SelectedCountryForIP
        {
            get => _selectedCountryForIP;
            set
            {
                _selectedCountryForIP = value;
                OnPropertyChanged(nameof(SelectedCountryForIP));
            }
        }

        public KeyValuePair<string, string> SelectedPeriod
        {
            get => _selectedPeriod;
            set
            {
                _selectedPeriod = value;
                OnPropertyChanged(nameof(SelectedPeriod));
            }
        }

        public int Quantity
        {
            get => _quantity;
            set
            {
                _quantity = value;
                OnPropertyChanged(nameof(Quantity));
            }
        }

        /// <summary>
        /// The parameterless form is the datacenter purchase and starts loading at once without
        /// awaiting, so Plans fill in later.
        /// </summary>
        public BuyProxyViewModel() : this("datacenter")
        {
            LoadPlansAsync("");
        }

        /// <summary>
        /// Subclasses start their own load, because this constructor loads nothing.
        /// </summary>
        protected BuyProxyViewModel(string productSegment)
        {
            _productSegment = productSegment;
            BuyProxyCommand = new RelayCommand<object>(async (param) => await BuyProxy());
        }

        /// <summary>
        /// Shows the countries of the chosen plan and selects the first.
        /// </summary>
        public void UpdateCountries()
        {
            Countries.Clear();
            // No plan, or a plan without countries, leaves the list empty and SelectedCountryForIP
            // null.
            foreach (var country in SelectedPlan?.Countries ?? new List<CountryInfo>())
            {
                // Only the first country added gets IsSelected, which matches the selection made
                // below.
                country.IsSelected = Countries.Count == 0;
                Countries.Add(country);
            }
            SelectedCountryForIP = Countries.FirstOrDefault();
        }

        private void UpdatePriceList()
        {
            PricesList.Clear();
            var prices = SelectedPlan?.Prices;
            if (prices != null)
            {
                // Periods keep this fixed order and missing prices are skipped. With only Weekly
                // 50000 and Monthly 180000, the list holds two entries and "weekly" becomes the
                // selected period.
                AddPrice("daily", prices.Daily, "ngày");
                AddPrice("threeDays", prices.ThreeDays, "3 ngày");
                AddPrice("weekly", prices.Weekly, "tuần");
                AddPrice("monthly", prices.Monthly, "tháng");
                AddPrice("threeMonths", prices.ThreeMonths, "3 tháng");
                AddPrice("sixMonths", prices.SixMonths, "6 tháng");
            }
            // With no prices this is the default pair, whose null Key BuyProxy treats as no period
            // chosen.
            SelectedPeriod = PricesList.FirstOrDefault();
        }

        private void AddPrice(string period, int? price, string unit)
        {
            // N0 adds thousands separators from the current culture, so 150000 with the unit
            // "tháng" shows as "150,000 đ/tháng" where commas are used.
            if (price.HasValue)
                PricesList.Add(new KeyValuePair<string, string>(period, $"{price.Value:N0} đ/{unit}"));
        }

        /// <summary>
        /// Loads the plans (with a query such as "?planCode=RS1") and selects the first.
        /// </summary>
        protected async Task LoadPlansAsync(string query)
        {
            // The shared loader returns null when the request fails or the reply has no Plans, and
            // the current plans then stay as they are.
            var apiResponse = await BuyDetailProxyUSAViewModel.GetPlansReplyAsync<ApiResponse>(
                "/proxy/" + _productSegment + "/plans" + query, reply => reply.Plans != null);
            if (apiResponse == null)
                return;
            Plans.Clear();
            foreach (var plan in apiResponse.Plans)
                Plans.Add(plan);
            // Setting SelectedPlan rebuilds the prices first; UpdateCountries then reads the same
            // plan.
            SelectedPlan = Plans.FirstOrDefault();
            UpdateCountries();
        }

        public async Task BuyProxy()
        {
            try
            {
                var token = BuyDetailProxyUSAViewModel.GetAuthToken();
                if (string.IsNullOrEmpty(token))
                {
                    MessageBox.Show("Bạn chưa đăng nhập. Vui lòng đăng nhập trước.",
                        "Thông báo",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                // An empty price list leaves SelectedPeriod at its default with a null Key, so the
                // order is blocked here.
                if (SelectedPlan == null || SelectedCountryForIP == null || SelectedPeriod.Key == null)
                {
                    MessageBox.Show("Vui lòng chọn gói và quốc gia trước!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The datacenter segment gives {base}/proxy/datacenter/create.
                string url = BuyDetailProxyUSAViewModel.GetApiBaseUrl() + "/proxy/" + _productSegment + "/create";
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    client.DefaultRequestHeaders.Add("Accept", "application/json");
                    var requestBody = new
                    {
                        plan_code = SelectedPlan.PlanCode,
                        period = SelectedPeriod.Key,
                        quantity = Quantity,
                        country = SelectedCountryForIP.Code
                    };
                    var content = new StringContent(JsonConvert.SerializeObject(requestBody), System.Text.Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(url, content);
                    var responseString = await response.Content.ReadAsStringAsync();
                    // Success is judged by the HTTP status alone; on failure the reply body is
                    // shown word for word.
                    if (response.IsSuccessStatusCode)
                    {
                        MessageBox.Show("Mua proxy thành công!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                        // Reloads the name and balance through the main window's view model;
                        // without that window nothing is reloaded.
                        var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
                        if (mainWindow?.DataContext is MainScreenViewModel vm)
                        {
                            await vm.LoadUserDataAsync();
                        }
                    }
                    else
                    {
                        MessageBox.Show("Lỗi: " + responseString, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors and exceptions from the reload also end here.
                MessageBox.Show("Lỗi hệ thống: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
