using ObsaVan.ViewModels;

namespace ObsaVan.Views
{
    public partial class BuyProxyIPstatic : System.Windows.Controls.UserControl
    {
        public BuyProxyIPstatic()
        {
            InitializeComponent();
            DataContext = new BuyProxyIPstaticViewModel(); // Set DataContext
        }

        /// <summary>
        /// Each radio button reloads the list of its own plan code.
        /// </summary>
        private void RS1RadioButton_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is BuyProxyIPstaticViewModel viewModel)
            {
                viewModel.SelectedPlanCode = "RS1";
                // Radio buttons that are not in the same group are unchecked by hand.
                RS2RadioButton.IsChecked = false; // Unselect RS2
                viewModel.LoadDataByPlanCode(viewModel.SelectedPlanCode); // Refresh the list
            }
        }

        private void RS2RadioButton_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is BuyProxyIPstaticViewModel viewModel)
            {
                viewModel.SelectedPlanCode = "RS2";
                RS1RadioButton.IsChecked = false; // Unselect RS1
                viewModel.LoadDataByPlanCode(viewModel.SelectedPlanCode); // Refresh the list
            }
        }

        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Prevent non-numeric input
            e.Handled = !int.TryParse(e.Text, out _);
        }
    }
}
