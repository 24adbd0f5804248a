/*
 * Backs the renew dialog of one proxy with a chosen period key and a renew command. The command
 * posts a renew action to the actions endpoint of the proxy's type on the default domain. After a
 * non-null reply it reloads the main window's user data, then raises RequestClose so the dialog
 * can close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ObsaVan.Commands;
using ObsaVan.Enum;
using ObsaVan.Models;
using ObsaVan.Views;

namespace ObsaVan.ViewModels
{
    /// <summary>
    /// The renew dialog of one proxy: the chosen period is bought through the actions endpoint of
    /// the proxy's product, which charges the balance.
    /// </summary>
    public class RenewProxyViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Sent as the period of the renew body, so it holds a Periods key rather than a label; it
        /// starts at monthly.
        /// </summary>
        private string _selectedPeriod = "monthly";

        public RenewProxyViewModel(Proxy proxy, ProxyType proxyType)
        {
            Proxy = proxy;
            // The command parameter is ignored; the renew reads everything it needs from Proxy and
            // SelectedPeriod.
            RenewCommand = new RelayCommand<object>(async _ => await RenewAsync());
        }

        public event Action RequestClose;

        public Proxy Proxy { get; }

        /// <summary>
        /// The key is the period name sent to the server; the value is a Vietnamese label for it.
        /// </summary>
        public Dictionary<string, string> Periods { get; } = new()
        {
            { "daily", "1 ngày" },
            { "weekly", "1 tuần" },
            { "monthly", "1 tháng" }
        };

        public string SelectedPeriod
        {
            get => _selectedPeriod;
            set { _selectedPeriod = value; OnPropertyChanged(nameof(SelectedPeriod)); }
        }

        public ICommand RenewCommand { get; }

        private async Task RenewAsync()
        {
            // For a proxy with UId abc and the default choice, this sends {action: renew, uId:
            // abc, period: monthly} to the domain's /proxy/{Proxy.Type}/actions.
            var body = new { action = "renew", uId = Proxy.UId, period = SelectedPeriod };
            var reply = await BaseChangeIpProxy.PostActionAsync(
                $"{DomainManager.GetDefaultDomain().ApiBaseUrl}/proxy/{Proxy.Type}/actions", body, true);
            if (reply != null)
            {
                // The reload runs before RequestClose, so the main window's data are refreshed by
                // the time the dialog goes away.
                var mainViewModel = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault()?.DataContext as MainScreenViewModel;
                await mainViewModel.LoadUserDataAsync();
                RequestClose?.Invoke();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
