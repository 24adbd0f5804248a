using System.Collections.Generic;
using System.Windows;
using ObsaVan.Views;
using static ObsaVan.Models.DatacenterUnlimitedBandwidthModel;

namespace ObsaVan.ViewModels
{
    /// <summary>
    /// Order screen of one plan from the rotating datacenter list (or that list's USA form): the US
    /// order with the list's product, going back to that list.
    /// </summary>
    public class BuyDetailDatacenterUnlimitedBandwidthViewModel : BuyDetailProxyUSAViewModel
    {
        private readonly ProxyxoayDatacenterUnlimitedBandwidthViewmodel _listViewModel;

        public BuyDetailDatacenterUnlimitedBandwidthViewModel(string planCode, int minTimeChangeBySecond, Prices prices,
            List<string> protocols, List<City> cities, string typeNetwork, ProxyxoayDatacenterUnlimitedBandwidthViewmodel listViewModel)
            : base(planCode, minTimeChangeBySecond, prices, protocols, cities, typeNetwork)
        {
            _listViewModel = listViewModel;
        }

        protected override string ProductSegment => _listViewModel.ProductSegment;

        protected override UIElement CreateListView() =>
            new ProxyxoayDatacenterUnlimitedBandwidth(_listViewModel.ProxyType) { DataContext = _listViewModel };
    }
}
