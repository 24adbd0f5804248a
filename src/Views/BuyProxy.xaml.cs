/*
 * Purchase view bound to a BuyProxyViewModel supplied by the caller. Plan and country radio
 * buttons push their bound PlanInfo or CountryInfo into that view model. Hyperlinks open through
 * the system shell, and a quantity box accepts only values from 1 to 10.
 */
using System;
using ObsaVan.Models;
using ObsaVan.ViewModels;

namespace ObsaVan.Views
{
    public partial class BuyProxy : System.Windows.Controls.UserControl
    {
        public BuyProxy(BuyProxyViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel; // Gán ViewModel được truyền
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute opens the URI with the system's default handler. The event is then
            // marked handled.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
            e.Handled = true;
        }

        private void OnServerSelected(object sender, System.Windows.RoutedEventArgs e)
        {
            // Does nothing unless both the sender's bound item and this control's DataContext have
            // the expected types.
            if (sender is System.Windows.Controls.RadioButton radioButton && radioButton.DataContext is PlanInfo plan)
            {
                if (DataContext is BuyProxyViewModel viewModel)
                {
                    viewModel.SelectedPlan = plan;
                    viewModel.UpdateCountries(); // Update available countries
                }
            }
        }

        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            var textBox = sender as System.Windows.Controls.TextBox;
            // Validates the text as it would be after this keystroke. With "1" in the box, typing
            // "0" makes 10 and is allowed, while typing "1" makes 11 and is blocked. A "0" typed
            // into an empty box is blocked too.
            var newText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength)
                .Insert(textBox.SelectionStart, e.Text);
            if (!int.TryParse(newText, out int value) || value < 1 ||
                value > 10)
            {
                e.Handled = true;
            }
        }

        private void RadioButton_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.RadioButton radioButton &&
                radioButton.DataContext is CountryInfo country)
            {
                if (DataContext is BuyProxyViewModel viewModel)
                {
                    viewModel.SelectedCountryForIP = country; // Continue to update SelectedCountryForIP
                }
            }
        }
    }
}
