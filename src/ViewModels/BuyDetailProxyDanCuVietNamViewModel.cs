using System.Collections.Generic;
using System.Windows;
using ObsaVan.Views;
using static ObsaVan.Models.DatacenterUnlimitedBandwidthModel;

namespace ObsaVan.ViewModels
{
    /// <summary>
    /// Order screen of one Vietnamese residential plan: the US order with its own product, the
    /// carrier shown as the network type, and the plan list it came from as the back target.
    /// </summary>
    public class BuyDetailProxyDanCuVietNamViewModel : BuyDetailProxyUSAViewModel
    {
        private readonly BuyProxydanCuVietNamViewModel _listViewModel;

        public BuyDetailProxyDanCuVietNamViewModel(string planCode, int minTimeChangeBySecond, Prices prices,
            string selectedNetwork, List<string> protocols, List<City> cities, BuyProxydanCuVietNamViewModel listViewModel)
            : base(planCode, minTimeChangeBySecond, prices, protocols, cities, selectedNetwork)
        {
            _listViewModel = listViewModel;
        }

        protected override string ProductSegment => "dan-cu-viet-nam";

        protected override UIElement CreateListView() => new BuyProxyDanCuVietNam { DataContext = _listViewModel };
    }
}
