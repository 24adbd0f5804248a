/*
 * Serves as the view used without a login and owns a NoLoginViewModel. On construction it starts,
 * without waiting, a pass that restarts forwarding for each saved proxy row whose ForwardPort
 * parses as an integer. The host sets the login flag through SetLoginStatus, calls Cleanup to turn
 * off system-wide forwarding when ProxyManager has an active system proxy, and calls
 * OnApplicationExit on shutdown. The login button raises NavigateToLogin so the host can switch
 * screens.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObsaVan.Models;
using ObsaVan.Services;
using ObsaVan.ViewModels;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace ObsaVan.Views
{
    public partial class NoLogin : UserControl
    {
        // Event để thông báo chuyển về màn hình đăng nhập
        public event EventHandler NavigateToLogin;

        private NoLoginViewModel _viewModel;

        public NoLogin()
        {
            InitializeComponent();
            _viewModel = new NoLoginViewModel();
            DataContext = _viewModel;
            // The task is discarded, so the constructor returns at the first await and exceptions
            // from the restore are not observed here; _viewModel is already assigned when the
            // restore starts.
            _ = RestoreForwardsAsync();
        }

        // The saved list keeps each row's forward port; serve it again, since the last exit stopped them all.
        private async Task RestoreForwardsAsync()
        {
            // Iterating a copy keeps the loop valid if ProxyItems changes during the awaits.
            foreach (var proxy in _viewModel.ProxyItems.ToList())
            {
                // Rows with a null, empty, "N/A" or other non-numeric port are skipped, while
                // "8080" restarts on port 8080; rows are restarted one at a time, each awaited
                // before the next.
                if (int.TryParse(proxy.ForwardPort, out int port))
                {
                    await _viewModel.StartProxyForwardingAsync(proxy, port, "Reconnect");
                }
            }
        }

        // Method public để Parent Window có thể gọi
        public void SetLoginStatus(bool isLoggedIn)
        {
            if (_viewModel != null)
            {
                _viewModel.IsLoggedIn = isLoggedIn;
            }
        }

        private void ForwardProxy_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBlock textBlock && !string.IsNullOrEmpty(textBlock.Text))
            {
                Clipboard.SetText(textBlock.Text);
                MessageBox.Show("Copied thành công", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                e.Handled = true;
            }
        }
        public async Task Cleanup()
        {
            // Acts only when a system-wide proxy item is active and the view model exists;
            // otherwise the returned task completes without doing anything.
            if (ProxyManager.CurrentSystemProxyItem != null && _viewModel != null)
            {
                await _viewModel.DisableForwardSystem_NoLoginAsync("");
            }
        }
        public void OnApplicationExit()
        {
            _viewModel?.OnApplicationExit();
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            TriggerNavigateToLogin();
        }

        public void TriggerNavigateToLogin()
        {
            // The null-conditional call makes raising the event a no-op when nobody has
            // subscribed.
            NavigateToLogin?.Invoke(this, EventArgs.Empty);
        }
    }
}
