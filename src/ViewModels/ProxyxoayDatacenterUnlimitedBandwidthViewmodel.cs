/*
 * Lists the purchasable plans of the rotating datacenter product, or of the backconnect
 * residential product for BuyProxyType.USA. Plans are fetched through
 * BuyDetailProxyUSAViewModel.GetPlansReplyAsync into Plans. They load once from the constructor
 * and again whenever SelectedCountry changes, and the country filter is sent only for the
 * datacenter product. Choosing a plan replaces the main window's page with the overridable
 * CreateDetailView, which passes this view model on.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using ObsaVan.Commands;
using ObsaVan.Enum;
using ObsaVan.ViewModels;
using ObsaVan.Views;
using static ObsaVan.Models.DatacenterUnlimitedBandwidthModel;

// In the root namespace: its view file imports neither ObsaVan.ViewModels nor ObsaVan.Models.
namespace ObsaVan
{
    /// <summary>
    /// Plan list of the rotating datacenter product, or of the USA product for BuyProxyType.USA.
    /// The datacenter list is loaded for the chosen country; choosing a plan opens its order screen.
    /// </summary>
    public class ProxyxoayDatacenterUnlimitedBandwidthViewmodel : INotifyPropertyChanged
    {
        /// <summary>
        /// The first load, started by the constructor, queries this country for the datacenter
        /// product.
        /// </summary>
        private string _selectedCountry = "VN";
        private bool _isLoading;

        public BuyProxyType ProxyType { get; }
        public ObservableCollection<Plan> Plans { get; } = new ObservableCollection<Plan>();
        public ICommand SelectPlanCommand { get; }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        public string SelectedCountry
        {
            get => _selectedCountry;
            set
            {
                // Setting the same country again does not trigger a reload.
                if (_selectedCountry != value)
                {
                    _selectedCountry = value;
                    OnPropertyChanged(nameof(SelectedCountry));
                    // The load is started without awaiting, so the setter returns before Plans
                    // changes.
                    LoadPlansAsync();
                }
            }
        }

        internal string ProductSegment => ProxyType == BuyProxyType.USA ? "backconnect-residential" : "rotating-datacenter";

        protected string TypeNetwork => ProxyType == BuyProxyType.USA ? "Residential" : "Datacenter";

        public ProxyxoayDatacenterUnlimitedBandwidthViewmodel(BuyProxyType proxyType)
        {
            ProxyType = proxyType;
            SelectPlanCommand = new RelayCommand<object>(SelectPlan);
            LoadPlansAsync();
        }

        private void SelectPlan(object parameter)
        {
            var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
            // Does nothing unless the parameter is a Plan and a MainScreen window is open.
            if (parameter is Plan plan && mainWindow != null)
            {
                mainWindow.ProxyPages.Children.Clear();
                mainWindow.ProxyPages.Children.Add(CreateDetailView(plan));
            }
        }

        protected virtual UIElement CreateDetailView(Plan plan) =>
            new BuyDetailDatacenterUnlimitedBandwidth(plan.PlanCode, plan.MinTimeChangeBySecond, plan.Prices,
                plan.Protocols, plan.Cities, TypeNetwork, this);

        public async Task LoadPlansAsync()
        {
            // USA gives "/proxy/backconnect-residential/plans". Otherwise, with the default
            // country, the path is "/proxy/rotating-datacenter/plans?country=VN".
            string path = "/proxy/" + ProductSegment + "/plans";
            if (ProxyType != BuyProxyType.USA)
                path += "?country=" + SelectedCountry;
            IsLoading = true;
            // A reply only counts when its Plans list is not null. IsLoading is cleared before the
            // result is checked.
            var apiResponse = await BuyDetailProxyUSAViewModel.GetPlansReplyAsync<ApiResponse>(path, reply => reply.Plans != null);
            IsLoading = false;
            // On a null result the previous plans stay on screen.
            if (apiResponse == null)
                return;
            Plans.Clear();
            foreach (var plan in apiResponse.Plans)
                Plans.Add(plan);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
