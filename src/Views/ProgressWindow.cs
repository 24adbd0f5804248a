using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using ObsaVan.Models;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace ObsaVan.Views
{
    public partial class ProgressWindow : Window
    {
        // Biến thành viên cho text hiển thị trạng thái
        private TextBlock statusText;

        // Hằng số và phương thức Win32 để thao tác với menu hệ thống
        private const uint MF_BYCOMMAND = 0x00000000;
        /// <summary>
        /// Menu-flag and system-command values passed to EnableMenuItem, used to grey out the Close
        /// item on the window's system menu.
        /// </summary>
        private const uint MF_GRAYED = 0x00000001;
        private const uint SC_CLOSE = 0xF060;

        /// <summary>
        /// GetSystemMenu with bRevert false returns the window's current system menu handle. It
        /// needs a window handle, so it can only work once the window has been created.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        /// <summary>
        /// Builds a small modal-style window with an indeterminate bar and a status line that
        /// callers replace through UpdateStatus.
        /// </summary>
        public ProgressWindow(string initialStatus)
        {
            Title = "Đang xử lý";
            Width = 300;
            Height = 150;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            // A tool window has only a close button and no minimize or maximize, which leaves
            // Close as the one item to block.
            WindowStyle = WindowStyle.ToolWindow;

            var grid = new Grid();
            Content = grid;

            var stackPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            grid.Children.Add(stackPanel);

            // Gán vào biến thành viên
            statusText = new TextBlock
            {
                Text = initialStatus,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(10)
            };
            stackPanel.Children.Add(statusText);

            var progressBar = new ProgressBar
            {
                IsIndeterminate = true,
                Width = 250,
                Height = 20,
                Margin = new Thickness(10)
            };
            stackPanel.Children.Add(progressBar);

            // Thiết lập xử lý khi cửa sổ hoàn tất load
            this.Loaded += ProgressWindow_Loaded;
            this.KeyDown += ProgressWindow_KeyDown;
        }

        /// <summary>
        /// Greys out Close on the system menu once the window has a handle; Close() still closes it.
        /// </summary>
        private void ProgressWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            EnableMenuItem(GetSystemMenu(handle, false), SC_CLOSE, MF_BYCOMMAND | MF_GRAYED);
        }

        /// <summary>
        /// Handle key events to prevent Alt+F4 when closing is disabled
        /// </summary>
        private void ProgressWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so F4
            // is only seen by reading SystemKey.
            var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
            if (key == System.Windows.Input.Key.F4 && 
                (Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) == System.Windows.Input.ModifierKeys.Alt)
            {
                // Marking the event handled stops the key from reaching default handling, so
                // Alt+F4 does not close the window.
                e.Handled = true; // Block Alt+F4
            }
        }

        /// <summary>
        /// Must be called on the UI thread, since it writes to a WPF element directly.
        /// </summary>
        public void UpdateStatus(string status)
        {
            // Dùng statusText
            statusText.Text = status;
        }

        /// <summary>
        /// Removes the cancelling handler first; otherwise the Closing event would cancel this
        /// Close call too.
        /// </summary>
        public void ForceClose()
        {
            this.Closing -= OnClosing;
            this.Close();
        }

        /// <summary>
        /// Cancels every close attempt while subscribed, so only ForceClose can close the window.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true; // Ngăn người dùng đóng bằng X hoặc Alt+F4
        }
    }
}
