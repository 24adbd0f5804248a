/*
 * Hosts a view model built from the given BuyProxyType and forwards the country code held in a
 * checked radio button's Tag to that view model's SelectedCountry.
 */
using System.Windows;
using System.Windows.Controls;
using ObsaVan.Enum;

namespace ObsaVan.Views
{
    public partial class ProxyxoayDatacenterUnlimitedBandwidth : UserControl
    {
        public ProxyxoayDatacenterUnlimitedBandwidth(BuyProxyType proxyType)
        {
            InitializeComponent();

            DataContext = new ProxyxoayDatacenterUnlimitedBandwidthViewmodel(proxyType);
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radioButton)
            {
                string countryCode = radioButton.Tag as string;
                if (countryCode != null)
                {
                    var viewModel = DataContext as ProxyxoayDatacenterUnlimitedBandwidthViewmodel;
                    // A Checked event raised during InitializeComponent finds no view model yet,
                    // because DataContext is assigned afterwards, and is ignored. The inequality
                    // check skips reassigning a code that is already selected.
                    if (viewModel != null && viewModel.SelectedCountry != countryCode) 
                    {
                        viewModel.SelectedCountry = countryCode;
                    }
                }
            }
        }

    }
}
