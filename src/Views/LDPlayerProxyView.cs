/*
 * Builds its window in code. Once it is shown, it finds ldconsole.exe at a fixed install path or
 * asks the user for it, and fills the list from the list2 output. Applying opens ProxyInputDialog
 * prefilled from the proxy, then runs an adb command through ldconsole to set the instance's
 * global http_proxy to the entered host and port. Every ldconsole run goes through RunConsole,
 * which throws on a non-zero exit code; both steps turn errors into message boxes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ObsaVan.Models;

namespace ObsaVan.Views
{
    /// <summary>
    /// Lists the LDPlayer instances through LDPlayer's console tool (ldconsole.exe) and gives the
    /// chosen one the proxy, as ProxyInputDialog hands it back, for its Android HTTP proxy.
    /// </summary>
    public class LDPlayerProxyView : Window
    {
        /// <summary>
        /// The paths are tried in order and the first existing one wins; if none exists, the user
        /// picks the file.
        /// </summary>
        private static readonly string[] ConsolePaths =
        {
            @"C:\LDPlayer\LDPlayer9\ldconsole.exe",
            @"C:\LDPlayer\LDPlayer4.0\ldconsole.exe"
        };

        private readonly IProxy _proxy;
        private readonly ListBox _instanceList = new ListBox { Height = 200, Margin = new Thickness(0, 8, 0, 8) };
        /// <summary>
        /// ApplyProxy reaches RunConsole only with a selected instance, and instances are listed
        /// only after this path has been set.
        /// </summary>
        private string _consolePath;

        public LDPlayerProxyView(Window owner, IProxy proxy)
        {
            Owner = owner;
            _proxy = proxy;
            Title = "Forward proxy cho LDPlayer";
            Width = 360;
            Height = 330;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var panel = new StackPanel { Margin = new Thickness(12) };
            // With a null proxy, both interpolated parts come out empty rather than failing.
            panel.Children.Add(new TextBlock { Text = $"Proxy: {proxy?.Ip} → 127.0.0.1:{proxy?.ForwardPort}", FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text = "Chọn máy LDPlayer:", Margin = new Thickness(0, 8, 0, 0) });
            panel.Children.Add(_instanceList);
            var applyButton = new Button { Content = "Đặt proxy", Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Right };
            applyButton.Click += (sender, e) => ApplyProxy();
            panel.Children.Add(applyButton);
            Content = panel;

            // Loading runs once the window is shown, so a cancelled file choice can close it right
            // away.
            Loaded += (sender, e) => LoadInstances();
        }

        private void LoadInstances()
        {
            try
            {
                _consolePath = ConsolePaths.FirstOrDefault(File.Exists);
                if (_consolePath == null)
                {
                    var dialog = new OpenFileDialog { Filter = "ldconsole.exe|ldconsole.exe", Title = "Chọn ldconsole.exe trong thư mục LDPlayer" };
                    // Without the tool nothing can be listed, so cancelling the picker closes this
                    // window.
                    if (dialog.ShowDialog(this) != true)
                    {
                        Close();
                        return;
                    }
                    _consolePath = dialog.FileName;
                }

                // list2 prints one instance a line: index,title,top window,bind window,android started,pid,vbox pid
                foreach (var line in RunConsole("list2").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var parts = line.Split(',');
                    if (parts.Length >= 2)
                        _instanceList.Items.Add(new ListBoxItem { Content = parts[1], Tag = parts[0] });
                }
                // This is also reached when list2 printed nothing; the window stays open with an
                // empty list.
                if (_instanceList.Items.Count == 0)
                    MessageBox.Show("Không tìm thấy máy LDPlayer nào.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // A failed list2 run throws before any item is added, so the list stays empty.
                MessageBox.Show("Lỗi khi đọc danh sách LDPlayer: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ApplyProxy()
        {
            if (_instanceList.SelectedItem is not ListBoxItem instance)
            {
                MessageBox.Show("Vui lòng chọn một máy LDPlayer.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only a confirmed dialog goes on. Its ProxyIp and ProxyPort are applied, not the
            // proxy's own fields, so the user's edits win.
            var dialog = new ProxyInputDialog(instance.Content.ToString()) { Owner = this };
            dialog.PresetProxyInfo(_proxy);
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                RunConsole($"adb --index {instance.Tag} --command \"shell settings put global http_proxy {dialog.ProxyIp}:{dialog.ProxyPort}\"");
                MessageBox.Show($"Đã đặt proxy {dialog.ProxyIp}:{dialog.ProxyPort} cho {instance.Content}.", "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi đặt proxy cho LDPlayer: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string RunConsole(string arguments)
        {
            // Shell execution is off, because redirecting standard output requires it; no console
            // window appears.
            var startInfo = new ProcessStartInfo(_consolePath, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo);
            // The output is read to the end before WaitForExit, because waiting first could stall
            // once the output pipe fills.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A non-zero exit becomes an exception that carries the tool's output; each caller
            // shows it in a message box.
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"ldconsole {arguments} thoát với mã {process.ExitCode}. {output}");
            return output;
        }
    }
}
