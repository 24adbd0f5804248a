using ObsaVan.ViewModels;

namespace ObsaVan.Views
{
    /// <summary>
    /// Country and city choice of the rotating residential package. Without a view model it makes a
    /// new one; the order page's back button hands its previous one back.
    /// </summary>
    public partial class BuyRotationResidentialProxy : System.Windows.Controls.UserControl
    {
        public BuyRotationResidentialProxy(BuyRotationResidentialProxyViewModel viewModel = null)
        {
            InitializeComponent();
            DataContext = viewModel ?? new BuyRotationResidentialProxyViewModel();
        }
    }
}
