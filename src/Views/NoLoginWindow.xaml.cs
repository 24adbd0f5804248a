using System.ComponentModel;
using System.Windows;

namespace ObsaVan.Views
{
    /// <summary>
    /// Holds the NoLogin screen for use without an account (opened from Login). "Đăng nhập" goes
    /// back to Login; closing turns the whole-PC mode off, stops the forwards and saves the list.
    /// </summary>
    public partial class NoLoginWindow : Window
    {
        private bool _cleanedUp;

        public NoLoginWindow()
        {
            InitializeComponent();
            NoLoginView.SetLoginStatus(false);
            NoLoginView.NavigateToLogin += (s, e) =>
            {
                var login = new Login();
                Application.Current.MainWindow = login;
                login.Show();
                Close();
            };
        }

        private async void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_cleanedUp) return;

            // Close again once the helper has stopped, so the program does not exit before it.
            e.Cancel = true;
            await NoLoginView.Cleanup();
            NoLoginView.OnApplicationExit();
            _cleanedUp = true;
            // Not inside this Closing event, where WPF refuses a Close.
            Dispatcher.BeginInvoke(new Action(Close));
        }
    }
}
