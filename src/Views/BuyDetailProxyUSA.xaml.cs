/*
 * User control that sets a BuyDetailProxyUSAViewModel, built from the selected plan and its price,
 * protocol and city data, as its DataContext. Unlike the other detail views, it takes no parent
 * list view model.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ObsaVan.Models;
using ObsaVan.ViewModels;

namespace ObsaVan.Views
{
    public partial class BuyDetailProxyUSA : System.Windows.Controls.UserControl
    {
        public BuyDetailProxyUSA(string selectedPlanCode, int minTimeChangeBySecond,
            DatacenterUnlimitedBandwidthModel.Prices prices, List<string> protocols,
            List<DatacenterUnlimitedBandwidthModel.City> cities, string typeNetwork)
        {
            InitializeComponent();

            // Create and set the ViewModel
            DataContext = new BuyDetailProxyUSAViewModel(selectedPlanCode, minTimeChangeBySecond, prices, protocols,
                cities, typeNetwork);
        }

        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Prevent non-numeric input
            var regex = new Regex("[^0-9]+");
            // Any character outside 0-9 in the typed text blocks the whole input, for example "a"
            // or "-".
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
