/*
 * Shows a modal, read-only summary of one proxy and, on OK, returns a local IPv4 address and the
 * proxy's forward port to the caller. The constructor builds the whole layout in code as a
 * two-column grid with five label/value rows and a button row. The text boxes are not kept in
 * fields, so PresetProxyInfo finds them again by grid row and column, fills them and stores the
 * proxy in _proxy. A caller passes a proxy to PresetProxyInfo, shows the window with ShowDialog,
 * and reads ProxyIp, ProxyPort and ProxyType after it returns true.
 */
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObsaVan.Models;

namespace ObsaVan.Views
{
    public class ProxyInputDialog : Window
    {
        /// <summary>
        /// Set only by the OK handler to the result of GetLocalIPv4, not to the proxy's own Ip; it
        /// stays null after Cancel.
        /// </summary>
        public string ProxyIp { get; private set; }
        public string ProxyPort { get; private set; }
        /// <summary>
        /// Set to 1 on OK and left at its default 0 after Cancel.
        /// </summary>
        public int ProxyType { get; private set; }
        /// <summary>
        /// Proxy last passed to PresetProxyInfo; the constructor's own PresetProxyInfo(null) call
        /// leaves it null until a caller supplies one.
        /// </summary>
        private IProxy _proxy;
        /// <summary>
        /// The targetName text only appears in the title. The boxes start empty until PresetProxyInfo
        /// is called with a proxy.
        /// </summary>
        public ProxyInputDialog(string targetName)
        {
            // --- Thiết lập Window ---
            Title = "Cài đặt Proxy cho " + targetName;
            Width = 450;
            Height = 350;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;

            // --- Root Grid ---
            var root = new Grid();
            root.Margin = new Thickness(15);
            Content = root;

            // --- Định nghĩa Rows ---
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
            // Row 5 is taller so the 30-pixel buttons and their 5-pixel margins (40 in all) fit
            // with room to spare.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });

            // --- Định nghĩa Columns ---
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            // Labels get a fixed 120-pixel column and the value column takes whatever width
            // remains inside the 15-pixel root margin.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // --- Proxy IP ---
            var labelIp = new Label
            {
                Content = "Proxy IP:",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold
            };
            root.Children.Add(labelIp);
            Grid.SetRow(labelIp, 0);
            Grid.SetColumn(labelIp, 0);

            // Value boxes all sit in column 1 and are read-only; PresetProxyInfo picks each one
            // only by its row and column, so these SetRow/SetColumn calls are what tie a box to
            // its field.
            var textBoxIp = new TextBox
            {
                Margin = new Thickness(5, 5, 0, 5),
                Padding = new Thickness(5, 3, 5, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Height = 28,
                IsReadOnly = true,
                Background = new SolidColorBrush(Color.FromRgb(240, 240, 240))
            };
            root.Children.Add(textBoxIp);
            Grid.SetRow(textBoxIp, 0);
            Grid.SetColumn(textBoxIp, 1);

            // --- Proxy ID ---
            var labelProxyId = new Label
            {
                Content = "Proxy ID:",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold
            };
            root.Children.Add(labelProxyId);
            Grid.SetRow(labelProxyId, 1);
            Grid.SetColumn(labelProxyId, 0);

            var textBoxProxyId = new TextBox
            {
                Margin = new Thickness(5, 5, 0, 5),
                Padding = new Thickness(5, 3, 5, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Height = 28,
                IsReadOnly = true,
                Background = new SolidColorBrush(Color.FromRgb(240, 240, 240))
            };
            root.Children.Add(textBoxProxyId);
            Grid.SetRow(textBoxProxyId, 1);
            Grid.SetColumn(textBoxProxyId, 1);

            // --- Forward Proxy ---
            var labelForward = new Label
            {
                Content = "Forward Proxy:",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold
            };
            root.Children.Add(labelForward);
            Grid.SetRow(labelForward, 2);
            Grid.SetColumn(labelForward, 0);

            var textBoxForward = new TextBox
            {
                Margin = new Thickness(5, 5, 0, 5),
                Padding = new Thickness(5, 3, 5, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Height = 28,
                IsReadOnly = true,
                Background = new SolidColorBrush(Color.FromRgb(240, 240, 240))
            };
            root.Children.Add(textBoxForward);
            Grid.SetRow(textBoxForward, 2);
            Grid.SetColumn(textBoxForward, 1);

            // --- Real IP ---
            var labelRealIp = new Label
            {
                Content = "Real IP:",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold
            };
            root.Children.Add(labelRealIp);
            Grid.SetRow(labelRealIp, 3);
            Grid.SetColumn(labelRealIp, 0);

            var textBoxRealIp = new TextBox
            {
                Margin = new Thickness(5, 5, 0, 5),
                Padding = new Thickness(5, 3, 5, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Height = 28,
                IsReadOnly = true,
                Background = new SolidColorBrush(Color.FromRgb(240, 240, 240))
            };
            root.Children.Add(textBoxRealIp);
            Grid.SetRow(textBoxRealIp, 3);
            Grid.SetColumn(textBoxRealIp, 1);

            // --- Ping ---
            var labelPing = new Label
            {
                Content = "Ping:",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold
            };
            root.Children.Add(labelPing);
            Grid.SetRow(labelPing, 4);
            Grid.SetColumn(labelPing, 0);

            var textBoxPing = new TextBox
            {
                Margin = new Thickness(5, 5, 0, 5),
                Padding = new Thickness(5, 3, 5, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Height = 28,
                IsReadOnly = true,
                Background = new SolidColorBrush(Color.FromRgb(240, 240, 240))
            };
            root.Children.Add(textBoxPing);
            Grid.SetRow(textBoxPing, 4);
            Grid.SetColumn(textBoxPing, 1);

            // --- Buttons Panel ---
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            root.Children.Add(buttonPanel);
            Grid.SetRow(buttonPanel, 5);
            // Spanning both columns lets the centred button pair centre across the whole dialog
            // instead of inside column 0.
            Grid.SetColumnSpan(buttonPanel, 2);

            // OK Button
            var btnApply = new Button
            {
                Content = "OK",
                Width = 90,
                Height = 30,
                Margin = new Thickness(5),
                Background = new SolidColorBrush(Color.FromRgb(0, 122, 204)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold
            };
            buttonPanel.Children.Add(btnApply);

            // Cancel Button
            var btnCancel = new Button
            {
                Content = "Cancel",
                Width = 90,
                Height = 30,
                Margin = new Thickness(5)
            };
            buttonPanel.Children.Add(btnCancel);

            // --- Event Handlers ---
            btnApply.Click += (sender, e) =>
            
            {
                // The returned address belongs to this machine, not to the proxy shown in row 0.
                ProxyIp = GetLocalIPv4();
                // _proxy is dereferenced here, so PresetProxyInfo must have received a non-null
                // proxy before OK can be clicked.
                ProxyPort = _proxy.ForwardPort;
                ProxyType = 1;
                // Setting DialogResult is what makes ShowDialog return true; WPF throws
                // InvalidOperationException if the window was opened with Show instead.
                DialogResult = true;
                Close();
            };

            btnCancel.Click += (sender, e) =>
            {
                // False makes ShowDialog return false and leaves the three result properties at
                // their defaults.
                DialogResult = false;
                Close();
            };
            // With null the call only stores null in _proxy and skips the fill loop.
            PresetProxyInfo(null);
        }
        /// <summary>
        /// Walks the network interfaces in the order the system returns them and gives back the
        /// first IPv4 unicast address that is not loopback on an interface whose status is Up; the
        /// loopback adapter itself passes the Up test but its addresses fail the loopback check.
        /// </summary>
        string GetLocalIPv4()
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var ni in interfaces)
            {
                if (ni.OperationalStatus == OperationalStatus.Up)
                {
                    var properties = ni.GetIPProperties();
                    foreach (var ip in properties.UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                            !System.Net.IPAddress.IsLoopback(ip.Address))
                        {
                            return ip.Address.ToString();
                        }
                    }
                }
            }

            // Reached when no Up interface has a non-loopback IPv4 address, such as when every
            // adapter is down; the loopback text keeps ProxyIp non-null.
            return "127.0.0.1";
        }
        /// <summary>
        /// Stores the argument even when it is null, then fills the five value boxes only for a
        /// non-null proxy; a later call with another proxy replaces both the stored proxy and all
        /// five texts.
        /// </summary>
        public void PresetProxyInfo(IProxy proxy)
        {
            _proxy = proxy;
            // The fill loop casts Content with the null-forgiving operator, assuming it is still
            // the root Grid; if Content were replaced, the loop would throw
            // NullReferenceException.
            if (proxy != null)
            {
                // Tìm kiếm trong Content (Grid) các TextBox theo Row và Column
                foreach (var child in (this.Content as Grid)!.Children)
                {
                    // Labels and the button panel share these rows but fail this type test, so
                    // only the value boxes are matched.
                    if (child is TextBox txt)
                    {
                        int row = Grid.GetRow(txt);
                        int col = Grid.GetColumn(txt);

                        // Null string fields show as N/A; for example, a proxy with a null RealIp
                        // shows N/A in row 3.
                        if (row == 0 && col == 1) // Proxy IP
                        {
                            txt.Text = proxy.Ip ?? "N/A";
                        }
                        else if (row == 1 && col == 1) // Proxy ID
                        {
                            txt.Text = proxy.ResourceId ?? "N/A";
                        }
                        else if (row == 2 && col == 1) // Forward Proxy
                        {
                            txt.Text = "127.0.0.1:" + proxy.ForwardPort;
                        }
                        else if (row == 3 && col == 1) // Real IP
                        {
                            txt.Text = proxy.RealIp ?? "N/A";
                        }
                        else if (row == 4 && col == 1) // Ping
                        {
                            txt.Text = proxy.Ping ?? "N/A";
                        }
                    }
                }
            }
        }
    }
}
