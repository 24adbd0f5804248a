/*
 * Modal dialog that records HTTP, SOCKS5 or AUTO from three radio buttons and closes with a true
 * or false DialogResult.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObsaVan.Views
{
    public partial class ProxyTypeSelectionDialog : Window
    {
        public string SelectedProtocol { get; private set; }

        public ProxyTypeSelectionDialog()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (HttpRadioButton.IsChecked == true)
            {
                SelectedProtocol = "HTTP";
            }
            else if (Socks5RadioButton.IsChecked == true)
            {
                SelectedProtocol = "SOCKS5";
            }
            else if (AutoRadioButton.IsChecked == true)
            {
                SelectedProtocol = "AUTO";
            }

            // If no radio button is checked, SelectedProtocol keeps its previous value, which is
            // null on first use, yet the result is still true.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
