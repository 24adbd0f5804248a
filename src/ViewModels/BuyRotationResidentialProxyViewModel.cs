using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using ObsaVan.Commands;
using ObsaVan.Models;
using ObsaVan.Views;

namespace ObsaVan.ViewModels
{
    /// <summary>
    /// Rotating residential package: loads the plan's countries, price and code, fills the cities of
    /// the chosen country and opens the order page.
    /// </summary>
    public class BuyRotationResidentialProxyViewModel : BaseProxyPackageViewModel
    {
        public ICommand CreateProxyCommand { get; }

        public BuyRotationResidentialProxyViewModel()
        {
            CreateProxyCommand = new RelayCommand<object>(_ => OpenCreateProxy());
            PropertyChanged += async (s, e) =>
            {
                if (e.PropertyName == "SelectedCountry")
                    await LoadCitiesByCountryAsync(SelectedCountry);
            };

            // Not awaited; errors are shown inside LoadPlanAsync.
            LoadPlanAsync();
        }

        public async Task LoadPlanAsync()
        {
            try
            {
                var token = CreateRoationResidentalProxyViewModel.GetAuthToken();
                if (string.IsNullOrEmpty(token))
                {
                    MessageBox.Show("Bạn chưa đăng nhập. Vui lòng đăng nhập trước.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var response = await httpClient.GetAsync(DomainManager.GetDefaultDomain().ApiBaseUrl + "/proxy/dan-cu-xoay-ip/plans");
                    var responseBody = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        MessageBox.Show($"Lỗi tải dữ liệu: {response.StatusCode} - {response.ReasonPhrase}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    var jsonResponse = JObject.Parse(responseBody);
                    var countries = jsonResponse["countries"]?.ToObject<ObservableCollection<ObsaVan.Models.RoationResidentalModels.Country>>();
                    if (countries == null)
                    {
                        MessageBox.Show("Dữ liệu không hợp lệ!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    PlanCode = jsonResponse["planCode"]?.ToString();
                    Price = $"{(decimal?)jsonResponse["price"]:N0} VNĐ";
                    AvailableCountries = countries;
                    CountryList = new ObservableCollection<string>(countries.Select(c => c.Name));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi tải dữ liệu: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenCreateProxy()
        {
            var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
            if (mainWindow != null)
            {
                mainWindow.ProxyPages.Children.Clear();
                mainWindow.ProxyPages.Children.Add(new CreateRoationResidentalProxy(
                    new CreateRoationResidentalProxyViewModel(SelectedCountry, Price, PlanCode, AvailableCities, AvailableCountries, this)));
            }
        }
    }
}
