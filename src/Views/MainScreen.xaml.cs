/*
 * Hosts the main window: it creates a MainScreenViewModel as its data context and hands this
 * window to it. Once loaded, it shows the dashboard proxy view and asks UpdateService whether a
 * newer version exists, storing the answer in IsUpdateAvailable. A fallback domain profile is kept
 * in _currentDomain; it starts as DomainManager's default and can be replaced from outside through
 * UpdateCurrentDomain. GetCurrentDomain prefers the view model's SelectedDomain over that
 * fallback, and the two link buttons open the chosen profile's WebSite or Contact address through
 * the shell.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ObsaVan.Services;
using System.Windows.Controls;
using ObsaVan.ViewModels;
using ObsaVan.Models;
using System.Linq;
using System.Diagnostics;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Text.Json;

namespace ObsaVan.Views
{
    public partial class MainScreen : Window
    {
        private ProxyScreenViewModel _proxyViewModel;
        /// <summary>
        /// Used by GetCurrentDomain only when the view model has no SelectedDomain; it is seeded in
        /// the constructor and overwritten by either UpdateCurrentDomain overload.
        /// </summary>
        private DomainProfile _currentDomain;

        public MainScreen()
        {
            InitializeComponent();

            DataContext = new MainScreenViewModel();

            if (DataContext is MainScreenViewModel viewModel)
            {
                // The pattern check always matches here, because DataContext was set to a
                // MainScreenViewModel on the line before.
                viewModel.SetCurrentWindow(this);
            }
            
            // Khởi tạo domain mặc định
            _currentDomain = DomainManager.GetDefaultDomain();

            // Bắt sự kiện window loaded để khởi tạo proxy ngay từ đầu
            Loaded += Window_Loaded;
        }

        private async void UpgradeNow_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainScreenViewModel viewModel)
            {
                // Gọi phương thức cập nhật phiên bản từ ViewModel
                await viewModel.ExecuteUpdateVersionCommand();
            }
        }

        /// <summary>
        /// Shows the dashboard proxy view first, then awaits the update check, so the upgrade flag
        /// changes only after CheckForUpdatesAsync returns.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainScreenViewModel viewModel)
            {
                viewModel.DashboardProxy(this, true);

                // Kiểm tra phiên bản mới
                var updateService = new UpdateService(viewModel.AccessToken, viewModel.SelectedDomain);
                // The check uses whatever AccessToken and SelectedDomain the view model holds when
                // the window finishes loading.
                var result = await updateService.CheckForUpdatesAsync();

                viewModel.IsUpdateAvailable = result.HasUpdate;
            }
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only the first press starts a drag. DragMove needs the left button held down, which
            // this handler guarantees, and the second press of a double click (ClickCount 2) is
            // ignored.
            if (e.ClickCount == 1)
            {
                this.DragMove();
            }
        }

        private void OpenWebsite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The chain yields null when GetCurrentDomain returns null or when WebSite is
                // null, and only then is the fixed address used; an empty WebSite string is passed
                // on unchanged.
                string websiteUrl = GetCurrentDomain()?.WebSite ?? "https://proxyvendor.example/";

                // UseShellExecute makes the OS open the address with its default handler; without
                // it, Process.Start on .NET Core would try to run the URL as a program.
                Process.Start(new ProcessStartInfo
                {
                    FileName = websiteUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không thể mở trang web: " + ex.Message);
            }
        }

        private void OpenTelegram_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same fallback rule as the website button, but it reads the profile's Contact
                // address.
                string telegramUrl = GetCurrentDomain()?.Contact ?? "https://proxyvendor.example/lien-he/";

                Process.Start(new ProcessStartInfo
                {
                    FileName = telegramUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không thể mở trang liên hệ: " + ex.Message);
            }
        }

        // Phương thức helper để lấy domain hiện tại an toàn
        private DomainProfile GetCurrentDomain()
        {
            // Ưu tiên domain từ ViewModel hiện tại
            if (DataContext is MainScreenViewModel viewModel && viewModel.SelectedDomain != null)
            {
                return viewModel.SelectedDomain;
            }

            // Fallback sang domain đã lưu hoặc default
            return _currentDomain ?? DomainManager.GetDefaultDomain();
        }

        // Phương thức để update domain từ bên ngoài
        public void UpdateCurrentDomain(DomainProfile newDomain)
        {
            // Null is accepted; in that case GetCurrentDomain falls back to DomainManager's
            // default profile.
            _currentDomain = newDomain;
        }

        // Hoặc overload để update bằng tên domain
        public void UpdateCurrentDomain(string domainName)
        {
            // Matches on an exact, case-sensitive Name and takes the first match if there are
            // duplicates; when nothing matches, _currentDomain keeps its previous value.
            var domain = DomainManager.Domains.FirstOrDefault(d => d.Name == domainName);
            if (domain != null)
            {
                _currentDomain = domain;
            }
        }
    }
}
