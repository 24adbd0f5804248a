/*
 * Window whose second constructor chains to the first to build the UI, then binds a
 * NoteProxyViewModel for the given proxy and type.
 */
using System.Windows;
using ObsaVan.Enum;
using ObsaVan.ViewModels;
using Proxy = ObsaVan.Models.Proxy;

namespace ObsaVan.Views
{
    public partial class NoteProxy : Window
    {
        public NoteProxy()
        {
            InitializeComponent();
        }

        public NoteProxy(Proxy proxy, ProxyType proxyType) : this()
        {
            DataContext = new NoteProxyViewModel(proxy, proxyType);
        }
    }
}
