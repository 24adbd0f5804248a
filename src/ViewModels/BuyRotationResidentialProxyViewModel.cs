/*
 * Loads the rotating residential plan into the base package fields PlanCode, Price,
 * AvailableCountries and CountryList, and reloads cities whenever SelectedCountry changes.
 * CreateProxyCommand replaces the main window's page with an order page built from the current
 * selection, the available cities and countries, and this view model.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using ObsaVan.Commands;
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
            // Listens to its own notifications, so any set of SelectedCountry, including one from
            // the view, starts a city reload.
            PropertyChanged += async (s, e) =>
            {
                if (e.PropertyName == "SelectedCountry")
                    await LoadCitiesByCountryAsync(SelectedCountry);
            };

            // Not awaited; the plans loader shows any error.
            LoadPlanAsync();
        }

        public async Task LoadPlanAsync()
        {
            // Accepts only replies whose countries field is an array; anything else gives null and
            // leaves the lists as they were.
            var jsonResponse = await BuyDetailProxyUSAViewModel.GetPlansReplyAsync<JObject>("/proxy/dan-cu-xoay-ip/plans",
                reply => reply["countries"] is JArray);
            if (jsonResponse == null)
                return;
            var countries = jsonResponse["countries"].ToObject<ObservableCollection<ObsaVan.Models.RoationResidentalModels.Country>>();
            PlanCode = jsonResponse["planCode"]?.ToString();
            // A missing price formats as empty, which leaves just " VNĐ"; 1500000 shows as
            // "1,500,000 VNĐ" under a culture with comma separators.
            Price = $"{(decimal?)jsonResponse["price"]:N0} VNĐ";
            AvailableCountries = countries;
            CountryList = new ObservableCollection<string>(countries.Select(c => c.Name));
        }

        private void OpenCreateProxy()
        {
            var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
            // Without an open main window the command does nothing.
            if (mainWindow != null)
            {
                mainWindow.ProxyPages.Children.Clear();
                mainWindow.ProxyPages.Children.Add(new CreateRoationResidentalProxy(
                    new CreateRoationResidentalProxyViewModel(SelectedCountry, Price, PlanCode, AvailableCities, AvailableCountries, this)));
            }
        }
    }
}
