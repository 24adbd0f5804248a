/*
 * Manages local port forwarding for the proxies in SecondGridData: it picks a random or
 * user-chosen free port, starts forwarding, records the result on the proxy, and reports the
 * action to two analytics sinks. The selected-proxy count is kept current by subscribing to each
 * proxy's PropertyChanged as items enter or leave the grid. Free ports are found by scanning the
 * machine's active TCP connections, TCP listeners and UDP listeners within MinPort..MaxPort.
 * Reserved ports in _usedPorts and ports already recorded on grid proxies are then removed.
 * Forward configurations persist as JSON under the user's ApplicationData folder, while temporary
 * ports live only in the in-memory _temporaryForwardPorts map.
 */
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using ObsaVan.Models;
using ObsaVan.Views;

namespace ObsaVan.ViewModels;
public partial class ProxyScreenViewModel : BaseChangeIpProxy, INotifyPropertyChanged, IProxyViewModel
{
    /// <summary>
    /// Opens the rotation dialog for the checked grid proxies and then records the action. The
    /// dialog is modal, so the events are sent only after it closes.
    /// </summary>
    private async void ShowAutoChangeProxyWindow()
    {
        var selectedProxies = SecondGridData.Where(p => p.IsSelected).ToList();

        // Rotation needs at least two proxies. With zero or one checked, a warning is shown and
        // neither the dialog nor the events follow.
        if (selectedProxies.Count < 2)
        {
            MessageBox.Show("Vui lòng chọn ít nhất hai proxy để thiết lập xoay vòng tự động.",
                            "Không đủ proxy đã chọn", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var autoChangeWindow = new AutoChangeProxyWindow(this, selectedProxies);
        autoChangeWindow.ShowDialog();

        var analytics = new AnalyticsService();
        var clientId = AnalyticsService.GetClientId();
        var userId = AnalyticsService.GetUserId();
        try
        {
            // The same payload goes to the SendEventAsync service and to App Center. A null UId
            // appears as "unknown" in the comma-joined id list, and exceptions from either call
            // are swallowed by the catch below.
            await analytics.SendEventAsync(
                clientId,
                "Auto_Change_Proxy",
                new Dictionary<string, object>
                {
                    { "event_category", "Auto Change Proxy" },
                    { "event_label", "ShowAutoChangeProxyWindow_Activated" },
                    { "number_of_proxies", selectedProxies.Count },
                    { "proxy_ids", string.Join(",", selectedProxies.Select(p => p.UId ?? "unknown")) },
                    { "user_id", userId }
                }
            );

            // App Center properties take string values only, so the count is converted to text
            // here.
            var properties = new Dictionary<string, string>
            {
                { "event_category", "Auto Change Proxy" },
                { "event_label", "ShowAutoChangeProxyWindow_Activated" },
                { "number_of_proxies", selectedProxies.Count.ToString() },
                { "proxy_ids", string.Join(",", selectedProxies.Select(p => p.UId ?? "unknown")) },
                { "user_id", userId }
            };

            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Auto_Change_Proxy", properties);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Removed proxies are unsubscribed and added ones subscribed, so ticking a checkbox on any row
    /// in the grid reaches Proxy_PropertyChanged.
    /// </summary>
    private void SecondGridData_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (Proxy proxy in e.OldItems)
            {
                proxy.PropertyChanged -= Proxy_PropertyChanged;
            }
        }

        if (e.NewItems != null)
        {
            foreach (Proxy proxy in e.NewItems)
            {
                proxy.PropertyChanged += Proxy_PropertyChanged;
            }
        }

        // The count is recomputed after every collection change, because added or removed items
        // may already be checked.
        UpdateSelectedProxyCount();
    }

    private void Proxy_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only IsSelected changes affect the count; every other property change is ignored.
        if (e.PropertyName == nameof(Proxy.IsSelected))
        {
            UpdateSelectedProxyCount();
        }
    }

    private void UpdateSelectedProxyCount()
    {
        // For example, five rows with two checked gives SelectedProxyCount = 2.
        var selectedProxies = SecondGridData.Where(p => p.IsSelected).Select(p => p.UId).ToList();

        SelectedProxyCount = selectedProxies.Count;
    }

    /// <summary>
    /// Checks only the local end of active TCP connections; listeners and UDP ports are not
    /// consulted here, unlike GetAvailablePorts.
    /// </summary>
    public async Task<bool> IsPortInUseAsync(int port)
    {
        var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
        var connections = ipGlobalProperties.GetActiveTcpConnections();

        return connections.Any(conn => conn.LocalEndPoint.Port == port);
    }

    /// <summary>
    /// Runs RandomPortAsync with an empty caller and then sends the analytics events.
    /// RandomPortAsync catches its own exceptions and shows them, so the events are sent whether or
    /// not forwarding succeeded.
    /// </summary>
    private async void RandomPort(Proxy proxy)
    {
        await RandomPortAsync(proxy, "");

        var analytics = new AnalyticsService();
        var clientId = AnalyticsService.GetClientId();

        try
        {
            await analytics.SendEventAsync(
                clientId,
                "Forward_Port_Random",
                new Dictionary<string, object>
                {
                    { "event_category", "Forward Port Random" },
                    { "event_label", "RandomPort" },
                    { "proxy_id", proxy.UId },
                    { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                }
            );

            var properties = new Dictionary<string, string>
            {
                { "event_category", "Forward Port Random" },
                { "event_label", "RandomPort" },
                { "proxy_id", proxy.UId.ToString() },
                { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
            };

            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Forward_Port_Random", properties);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"GA4/AppCenter Event Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Validates the proxy and fills in missing credentials, then forwards it on a random free port
    /// and records the result on the proxy, in _forwardedProxyStates and in SecondGridData. A
    /// failed check shows a message and returns before anything changes, and any exception is
    /// caught and shown.
    /// </summary>
    private async Task RandomPortAsync(Proxy proxy, string caller)
    {
        try
        {
            if (proxy == null)
            {
                MessageBox.Show("Please select a proxy first!");
                return;
            }

            if (string.IsNullOrEmpty(proxy.UId))
            {
                MessageBox.Show("Proxy không có UId hợp lệ!");
                return;
            }

            // Credentials already on the proxy are kept. The view-model's Username and Password
            // are copied in only when either proxy field is empty, and both of them must then be
            // present.
            if (string.IsNullOrEmpty(proxy.Username) || string.IsNullOrEmpty(proxy.Password))
            {
                if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
                {
                    MessageBox.Show("Vui lòng nhập tên người dùng và mật khẩu proxy!");
                    return;
                }
                proxy.Username = Username;
                proxy.Password = Password;
            }

            // The port scan runs on a worker thread so the UI stays responsive while the system
            // tables are read.
            var availablePorts = await Task.Run(() => FindAvailablePorts());
            if (!availablePorts.Any())
            {
                MessageBox.Show("No available ports found!");
                return;
            }

            var random = new Random();
            // Next(Count) returns an index from 0 to Count-1; with four free ports, an index of 2
            // picks the third one.
            int selectedPort = availablePorts[random.Next(availablePorts.Count)];

            // If forwarding throws, control jumps to the catch before any assignment below, so
            // ForwardPort, State and IsUsed keep their previous values.
            await StartProxyForwardingAsync(proxy, selectedPort, caller);

            proxy.ForwardPort = selectedPort.ToString();
            proxy.State = "Only Port";
            proxy.IsUsed = true;

            // The forwarding state is recorded under the UId only after forwarding started, so a
            // failure leaves the proxy as it was.
            _forwardedProxyStates[proxy.UId] = ("Only Port", "Free");

            // The grid may hold a different object with the same UId, so its fields are copied
            // across to refresh that row. When no row matches, the proxy itself is appended, which
            // also subscribes it for selection counting.
            var existingProxy = SecondGridData.FirstOrDefault(p => p.UId == proxy.UId);
            if (existingProxy != null)
            {
                existingProxy.ForwardPort = proxy.ForwardPort;
                existingProxy.State = "Only Port";
                existingProxy.IsUsed = true;
            }
            else
            {
                SecondGridData.Add(proxy);
            }

            OnPropertyChanged(nameof(Proxies));

            // Broadcasts to any recipient registered for ProxyUpdatedMessage so other views can
            // reload their proxy data.
            WeakReferenceMessenger.Default.Send(new ProxyUpdatedMessage());
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error setting up random port forwarding: {ex.Message}");
        }
    }

    /// <summary>
    /// Applies the same checks as RandomPortAsync, then builds a modal window in code with a search
    /// box, a list of free ports and a Select button. The forwarding itself happens in the button's
    /// click handler.
    /// </summary>
    private async void ChoicePort(Proxy proxy)
    {
        try
        {
            if (proxy == null)
            {
                MessageBox.Show("Please select a proxy first!");
                return;
            }

            if (string.IsNullOrEmpty(proxy.UId))
            {
                MessageBox.Show("Proxy không có UId hợp lệ!");
                return;
            }

            if (string.IsNullOrEmpty(proxy.Username) || string.IsNullOrEmpty(proxy.Password))
            {
                if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
                {
                    MessageBox.Show("Vui lòng nhập tên người dùng và mật khẩu proxy!");
                    return;
                }

                proxy.Username = Username;
                proxy.Password = Password;
            }

            Window portSelectionWindow = new()
            {
                Title = "Select Port",
                Width = 300,
                Height = 500,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            StackPanel stackPanel = new();
            var searchBox = new TextBox
            {
                Margin = new Thickness(10),
                Width = 200,
                Text = "Search ports..."
            };
            // The placeholder text is cleared on focus and restored when the box is left blank.
            // While the placeholder is showing, the list filter shows every port.
            searchBox.GotFocus += (s, e) =>
            {
                if (searchBox.Text == "Search ports...")
                    searchBox.Text = "";
            };

            searchBox.LostFocus += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(searchBox.Text))
                    searchBox.Text = "Search ports...";
            };

            var listBox = new ListBox
            {
                MaxHeight = 300,
                Margin = new Thickness(10)
            };

            Button button = new()
            {
                Content = "Select",
                Margin = new Thickness(10),
                Width = 100
            };

            // The free ports are read once when the window opens, and all later filtering works
            // over this snapshot.
            var availablePorts = await Task.Run(FindAvailablePorts);

            foreach (var port in availablePorts)
            {
                listBox.Items.Add(port);
            }

            searchBox.TextChanged += (s, e) =>
            {
                // Filtering is a substring match on the port's digits; typing "80" keeps both 8080
                // and 18000.
                string searchText = searchBox.Text.ToLower();
                // The list is rebuilt on each text change, so any earlier selection is cleared.
                listBox.Items.Clear();

                foreach (var port in availablePorts)
                {
                    if (port.ToString().Contains(searchText) || searchText == "Search ports...".ToLower())
                    {
                        listBox.Items.Add(port);
                    }
                }
            };

            // With no item selected, a click only closes the window. If forwarding throws, the
            // error is shown and the window closes with the proxy unchanged.
            button.Click += async (s, e) =>
            {
                if (listBox.SelectedItem != null)
                {
                    // The list was filled with int values, so the selected item unboxes directly
                    // to int.
                    int selectedPort = (int)listBox.SelectedItem;

                    try
                    {
                        await StartProxyForwardingAsync(proxy, selectedPort, "");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error in port selection: {ex.Message}");
                        portSelectionWindow.Close();
                        return;
                    }
                    // This path updates only the proxy object passed in. Unlike RandomPortAsync,
                    // it doesn't touch SecondGridData or _forwardedProxyStates and sends no
                    // ProxyUpdatedMessage.
                    proxy.ForwardPort = selectedPort.ToString();
                    proxy.State = "Only Port";
                    proxy.IsUsed = true;

                    var analytics = new AnalyticsService();
                    var clientId = AnalyticsService.GetClientId();

                    try
                    {
                        // The service call starts before App Center tracking and is awaited
                        // afterwards, so both run together. Errors from either are written to the
                        // console.
                        var eventTask = analytics.SendEventAsync(
                            clientId,
                            "Forward_Port_Choice",
                            new Dictionary<string, object>
                            {
                                { "event_category", "Forward Port Choice" },
                                { "event_label", "ChoicePort" },
                                { "proxy_id", proxy.UId },
                                { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                            }
                        );

                        var properties = new Dictionary<string, string>
                        {
                            { "event_category", "Forward Port Choice" },
                            { "event_label", "ChoicePort" },
                            { "proxy_id", proxy.UId.ToString() },
                            { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                        };

                        Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Forward_Port_Choice", properties);

                        await eventTask;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"GA4/AppCenter Event Error: {ex.Message}");
                    }
                }
                portSelectionWindow.Close();
            };

            stackPanel.Children.Add(searchBox);
            stackPanel.Children.Add(listBox);
            stackPanel.Children.Add(button);
            portSelectionWindow.Content = stackPanel;
            // ShowDialog blocks until the window is closed, either by the Select button or by the
            // user.
            portSelectionWindow.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error in port selection: {ex.Message}");
        }
    }

    /// <summary>
    /// Records the port only in memory, keyed by UId, and on the proxy itself. A null localPort
    /// becomes an empty string, which LoadSavedProxyTemporaryConfigurations later treats as not in
    /// use.
    /// </summary>
    private async Task SaveProxyTemporaryConfiguration(Proxy proxy, int? localPort, string browserProfileKey = null, bool isSystemWide = false)
    {
        if (proxy == null) return;

        // The map is created lazily on the first save.
        if (_temporaryForwardPorts == null)
            _temporaryForwardPorts = new Dictionary<string, string>();

        _temporaryForwardPorts[proxy.UId] = localPort.ToString();

        proxy.ForwardPort = localPort.ToString();
    }

    /// <summary>
    /// Adds or replaces the entry for the proxy's UId and then rewrites the file with every saved
    /// configuration.
    /// </summary>
    private async Task SaveProxyConfiguration(
        Proxy proxy,
        int localPort,
        string browserProfileKey = null,
        bool isSystemWide = false)
    {
        if (proxy == null) return;

        var config = new ProxyForwardConfig
        {
            ProxyUID = proxy.UId,
            ForwardPort = localPort,
            IsSystemWide = isSystemWide,
            BrowserProfileKey = browserProfileKey
        };

        _savedProxyConfigurations[proxy.UId] = config;
        await SaveProxyConfigurationsToFile();
    }

    private async Task SaveProxyConfigurationsToFile()
    {
        try
        {
            // Resolves to an ObsaVan subfolder of the roaming ApplicationData folder; the loaders
            // read the same path.
            var configPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ObsaVan",
                "proxy_configurations.json"
            );

            // Needed on the first save, when the folder may not exist yet; it does nothing if the
            // folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));

            var json = JsonConvert.SerializeObject(_savedProxyConfigurations);
            // The whole dictionary is rewritten on each save. A write error is shown, since the
            // in-memory state is then ahead of the file.
            await File.WriteAllTextAsync(configPath, json);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Lỗi khi lưu cấu hình proxy: " + ex.Message);
        }
    }

    /// <summary>
    /// _lockObject serialises changes to _usedPorts. Reserving a port that is already held is a
    /// no-op and skips the refresh.
    /// </summary>
    public void ReservePort(int port)
    {
        lock (_lockObject)
        {
            if (!_usedPorts.Contains(port))
            {
                _usedPorts.Add(port);
                UpdateAvailablePorts();
            }
        }
    }

    /// <summary>
    /// Releasing a port that isn't held is a no-op; otherwise the available list is recomputed
    /// while the lock is still held.
    /// </summary>
    public void ReleasePort(int port)
    {
        lock (_lockObject)
        {
            if (_usedPorts.Contains(port))
            {
                _usedPorts.Remove(port);
                UpdateAvailablePorts();
            }
        }
    }

    /// <summary>
    /// Takes the ports the system reports as free and removes both grid-recorded ports and reserved
    /// ones. Example: with range 55000–55002, 55001 listening on the machine and a proxy whose
    /// ForwardPort is "55002", the result is [55000].
    /// </summary>
    public void UpdateAvailablePorts()
    {
        var allAvailablePorts = GetAvailablePorts(MinPort, MaxPort);

        var usedPortsInConfigs = new HashSet<int>();
        foreach (var proxy in SecondGridData)
        {
            // A ForwardPort that is empty or not numeric is skipped rather than failing the
            // refresh.
            if (!string.IsNullOrEmpty(proxy.ForwardPort) &&
                int.TryParse(proxy.ForwardPort, out int port))
            {
                usedPortsInConfigs.Add(port);
            }
        }

        usedPortsInConfigs.UnionWith(_usedPorts);

        AvailablePorts = allAvailablePorts.Where(port => !usedPortsInConfigs.Contains(port)).ToList();

        OnPropertyChanged(nameof(AvailablePorts));
    }

    /// <summary>
    /// Gathers every local port from TCP connections, TCP listeners and UDP listeners, then returns
    /// the unused ports in the inclusive range. The range holds endPort - startPort + 1 candidates,
    /// so 55000..55009 yields ten.
    /// </summary>
    public static List<int> GetAvailablePorts(int startPort = MinPort, int endPort = MaxPort)
    {
        var usedPorts = new HashSet<int>();

        try
        {
            var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();

            var tcpConnections = ipGlobalProperties.GetActiveTcpConnections();
            foreach (var conn in tcpConnections)
            {
                usedPorts.Add(conn.LocalEndPoint.Port);
            }

            var tcpListeners = ipGlobalProperties.GetActiveTcpListeners();
            foreach (var listener in tcpListeners)
            {
                usedPorts.Add(listener.Port);
            }

            var udpListeners = ipGlobalProperties.GetActiveUdpListeners();
            foreach (var listener in udpListeners)
            {
                usedPorts.Add(listener.Port);
            }
        }
        catch (Exception ex)
        {
        }

        // If the system query throws part-way, only the ports gathered before the failure are
        // excluded.
        return Enumerable.Range(startPort, endPort - startPort + 1)
            .Where(port => !usedPorts.Contains(port))
            .ToList();
    }

    /// <summary>
    /// Replaces _savedProxyConfigurations with the file's contents. A missing file leaves the
    /// current dictionary as it is, and a file holding JSON null yields an empty dictionary.
    /// </summary>
    private async Task LoadSavedProxyConfigurations()
    {
        try
        {
            var configPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ObsaVan",
                "proxy_configurations.json"
            );

            if (File.Exists(configPath))
            {
                var json = await File.ReadAllTextAsync(configPath);
                _savedProxyConfigurations = JsonConvert.DeserializeObject<Dictionary<string, ProxyForwardConfig>>(json)
                                            ?? new Dictionary<string, ProxyForwardConfig>();
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Reapplies the in-memory temporary ports to matching grid proxies and then reloads the saved
    /// configurations from the file, in the same way LoadSavedProxyConfigurations does.
    /// </summary>
    private async Task LoadSavedProxyTemporaryConfigurations()
    {
        try
        {
            if (_temporaryForwardPorts == null)
            {
                _temporaryForwardPorts = new Dictionary<string, string>();
            }

            foreach (var proxy in SecondGridData)
            {
                if (_temporaryForwardPorts.ContainsKey(proxy.UId))
                {
                    proxy.ForwardPort = _temporaryForwardPorts[proxy.UId];

                    // An empty stored port marks the proxy as unused. A non-empty one marks it as
                    // used and restores its State from _forwardedProxyStates when an entry exists.
                    if (string.IsNullOrEmpty(proxy.ForwardPort))
                    {
                        proxy.IsUsed = false;
                        OnPropertyChanged(nameof(Proxies));
                    }
                    else
                    {
                        proxy.IsUsed = true;
                        // Item1 is the first value stored by RandomPortAsync, such as "Only Port";
                        // without an entry the current State is kept.
                        proxy.State = _forwardedProxyStates.TryGetValue(proxy.UId, out var states) ? states.Item1 : proxy.State;
                        OnPropertyChanged(nameof(Proxies));
                    }
                }
            }

            var configPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ObsaVan",
                "proxy_configurations.json"
            );

            if (File.Exists(configPath))
            {
                var json = await File.ReadAllTextAsync(configPath);
                _savedProxyConfigurations = JsonConvert.DeserializeObject<Dictionary<string, ProxyForwardConfig>>(json)
                                            ?? new Dictionary<string, ProxyForwardConfig>();

                foreach (var proxyConfig in _savedProxyConfigurations)
                {
                    var matchingProxy = SecondGridData.FirstOrDefault(p => p.UId == proxyConfig.Key);
                }
            }
        }
        catch (Exception ex)
        {
        }
    }

    private void SetupProxyForwarding(Proxy selectedProxy)
    {
        if (selectedProxy == null) return;

        // A proxy without full credentials takes the view-model's; otherwise the view-model adopts
        // the proxy's pair.
        if (string.IsNullOrEmpty(selectedProxy.Username) || string.IsNullOrEmpty(selectedProxy.Password))
        {
            selectedProxy.Username = Username;
            selectedProxy.Password = Password;
        }
        else
        {
            Username = selectedProxy.Username;
            Password = selectedProxy.Password;
        }

        // The listen port is fixed here rather than taken from the available-port list.
        string localPort = "55000";

        var ipToUse = GetAppropriateIpAddress(selectedProxy);
        var portToUse = selectedProxy.PortHttp;

        try
        {
            // The host must parse as a DNS name or an IP address, and the port as an integer.
            // Otherwise the error is logged and ForwardPort stays unchanged.
            if (Uri.CheckHostName(ipToUse) == UriHostNameType.Unknown || !int.TryParse(portToUse, out _))
            {
                Console.WriteLine("Lỗi khi thiết lập proxy: địa chỉ hoặc cổng không hợp lệ");
                return;
            }

            string command = $"netsh interface portproxy add v4tov4 listenport={localPort} listenaddress=127.0.0.1 connectport={portToUse} connectaddress={ipToUse}";

            // The runas verb with shell execute asks for elevation. Process.Start returns without
            // waiting, so ForwardPort is set whatever netsh later reports, unless the launch
            // itself throws.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/C " + command,
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            selectedProxy.ForwardPort = localPort;
            OnPropertyChanged(nameof(Proxies));

            Console.WriteLine($"Proxy {ipToUse}:{portToUse} đã được forward đến 127.0.0.1:{localPort}");
        }
        catch (Exception ex)
        {
            Console.WriteLine("Lỗi khi thiết lập proxy: " + ex.Message);
        }
    }
}
