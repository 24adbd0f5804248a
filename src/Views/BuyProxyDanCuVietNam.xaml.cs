/*
 * Parameterless control that creates its own BuyProxydanCuVietNamViewModel as DataContext.
 */
using ObsaVan.ViewModels;

namespace ObsaVan.Views;

public partial class BuyProxyDanCuVietNam : System.Windows.Controls.UserControl
{
    public BuyProxyDanCuVietNam()
    {
        InitializeComponent();
        DataContext = new BuyProxydanCuVietNamViewModel();
    }
}
