/*
 * Parameterless control that creates its own BuyProxyUSAViewModel and binds it as DataContext on
 * construction.
 */
using ObsaVan.ViewModels;

namespace ObsaVan.Views
{
    public partial class BuyProxyUSAView : System.Windows.Controls.UserControl
    {
        public BuyProxyUSAView()
        {
            InitializeComponent();
            DataContext = new BuyProxyUSAViewModel();
        }
    }
}
