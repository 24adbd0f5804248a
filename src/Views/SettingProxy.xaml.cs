/*
 * Settings window bound to a shared ProxyScreenViewModel. It restricts typed input to integers,
 * saves through UpdateProxyInfo and reports the outcome in a message box.
 */
using System;
using System.Windows;
using ObsaVan.ViewModels;

namespace ObsaVan.Views
{
    public partial class SettingProxy : Window
    {
        private readonly ProxyScreenViewModel _viewModel;
        public SettingProxy(ProxyScreenViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = _viewModel;
        }

        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Only the newly typed text is parsed, so a digit such as 5 passes while a minus sign
            // or a letter is blocked; the resulting whole value is not checked.
            e.Handled = !int.TryParse(e.Text, out _);
        }


        // Close cửa sổ
        private void OnCloseWindow(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        // UpdateProxyInfor
        private async void OnSaveProxySettings(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                // The await resumes on the UI thread, so the message box below runs there once the
                // update finishes.
                bool success = await _viewModel.UpdateProxyInfo();
                string message = success ? "Cập nhật cài đặt proxy thành công!" : "Cập nhật thất bại, vui lòng thử lại.";
                MessageBoxImage icon = success ? MessageBoxImage.Information : MessageBoxImage.Error;

                MessageBox.Show(message, "Thông báo", MessageBoxButton.OK, icon);
            }
            else
            {
                MessageBox.Show("ViewModel bị null, kiểm tra nơi mở SettingProxy", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
