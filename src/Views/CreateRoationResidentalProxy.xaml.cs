using System.Windows;
using ObsaVan.ViewModels;

namespace ObsaVan.Views
{
    /// <summary>
    /// Order page of a rotating residential proxy.
    /// </summary>
    public partial class CreateRoationResidentalProxy : System.Windows.Controls.UserControl
    {
        public CreateRoationResidentalProxy(CreateRoationResidentalProxyViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            ((CreateRoationResidentalProxyViewModel)DataContext).Submit();
        }

        /// <summary>
        /// Goes back to the country choice with the view model it came from.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
            if (mainWindow != null)
            {
                mainWindow.ProxyPages.Children.Clear();
                mainWindow.ProxyPages.Children.Add(new BuyRotationResidentialProxy(((CreateRoationResidentalProxyViewModel)DataContext).PreviousViewModel));
            }
        }
    }
}
