/*
 * Borderless renewal window whose closing is driven by its view model. Each DataContext change
 * moves the RequestClose subscription from the old RenewProxyViewModel to the new one, and that
 * event closes the window. The confirm button runs the view model's RenewCommand, and the border
 * handlers let the user drag the window.
 */
using System.Windows;
using System.Windows.Input;
using ObsaVan.ViewModels;

namespace ObsaVan.Views
{
    public partial class RenewProxy : Window
    {
        public RenewProxy()
        {
            InitializeComponent();

            // Subscribe RequestClose khi DataContext thay đổi
            DataContextChanged += RenewProxy_DataContextChanged;

            Closed += (_, __) =>
            {
                // Detaching here stops later DataContext changes from wiring handlers to a window
                // that is already closed.
                DataContextChanged -= RenewProxy_DataContextChanged;
            };
        }

        private void RenewProxy_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Nếu đổi DataContext, ta hủy subscribe cũ và sub mới
            if (e.OldValue is RenewProxyViewModel oldVm)
            {
                oldVm.RequestClose -= OnVmRequestClose;
            }

            if (e.NewValue is RenewProxyViewModel newVm)
            {
                newVm.RequestClose += OnVmRequestClose;
            }
        }

        private void OnVmRequestClose()
        {
            Close();
        }
        private void ClosePopup(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so other buttons are filtered out
            // first.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// Does nothing when DataContext is not a RenewProxyViewModel.
        /// </summary>
        private void ConfirmRenew(object sender, RoutedEventArgs e)
        {
            // The view model renews and closes the window once the server confirms.
            (DataContext as RenewProxyViewModel)?.RenewCommand.Execute(null);
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Di chuyển cửa sổ
            this.DragMove();
        }
    }
}
