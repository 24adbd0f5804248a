/*
 * User control that builds a BuyDetailDatacenterUnlimitedBandwidthViewModel from the plan, prices,
 * protocols, cities, network type and parent list view model it receives, and binds it as
 * DataContext.
 */
using System.Collections.Generic;
using ObsaVan.Models;
using ObsaVan.ViewModels;

namespace ObsaVan.Views
{
    public partial class BuyDetailDatacenterUnlimitedBandwidth : System.Windows.Controls.UserControl
    {
        public BuyDetailDatacenterUnlimitedBandwidth(string planCode, int minTimeChangeBySecond,
            DatacenterUnlimitedBandwidthModel.Prices prices, List<string> protocols,
            List<DatacenterUnlimitedBandwidthModel.City> cities, string typeNetwork,
            ProxyxoayDatacenterUnlimitedBandwidthViewmodel listViewModel)
        {
            InitializeComponent();
            // Create and set the ViewModel
            DataContext = new BuyDetailDatacenterUnlimitedBandwidthViewModel(planCode, minTimeChangeBySecond, prices,
                protocols, cities, typeNetwork, listViewModel);
        }

        /// <summary>
        /// Only the typed text is tested, not the box's resulting value: "7" passes and "a" is
        /// blocked.
        /// </summary>
        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Prevent non-numeric input
            e.Handled = !int.TryParse(e.Text, out _);
        }
    }
}
