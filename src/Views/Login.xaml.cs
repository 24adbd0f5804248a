/*
 * Posts the trimmed username and the password as JSON to the chosen domain's /auth/login. A login
 * counts only on a success status code together with status "success" in the reply. On success the
 * domain becomes the default, and a new MainScreen's view model gets the token and username. The
 * login is reported to analytics and the new window replaces this one. The other button opens
 * NoLoginWindow instead, and the domain box is made visible only when there is more than one
 * domain.
 */
using System.Net.Http;
using System.Text;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObsaVan.Models;
using ObsaVan.ViewModels;

namespace ObsaVan.Views
{
    /// <summary>
    /// The first window: signs in against the selected domain's API and opens the main window.
    /// </summary>
    public partial class Login : Window
    {
        /// <summary>
        /// A single HttpClient serves every login attempt in the process rather than one per click.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        public Login()
        {
            InitializeComponent();
            DomainBox.ItemsSource = DomainManager.Domains;
            DomainBox.SelectedItem = DomainManager.GetDefaultDomain();
            if (DomainManager.Domains.Count > 1)
            {
                DomainBox.Visibility = Visibility.Visible;
            }
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            // Only the username is checked for whitespace; the password is sent exactly as typed,
            // spaces included.
            if (string.IsNullOrWhiteSpace(UsernameBox.Text) || string.IsNullOrEmpty(PasswordBox.Password))
            {
                MessageBox.Show("Vui lòng nhập tên đăng nhập và mật khẩu.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var domain = (DomainProfile)DomainBox.SelectedItem;
            // The button is disabled during the request so a second click cannot send a second
            // login; finally turns it back on whatever happens.
            LoginButton.IsEnabled = false;
            try
            {
                var json = JsonConvert.SerializeObject(new { username = UsernameBox.Text.Trim(), password = PasswordBox.Password });
                var response = await _httpClient.PostAsync(domain.ApiBaseUrl + "/auth/login",
                    new StringContent(json, Encoding.UTF8, "application/json"));
                // The body is parsed even on an error status, so the server's message can be
                // shown. A body that is not JSON throws a JsonException, which the catch below
                // handles.
                var result = JObject.Parse(await response.Content.ReadAsStringAsync());
                if (!response.IsSuccessStatusCode || result["status"]?.ToString() != "success")
                {
                    MessageBox.Show(result["message"]?.ToString() ?? "Đăng nhập thất bại.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Setting the default domain here makes later GetDefaultDomain calls, such as the
                // renew dialog's, use the domain just signed in to.
                DomainManager.SetDefaultDomain(domain);
                var mainScreen = new MainScreen();
                var viewModel = (MainScreenViewModel)mainScreen.DataContext;
                viewModel.AccessToken = result["accessToken"]?.ToString();
                viewModel.Username = result["user"]?["username"]?.ToString();
                AnalyticsService.SetUserId(viewModel.Username);
                // The send is not awaited, so a slow or failing analytics call does not hold up
                // the login.
                _ = new AnalyticsService().SendEventAsync(AnalyticsService.GetClientId(), "login_success", null);

                // MainWindow is moved before Close, so the application's main window is the new
                // screen once this window closes.
                Application.Current.MainWindow = mainScreen;
                mainScreen.Show();
                Close();
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is JsonException)
            {
                // Only network and JSON errors are caught here; any other exception leaves this
                // async void handler.
                MessageBox.Show("Không thể kết nối máy chủ: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                LoginButton.IsEnabled = true;
            }
        }

        private void NoLogin_Click(object sender, RoutedEventArgs e)
        {
            var window = new NoLoginWindow();
            Application.Current.MainWindow = window;
            window.Show();
            Close();
        }
    }
}
