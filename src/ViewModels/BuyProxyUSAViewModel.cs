using System.Windows;
using ObsaVan.Enum;
using ObsaVan.Views;
using static ObsaVan.Models.DatacenterUnlimitedBandwidthModel;

namespace ObsaVan.ViewModels
{
    /// <summary>
    /// USA plan list: the rotating list of BuyProxyType.USA, whose plans open BuyDetailProxyUSA.
    /// </summary>
    public class BuyProxyUSAViewModel : ProxyxoayDatacenterUnlimitedBandwidthViewmodel
    {
        public BuyProxyUSAViewModel() : base(BuyProxyType.USA)
        {
        }

        protected override UIElement CreateDetailView(Plan plan) =>
            new BuyDetailProxyUSA(plan.PlanCode, plan.MinTimeChangeBySecond, plan.Prices, plan.Protocols,
                plan.Cities, TypeNetwork);
    }
}
