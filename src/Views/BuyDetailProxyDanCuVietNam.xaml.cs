/*
 * User control that builds a BuyDetailProxyDanCuVietNamViewModel from its constructor arguments
 * and sets it as DataContext. Those arguments include the selected network and the parent
 * BuyProxydanCuVietNamViewModel. Its code-behind adds only a numeric filter on typed text.
 */
using System.Collections.Generic;
using ObsaVan.Models;
using ObsaVan.ViewModels;

namespace ObsaVan.Views
{
    public partial class BuyDetailProxyDanCuVietNam : System.Windows.Controls.UserControl
    {
        public BuyDetailProxyDanCuVietNam(string planCode, int minTimeChangeBySecond,
            DatacenterUnlimitedBandwidthModel.Prices prices,
            string selectedNetwork,
            List<string> protocols,
            List<DatacenterUnlimitedBandwidthModel.City> cities,
            BuyProxydanCuVietNamViewModel listViewModel)
        {
            InitializeComponent();

            // Create and set the ViewModel
            DataContext = new BuyDetailProxyDanCuVietNamViewModel(planCode, minTimeChangeBySecond, prices,
                selectedNetwork, protocols, cities, listViewModel);
        }

        /// <summary>
        /// Each typed chunk is tested on its own with int.TryParse, so no bound applies to the
        /// box's full value.
        /// </summary>
        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Prevent non-numeric input
            e.Handled = !int.TryParse(e.Text, out _);
        }

        private void ComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }
    }
}
