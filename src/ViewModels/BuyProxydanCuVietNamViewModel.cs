/*
 * Runs the residential plan list: on creation it starts fetching plans from the API's
 * dan-cu-viet-nam plans endpoint with the bearer token from the main window. It fills _plans and
 * exposes them through PlansView, a CollectionViewSource filtered by SelectedProvider. Changing
 * SelectedProvider or SelectedPlan refreshes the view, which reruns FilterPlans for every plan,
 * and that filter also overwrites city locations with network codes for known plan codes. Choosing
 * a plan through SelectPlanCommand marks it selected, works out a network name and replaces the
 * main window's page with a BuyDetailProxyDanCuVietNam detail page that also receives this view
 * model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Newtonsoft.Json;
using ObsaVan.Commands;
using static ObsaVan.Models.DatacenterUnlimitedBandwidthModel;
using ObsaVan.Views;

namespace ObsaVan.ViewModels
{
    public class BuyProxydanCuVietNamViewModel : INotifyPropertyChanged
    {
        private string _selectedProvider;
        private City _selectedCity;
        private Plan _selectedPlan;
        private string _selectedPrice;
        private readonly CollectionViewSource _plansViewSource;
        /// <summary>
        /// _plans is the source and PlansView the filtered view over it; the source must exist
        /// before anything calls View.Refresh.
        /// </summary>
        public ICollectionView PlansView => _plansViewSource.View;

        public string SelectedProvider
        {
            get => _selectedProvider;
            set
            {
                if (_selectedProvider != value)
                {
                    _selectedProvider = value;
                    // Refresh reruns FilterPlans over every plan with the new provider before
                    // bindings hear of the change.
                    _plansViewSource.View.Refresh();
                    OnPropertyChanged(nameof(SelectedProvider));
                }
            }
        }

        public City SelectedCity
        {
            get => _selectedCity;
            set
            {
                // A city whose Name equals that text is ignored: the old selection stays and no
                // change is raised. There is no equality check, so assigning the current city
                // again still raises PropertyChanged.
                if (value != null && value.Name == "1 thành phố") return;
                _selectedCity = value;
                OnPropertyChanged(nameof(SelectedCity));
            }
        }

        public Plan SelectedPlan
        {
            get => _selectedPlan;
            set
            {
                if (_selectedPlan != value)
                {
                    // Clearing every flag before setting one keeps at most one plan in _plans
                    // marked IsSelected.
                    foreach (var plan in _plans)
                        plan.IsSelected = false;

                    _selectedPlan = value;
                    if (_selectedPlan != null)
                        _selectedPlan.IsSelected = true;

                    OnPropertyChanged(nameof(SelectedPlan));

                    // The price follows the plan: its first available price, or null when the plan
                    // has no prices.
                    SelectedPrice = GetFirstPrice(_selectedPlan?.Prices);
                    _plansViewSource.View.Refresh();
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
                }
            }
        }
        // Helper lấy giá đầu tiên khả dụng
        private string GetFirstPrice(Prices prices)
        {
            // Preference is daily, then weekly, then monthly, in the same text format that
            // UpdatePriceList in BuyDetailProxyUSAViewModel builds. For example, Daily null and
            // Weekly 50000 give "50,000 đ/tuần".
            if (prices == null) return null;
            if (prices.Daily != null) return $"{prices.Daily:N0} đ/ngày";
            if (prices.Weekly != null) return $"{prices.Weekly:N0} đ/tuần";
            if (prices.Monthly != null) return $"{prices.Monthly:N0} đ/tháng";
            return null;
        }
        public ICommand SelectPlanCommand { get; }
        /// <summary>
        /// One client is reused for every load; the Authorization header is replaced on each call.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly ObservableCollection<Plan> _plans = new ObservableCollection<Plan>();
        public BuyProxydanCuVietNamViewModel()
        {
            // The source and the Filter handler are attached before SelectedProvider is set,
            // because its setter calls View.Refresh.
            _plansViewSource = new CollectionViewSource { Source = _plans };
            _plansViewSource.Filter += FilterPlans;
            SelectPlanCommand = new RelayCommand<object>(SelectPlan);
            // Starts as "random", so at first only plans with a city whose Location contains
            // "random" are shown.
            SelectedProvider = "random";

            // Not awaited, so the constructor returns before the plans arrive. Errors are handled
            // inside GetResidentialPlansAsync.
            LoadDataAsync();
        }
        private void SelectPlan(object parameter)
        {
            // The command parameter must be a Plan; anything else, null included, shows the
            // warning instead.
            if (parameter is Plan selectedPlan)
            {
                SelectedPlan = selectedPlan;
                MessageBox.Show("Bạn đã chọn gói: " + selectedPlan.PlanCode);
                string network = GetNetworkByPlan(selectedPlan);
                var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
                if (mainWindow != null)
                {
                    mainWindow.ProxyPages.Children.Clear();
                    mainWindow.ProxyPages.Children.Add(new BuyDetailProxyDanCuVietNam(selectedPlan.PlanCode, selectedPlan.MinTimeChangeBySecond, selectedPlan.Prices, network, selectedPlan.Protocols,selectedPlan.Cities, this));
                }
            }
            else
            {
                MessageBox.Show("Vui lòng chọn gói trước!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// With cities, the first city's Location decides through GetNetworkByLocation. Once
        /// FilterPlans has run, a DCVN23 city carries "17" and comes out as "Viettel". Without
        /// cities the map's own code is returned, for example "fpt" for FPT34, and unknown codes
        /// give "Random".
        /// </summary>
        private string GetNetworkByPlan(Plan plan)
        {
            if (plan.Cities != null && plan.Cities.Count > 0)
            {
                string location = plan.Cities[0].Location;
                return GetNetworkByLocation(location);
            }
            var planToNetworkMap = new Dictionary<string, string>()
            {
                { "FPT34", "fpt" },
                { "DCVN29", "fpt" },
                { "FPT33", "fpt" },
                { "DCVN30", "fpt" },
                { "DCVN31", "fpt" },
                { "FPT32", "fpt" },
                { "DCVN12", "fpt" },
                { "DCVN9", "fpt" },

                { "DCVN23", "17" },
                { "DCVN24", "17" },
                { "DCVN25", "17" },
                
                { "DCVN26", "vina" },
                { "DCVN27", "vina" },
                { "DCVN28", "vina" },
                { "DCVN21", "vina" },
                { "DCVN22", "vina" },
                { "4GVINAPHONE", "vina" },

                { "4GMOBIFONE", "mobi" }
            };
            if (planToNetworkMap.TryGetValue(plan.PlanCode, out string network))
            {
                return network;
            }
            return "Random";
        }

        /// <summary>
        /// Matching is by lowercase substring in the order 17, vina, mobi, fpt, and the first hit
        /// wins. For example, "FPT" gives "FPT", and a location containing both "vina" and "17"
        /// gives "Viettel".
        /// </summary>
        private string GetNetworkByLocation(string location)
        {
            if (string.IsNullOrEmpty(location))
                return "Random";

            location = location.ToLower();

            if (location.Contains("17"))
                return "Viettel";
            if (location.Contains("vina"))
                return "Vinaphone";
            if (location.Contains("mobi"))
                return "Mobifone";
            if (location.Contains("fpt"))
                return "FPT";

            return "Random";
        }
        private async Task LoadDataAsync()
        {
            await GetResidentialPlansAsync();
        }
        public async Task GetResidentialPlansAsync()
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
                // Only the API base URL is shared with BuyDetailProxyUSAViewModel; the token comes
                // from this class's own GetAuthToken.
                string url = BuyDetailProxyUSAViewModel.GetApiBaseUrl() + "/proxy/dan-cu-viet-nam/plans";
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                var response = await _httpClient.GetAsync(url);
                var jsonResponse = await response.Content.ReadAsStringAsync();


                if (!response.IsSuccessStatusCode)
                {
                    MessageBox.Show($"Lỗi tải dữ liệu: {response.StatusCode} - {response.ReasonPhrase}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // A body that parses to null or has no Plans is reported as invalid. An empty
                // Plans list is accepted and just empties the view.
                var apiResponse = JsonConvert.DeserializeObject<ApiResponse>(jsonResponse);
                if (apiResponse?.Plans != null)
                {
                    // The old plans are replaced in place, so PlansView keeps the same source
                    // collection.
                    _plans.Clear();
                    foreach (var plan in apiResponse.Plans)
                    {
                        plan.IsSelected = false;
                        _plans.Add(plan);
                    }
                    // Refresh runs FilterPlans over the new plans, which also rewrites their city
                    // locations before a plan is selected.
                    _plansViewSource.View.Refresh();
                    // With no plans, SelectedPlan and SelectedPrice keep their old values.
                    if (_plans.Count > 0)
                    {
                        if (SelectedPlan != null)
                        {
                            // Tìm lại đúng object từ list mới, tránh gán object cũ không tồn tại trong list mới!
                            var foundPlan = _plans.FirstOrDefault(p => p.PlanCode == SelectedPlan.PlanCode);
                            if (foundPlan != null)
                                SelectedPlan = foundPlan;
                            else
                                SelectedPlan = _plans.First();
                        }
                        else
                        {
                            // Setting SelectedPlan also sets IsSelected, picks the first price and
                            // refreshes the view again.
                            SelectedPlan = _plans.First();
                        }
                    }
                }
                else
                {
                    MessageBox.Show("Dữ liệu không hợp lệ!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi tải dữ liệu: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Called once per plan on every refresh. Besides deciding visibility, it overwrites the
        /// Location of every city of a mapped plan with that plan's network code; for example, each
        /// city of DCVN26 becomes "vina". Unmapped plans keep the locations from the API.
        /// </summary>
        private void FilterPlans(object sender, FilterEventArgs e)
        {
            if (e.Item is Plan plan)
            {
                var planToNetworkMap = new Dictionary<string, string>()
                {
                    { "FPT34", "fpt" },
                    { "DCVN29", "fpt" },
                    { "FPT33", "fpt" },
                    { "DCVN30", "fpt" },
                    { "DCVN31", "fpt" },
                    { "FPT32", "fpt" },
                    { "DCVN12", "fpt" },
                    { "DCVN9", "fpt" },

                    { "DCVN23", "17" },
                    { "DCVN24", "17" },
                    { "DCVN25", "17" },
                
                    { "DCVN26", "vina" },
                    { "DCVN27", "vina" },
                    { "DCVN28", "vina" },
                    { "DCVN21", "vina" },
                    { "DCVN22", "vina" },
                    { "4GVINAPHONE", "vina" },

                    { "4GMOBIFONE", "mobi" }
                };
                if (planToNetworkMap.ContainsKey(plan.PlanCode))
                {
                    foreach (var city in plan.Cities)
                    {
                        city.Location = planToNetworkMap[plan.PlanCode];
                    }
                }
                // A null or empty provider shows every plan.
                if (string.IsNullOrEmpty(SelectedProvider))
                {
                    e.Accepted = true;
                    return;
                }
                string providerNormalized = SelectedProvider.ToLower();
                // A plan is shown when any of its cities matches, so a plan with no cities is
                // hidden. For example, provider "Viettel" becomes "viettel" and accepts a plan
                // whose city Location is "17". A provider name outside the five cases hides every
                // plan.
                e.Accepted = plan.Cities.Any(city =>
                {
                    string location = city.Location?.ToLower() ?? "";
                    switch (providerNormalized)
                    {
                        case "random":
                            return location.Contains("random");
                        case "vinaphone":
                            return location.Contains("vina");
                        case "fpt":
                            return location.Contains("fpt");
                        case "mobifone":
                            return location.Contains("mobi");
                        case "viettel":
                            return location.Contains("17");
                        default:
                            return false;
                    }
                });
            }
        }
        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public string SelectedNetwork
        {
            get => _selectedNetwork;
            set
            {
                _selectedNetwork = value;
                OnPropertyChanged(nameof(SelectedNetwork));
            }
        }
        private string _selectedNetwork;
        /// <summary>
        /// Same lookup as BuyDetailProxyUSAViewModel.GetAuthToken: the token of the first open
        /// MainScreen's view model, or null.
        /// </summary>
        private string GetAuthToken()
        {
            var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
            var vm = mainWindow?.DataContext as MainScreenViewModel;
            return vm?.AccessToken;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the caller's name when none is given; the setters here pass
        /// nameof anyway.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
