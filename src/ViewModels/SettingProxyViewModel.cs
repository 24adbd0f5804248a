/*
 * Holds one proxy and its product type for the proxy settings dialog to bind to. Replacing
 * SelectedProxy raises a change notification, while ProxyType is fixed at construction.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ObsaVan.Enum;
using ObsaVan.Models;

namespace ObsaVan.ViewModels
{
    public class SettingProxyViewModel : INotifyPropertyChanged
    {
        private readonly ProxyType _proxyType;
        private Proxy _selectedProxy;

        public Proxy SelectedProxy
        {
            get => _selectedProxy;
            set
            {
                _selectedProxy = value;
                OnPropertyChanged(nameof(SelectedProxy));
            }
        }

        public ProxyType ProxyType => _proxyType;

        /// <summary>
        /// SelectedProxy is set through its setter, so PropertyChanged is raised before any handler
        /// can be attached and reaches no listener.
        /// </summary>
        public SettingProxyViewModel(Proxy selectedProxy, ProxyType proxyType)
        {
            SelectedProxy = selectedProxy;
            _proxyType = proxyType;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
