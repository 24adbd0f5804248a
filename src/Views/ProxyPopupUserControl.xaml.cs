/*
 * Hosts the proxy popup markup and binds it to the given view model through DataContext.
 */
using System.Windows.Controls;
using ObsaVan.Models;

namespace ObsaVan.Views
{
    public partial class ProxyPopupUserControl : UserControl
    {
        public ProxyPopupUserControl(IProxyViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel; 
        }
    }
}
