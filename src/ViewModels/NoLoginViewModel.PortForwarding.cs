/*
 * Exports proxies as text lines and binds a remote proxy to a local loopback port, picked at
 * random or chosen in a small dialog. StartProxyForwardingAsync starts either a
 * Socks5ProxyForwarder or a TcpListener whose clients are relayed upstream by HandleClientAsync
 * and ForwardDataAsync, and keeps each one in _activeForwarders or _activeListeners under an
 * "ip:port" key. DetermineProxyPort must run before that choice, because it sets the shared
 * isUsingSocks5 field. Once a port is bound, the proxy and its grid row are marked "Only Port",
 * and a curl config, process environment variables, a helper script and a PATH entry are pointed
 * at the local port. DisableForwardSystemAsync stops the system-wide mode and resets the current
 * system proxy's row.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ObsaVan.Commands;
using ObsaVan.Models;
using ObsaVan.Services;
using ObsaVan.Views;
using ObsaVan;
using System.Windows.Controls;
using System.Net.Http;

namespace ObsaVan.ViewModels
{
    public partial class NoLoginViewModel: INotifyPropertyChanged
    {
        private string FormatProxiesForExport(List<ProxyNoLogin> proxies, ExportFormatOption formatOption)
        {
            List<string> exportLines = new List<string>();

            foreach (var proxy in proxies)
            {
                string line = "";
                // Null becomes empty, so the checks and interpolation below treat null and "" the
                // same way.
                string username = string.IsNullOrEmpty(proxy.Username) ? "" : proxy.Username;
                string password = string.IsNullOrEmpty(proxy.Password) ? "" : proxy.Password;

                switch (formatOption)
                {
                    case ExportFormatOption.IpPortUserPass:
                        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                        {
                            line = $"{proxy.Proxy}:{proxy.Port}:{username}:{password}";
                        }
                        else
                        {
                            line = $"{proxy.Proxy}:{proxy.Port}";
                        }
                        break;

                    case ExportFormatOption.IpPortUserPassProtocol:
                        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                        {
                            line = $"{proxy.Proxy}:{proxy.Port}:{username}:{password}:{proxy.Protocol}";
                        }
                        else
                        {
                            line = $"{proxy.Proxy}:{proxy.Port}::{proxy.Protocol}";
                        }
                        break;

                    case ExportFormatOption.ProtocolIpPortUserPass:
                        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                        {
                            line = $"{proxy.Protocol}:{proxy.Proxy}:{proxy.Port}:{username}:{password}";
                        }
                        else
                        {
                            line = $"{proxy.Protocol}:{proxy.Proxy}:{proxy.Port}";
                        }
                        break;

                    case ExportFormatOption.UserPassAtIpPort:
                        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                        {
                            line = $"{username}:{password}@{proxy.Proxy}:{proxy.Port}";
                        }
                        else
                        {
                            line = $"{proxy.Proxy}:{proxy.Port}";
                        }
                        break;

                    case ExportFormatOption.ProtocolUserPassAtIpPort:
                        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                        {
                            line = $"{proxy.Protocol}:{username}:{password}@{proxy.Proxy}:{proxy.Port}";
                        }
                        else
                        {
                            line = $"{proxy.Protocol}:@{proxy.Proxy}:{proxy.Port}";
                        }
                        break;

                    case ExportFormatOption.UserPassAtIpPortProtocol:
                        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                        {
                            line = $"{username}:{password}@{proxy.Proxy}:{proxy.Port}:{proxy.Protocol}";
                        }
                        else
                        {
                            line = $"{proxy.Proxy}:{proxy.Port}:{proxy.Protocol}";
                        }
                        break;
                }

                // An option that matches no case leaves the line empty, so that proxy is skipped
                // instead of adding a blank line.
                if (!string.IsNullOrEmpty(line))
                {
                    exportLines.Add(line);
                }
            }

            // An empty proxy list yields an empty string.
            return string.Join(Environment.NewLine, exportLines);
        }

        /// <summary>
        /// Command handler that passes an empty status, so StartProxyForwardingAsync takes its
        /// non-reconnect path and shows its success message. It then sends the same event to
        /// AnalyticsService and to App Center. Failures in either send are only written to the
        /// console.
        /// </summary>
        private async void RandomPort(ProxyNoLogin proxy)
        {
            await RandomPortAsync(proxy, "");
            var analyticsService = new AnalyticsService();
            // A new GUID is made on every call, so the events are not tied to one client id.
            var clientId = Guid.NewGuid().ToString();
            try
            {
                var parameters = new Dictionary<string, object>
                {
                    { "event_category", "Forward Port Random" },
                    { "event_label", "RandomPort" },
                    { "proxy_id", proxy.Port }
                };
                await analyticsService.SendEventAsync(clientId, "Forward_Port_Random", parameters);
                // App Center's TrackEvent takes string values, so the port is sent as a string
                // here.
                var dict = new Dictionary<string, string>
                {
                    { "event_category", "Forward Port Random" },
                    { "event_label", "RandomPort" },
                    { "proxy_id", proxy.Port.ToString() }
                };
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Forward_Port_Random", dict);
            }
            catch (Exception ex)
            {
                Console.WriteLine("GA4/AppCenter Event Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first row in ProxyItems with the same host and port. The protocol is
        /// compared case-insensitively and is ignored when both the argument and proxy.Protocol are
        /// null or empty. Returns null when no row matches.
        /// </summary>
        private ProxyNoLogin FindProxyInGrid(ProxyNoLogin proxy, string? protocol = null)
        {
            var proto = protocol ?? proxy.Protocol;
            return ProxyItems.FirstOrDefault(p => p.Proxy == proxy.Proxy && p.Port == proxy.Port &&
                (string.IsNullOrEmpty(proto) || string.Equals(p.Protocol, proto, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Checks the input, scans for free ports off the UI thread and picks one at random. It
        /// marks the proxy and records its state in _forwardedProxyStates under its UId, starts
        /// forwarding on that port, and then copies the same flags to the matching grid row.
        /// </summary>
        private async Task RandomPortAsync(ProxyNoLogin proxy, string status)
        {
            try
            {
                if (proxy == null)
                {
                    MessageBox.Show("Please select a proxy first!");
                    return;
                }

                if (string.IsNullOrEmpty(proxy.Port))
                {
                    MessageBox.Show("Proxy không có UId hợp lệ!");
                    return;
                }

                // FindAvailablePorts binds each port in the range one after another, which can be
                // slow, so it runs on the thread pool and the UI stays responsive.
                var availablePorts = await Task.Run(() => FindAvailablePorts());

                if (!availablePorts.Any())
                {
                    MessageBox.Show("No available ports found!");
                    return;
                }

                var random = new Random();
                // Next(Count) returns 0..Count-1, so any index is valid; with 3 free ports the
                // index is 0, 1 or 2.
                var selectedPort = availablePorts[random.Next(availablePorts.Count)];

                proxy.ForwardPort = selectedPort.ToString();
                proxy.State = "Only Port";
                proxy.IsUsed = true;

                // The entry is keyed by UId here, while DisableForwardSystemAsync keys its entries
                // by the proxy address string.
                _forwardedProxyStates[proxy.UId] = (ForwardState: "Only Port", SystemState: "Free");
                await StartProxyForwardingAsync(proxy, selectedPort, status);

                // Tìm và cập nhật dòng trong Grid
                string protocol = "SOCKS5"; // Mặc định là SOCKS5 vì đang sử dụng StartProxyForwardingAsync
                // The lookup is fixed to SOCKS5, so a row for the same host and port under another
                // protocol is not touched here. StartProxyForwardingAsync has already updated the
                // row that matches the protocol it actually used.
                var gridProxy = FindProxyInGrid(proxy, protocol);
                if (gridProxy != null)
                {
                    gridProxy.ForwardPort = proxy.ForwardPort;
                    gridProxy.State = "Only Port";
                    gridProxy.IsUsed = true;
                }

                OnPropertyChanged("Proxies");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error setting up random port forwarding: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a modal port picker in code, with a search box, a list of free ports and a Select
        /// button. Choosing a port starts forwarding with status "Reconnect", which updates the
        /// rows and session without the success message box.
        /// </summary>
        private async void ChoicePort(ProxyNoLogin proxy)
        {
            try
            {
                if (proxy == null)
                {
                    MessageBox.Show("Please select a proxy first!");
                    return;
                }

                if (string.IsNullOrEmpty(proxy.Proxy))
                {
                    MessageBox.Show("Proxy không hợp lệ!");
                    return;
                }

                var portSelectionWindow = new Window
                {
                    Title = "Select Port",
                    Width = 300,
                    Height = 500,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };

                var stackPanel = new StackPanel();

                var searchBox = new TextBox
                {
                    Margin = new Thickness(10),
                    Width = 200,
                    Text = "Search ports..."
                };
                // These two handlers emulate placeholder text: it is cleared on focus and restored
                // when the box loses focus while empty or whitespace.
                searchBox.GotFocus += (s, e) =>
                {
                    if (searchBox.Text == "Search ports...")
                    {
                        searchBox.Text = "";
                    }
                };
                searchBox.LostFocus += (s, e) =>
                {
                    if (string.IsNullOrWhiteSpace(searchBox.Text))
                    {
                        searchBox.Text = "Search ports...";
                    }
                };

                var listBox = new ListBox
                {
                    MaxHeight = 300,
                    Margin = new Thickness(10)
                };

                // The free ports are scanned once, when the window opens, and searching only
                // filters this snapshot.
                var availablePorts = await Task.Run(() => FindAvailablePorts());
                foreach (var port in availablePorts)
                {
                    listBox.Items.Add(port);
                }

                // The placeholder text is ignored and empty text restores the full list. Numeric
                // text filters by substring after a round trip through int, so "080" becomes "80"
                // and matches 8080 or 18000 if they are in the list. Non-numeric text leaves the
                // list empty, because the list is cleared first.
                searchBox.TextChanged += (s, e) =>
                {
                    if (searchBox.Text == "Search ports...") return;

                    listBox.Items.Clear();
                    if (string.IsNullOrEmpty(searchBox.Text))
                    {
                        foreach (var port in availablePorts)
                        {
                            listBox.Items.Add(port);
                        }
                        return;
                    }

                    if (int.TryParse(searchBox.Text, out var searchPort))
                    {
                        var filteredPorts = availablePorts.Where(p =>
                            p.ToString().Contains(searchPort.ToString())).ToList();
                        foreach (var port in filteredPorts)
                        {
                            listBox.Items.Add(port);
                        }
                    }
                };

                var selectButton = new Button
                {
                    Content = "Select",
                    Margin = new Thickness(10),
                    Width = 100
                };

                selectButton.Click += async (s, e) =>
                {
                    if (listBox.SelectedItem != null)
                    {
                        // The list items were added as int values, so the selection unboxes
                        // directly to int.
                        var localPort = (int)listBox.SelectedItem;
                        proxy.ForwardPort = localPort.ToString();
                        proxy.State = "Only Port";
                        proxy.IsUsed = true;

                        _forwardedProxyStates[proxy.UId] = (ForwardState: "Only Port", SystemState: "Free");
                        await StartProxyForwardingAsync(proxy, localPort, "Reconnect");

                        // Tìm và cập nhật dòng trong Grid
                        string protocol = "SOCKS5"; // Mặc định là SOCKS5 vì đang sử dụng StartProxyForwardingAsync
                        var gridProxy = FindProxyInGrid(proxy, protocol);
                        if (gridProxy != null)
                        {
                            gridProxy.ForwardPort = localPort.ToString();
                            gridProxy.State = "Only Port";
                            gridProxy.IsUsed = true;
                        }
                        // The window closes only after a port has been selected; clicking Select
                        // with nothing selected does nothing.
                        portSelectionWindow.Close();
                    }
                };

                stackPanel.Children.Add(searchBox);
                stackPanel.Children.Add(listBox);
                stackPanel.Children.Add(selectButton);

                portSelectionWindow.Content = stackPanel;
                // ShowDialog blocks here until the picker window is closed.
                portSelectionWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error in port selection: {ex.Message}");
            }
        }

        public async Task StartProxyForwardingAsync(ProxyNoLogin proxy, int localPort, string status, string browserProfileKey = null)
        {
            if (proxy == null) return;

            try
            {
                var ipAddress = proxy.Proxy;
                // This call must come before the branch, because it sets isUsingSocks5 from the
                // protocol. int.Parse throws on a non-numeric port, and that is caught below.
                var proxyPort = DetermineProxyPort(proxy);

                // Sử dụng SOCKS5 forwarder hoặc TCP listener
                string proxyKey = $"{ipAddress}:{proxyPort}";
                if (isUsingSocks5)
                {
                    var forwarder = new Socks5ProxyForwarder(
                        ipAddress,
                        proxyPort,
                        proxy.Username,
                        proxy.Password,
                        false
                    );
                    // The new forwarder is started before any existing forwarder for the same
                    // upstream key is stopped and replaced, so each key holds one forwarder.
                    await forwarder.StartAsync(localPort);
                    if (_activeForwarders.ContainsKey(proxyKey))
                    {
                        _activeForwarders[proxyKey].Stop();
                    }
                    _activeForwarders[proxyKey] = forwarder;
                }
                else
                {
                    // The listener binds to loopback only, so only local processes can connect.
                    // Start throws if the port is taken, which reaches the catch below.
                    var listener = new TcpListener(IPAddress.Loopback, localPort);
                    listener.Start();
                    if (_activeListeners.ContainsKey(proxyKey))
                    {
                        _activeListeners[proxyKey].Stop();
                        _activeListeners.Remove(proxyKey);
                    }
                    _activeListeners[proxyKey] = listener;
                    // Fire-and-forget accept loop. It ends when the listener is stopped, because
                    // the pending accept then throws, and that exception is only logged. Each
                    // accepted client is handled concurrently and is not awaited.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            while (true)
                            {
                                var client = await listener.AcceptTcpClientAsync();
                                // The SOCKS5 flag is not passed, so HandleClientAsync uses its
                                // default of false and takes the HTTP header-rewriting path.
                                _ = HandleClientAsync(client, ipAddress, proxyPort, proxy.Username, proxy.Password);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error in listener loop: " + ex.Message);
                        }
                    });
                }

                proxy.ForwardPort = localPort.ToString();
                OnPropertyChanged("Proxies");
                // The bound port is dropped from AvailablePorts so it is not offered again.
                AvailablePorts.Remove(localPort);
                OnPropertyChanged("AvailablePorts");

                // Cập nhật .curlrc
                var curlrcPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "_curlrc"
                );
                var curlConfig = $"proxy=127.0.0.1:{localPort}\n";
                if (!string.IsNullOrEmpty(proxy.Username) && !string.IsNullOrEmpty(proxy.Password))
                {
                    curlConfig += $"proxy-user=\"{proxy.Username}:{proxy.Password}\"\n";
                }
                await Task.Run(() => File.WriteAllText(curlrcPath, curlConfig));

                // Cập nhật biến môi trường
                var proxyAuth = $"127.0.0.1:{localPort}";
                if (!string.IsNullOrEmpty(proxy.Username) && !string.IsNullOrEmpty(proxy.Password))
                {
                    proxyAuth = $"{proxy.Username}:{proxy.Password}@127.0.0.1:{localPort}";
                }
                // These variables are set for this process only, so they reach this process and
                // child processes started after this point, not other programs.
                Environment.SetEnvironmentVariable("HTTP_PROXY", $"http://{proxyAuth}", EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://{proxyAuth}", EnvironmentVariableTarget.Process);

                // Tạo batch file
                var batchFile = Path.Combine(Path.GetTempPath(), "proxy_curl.cmd");
                // The script sets both proxy variables and then passes all of its arguments to
                // curl through %*.
                var batchContent = $"@echo off\r\n" +
                                 $"                             SET HTTP_PROXY=http://{proxyAuth}\r\n" +
                                 $"                             SET HTTPS_PROXY=http://{proxyAuth}\r\n" +
                                 $"                             curl %*";
                await Task.Run(() => File.WriteAllText(batchFile, batchContent));

                // Thêm temp vào PATH
                var currentPath = Environment.GetEnvironmentVariable("PATH");
                // The temp folder is put in front of PATH so the copied curl.exe and
                // proxy_curl.cmd are found first. The StartsWith check stops it being added again
                // on later calls. This changes only the process PATH.
                if (!currentPath.StartsWith(Path.GetTempPath()))
                {
                    Environment.SetEnvironmentVariable("PATH", Path.GetTempPath() + ";" + currentPath);
                }

                // Tìm và sao chép curl.exe
                var curlExePath = await Task.Run(() => FindCurlExePath());

                // curl.exe is copied into the temp folder only once; an existing copy is kept and
                // not replaced.
                if (!string.IsNullOrEmpty(curlExePath))
                {
                    var linkPath = Path.Combine(Path.GetTempPath(), "curl.exe");
                    if (!File.Exists(linkPath))
                    {
                        await Task.Run(() => File.Copy(curlExePath, linkPath));
                    }
                }

                // The reconnect path makes the same row and session updates as the normal path
                // below, but skips the success message.
                if (status == "Reconnect")
                {
                    proxy.ForwardPort = localPort.ToString();

                    // Tìm và cập nhật dòng trong Grid
                    string protocol = isUsingSocks5 ? "SOCKS5" : "HTTP";
                    var gridProxy = FindProxyInGrid(proxy, protocol);
                    if (gridProxy != null)
                    {
                        gridProxy.ForwardPort = localPort.ToString();
                        gridProxy.IsUsed = true;
                        gridProxy.State = "Only Port";
                    }

                    proxy.IsUsed = true;
                    SaveProxyListToSession();
                    OnPropertyChanged("Proxies");
                    OnPropertyChanged("ProxyNoLogin");
                    return;
                }

                proxy.ForwardPort = localPort.ToString();

                // Tìm và cập nhật dòng trong Grid
                string updateProtocol = isUsingSocks5 ? "SOCKS5" : "HTTP";
                var updateGridProxy = FindProxyInGrid(proxy, updateProtocol);
                if (updateGridProxy != null)
                {
                    updateGridProxy.ForwardPort = localPort.ToString();
                    updateGridProxy.IsUsed = true;
                    updateGridProxy.State = "Only Port";
                }

                proxy.IsUsed = true;
                SaveProxyListToSession();
                OnPropertyChanged("Proxies");
                OnPropertyChanged("ProxyNoLogin");
                MessageBox.Show($"Thành công forwarded tới 127.0.0.1:{localPort}");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Port để foward đã tồn tại : {ex.Message}");
            }
        }

        /// <summary>
        /// Serves one local connection. It connects to the upstream proxy, then either runs the
        /// SOCKS5 handshake or rewrites the first HTTP request to carry Basic credentials, and then
        /// pumps bytes in both directions until both directions end. Both clients are disposed by
        /// the using blocks when it returns or fails.
        /// </summary>
        internal async Task HandleClientAsync(TcpClient localClient, string proxyHost, int proxyPort, string username, string password, bool isUsingSocks5 = false)
        {
            using (localClient)
            using (TcpClient proxyClient = new TcpClient())
            {
                try
                {
                    await proxyClient.ConnectAsync(proxyHost, proxyPort);

                    var proxyStream = proxyClient.GetStream();
                    var localStream = localClient.GetStream();

                    if (isUsingSocks5)
                    {
                        await Socks5ProxyForwarder.Socks5HandshakeAsync(proxyStream, localStream, username, password);
                    }
                    else
                    {
                        // HTTP proxy - add proxy authentication to request
                        byte[] buffer = new byte[8192];
                        // Only the bytes from this first read are parsed as the request head;
                        // anything read later is relayed unchanged.
                        int bytesRead = await localStream.ReadAsync(buffer, 0, buffer.Length);
                        string request = Encoding.ASCII.GetString(buffer, 0, bytesRead);

                        // Add Proxy-Authorization header
                        string authString = $"{username}:{password}";
                        // Basic auth is base64 of "user:pass"; for example "u:p" encodes to
                        // "dTpw".
                        string base64Auth = Convert.ToBase64String(Encoding.ASCII.GetBytes(authString));

                        var lines = request.Split(new[] { "\r\n" }, StringSplitOptions.None);
                        bool authHeaderExists = false;

                        for (int i = 0; i < lines.Length; i++)
                        {
                            // The match is case-sensitive, and the first existing header found is
                            // replaced in place.
                            if (lines[i].StartsWith("Proxy-Authorization:"))
                            {
                                lines[i] = $"Proxy-Authorization: Basic {base64Auth}";
                                authHeaderExists = true;
                                break;
                            }
                        }

                        if (!authHeaderExists)
                        {
                            // When there is no such header, it is inserted right after the request
                            // line, so the header block stays valid.
                            var newLines = new List<string> { lines[0], $"Proxy-Authorization: Basic {base64Auth}" };
                            newLines.AddRange(lines.Skip(1));
                            lines = newLines.ToArray();
                        }

                        // The lines are joined again with CRLF, so the empty line that ends the
                        // headers and any body bytes stay as they were.
                        string newRequest = string.Join("\r\n", lines);
                        byte[] newBuffer = Encoding.ASCII.GetBytes(newRequest);

                        // Send request to proxy
                        await proxyStream.WriteAsync(newBuffer, 0, newBuffer.Length);
                    }

                    // Forward data in both directions
                    var clientToProxy = ForwardDataAsync(localStream, proxyStream);
                    var proxyToClient = ForwardDataAsync(proxyStream, localStream);

                    // Waits until both directions have ended; ForwardDataAsync swallows its own
                    // errors, so this await does not throw because of them.
                    await Task.WhenAll(clientToProxy, proxyToClient);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error in HandleClientAsync: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Looks for curl.exe in the System folder first, then in each PATH entry in order. Returns
        /// null when it is not found or when any error occurs.
        /// </summary>
        private string FindCurlExePath()
        {
            try
            {
                // Thử tìm trong System32 trước
                var system32Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "curl.exe");
                if (File.Exists(system32Path)) return system32Path;

                // Tìm trong các đường dẫn PATH
                var paths = Environment.GetEnvironmentVariable("PATH").Split(';');
                foreach (var p in paths)
                {
                    if (!string.IsNullOrEmpty(p))
                    {
                        var curlPath = Path.Combine(p, "curl.exe");
                        if (File.Exists(curlPath)) return curlPath;
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Copies up to 8192 bytes at a time, flushing after each chunk, until a read returns 0
        /// because the peer closed. Exceptions are swallowed, so a broken connection just ends this
        /// direction.
        /// </summary>
        private async Task ForwardDataAsync(NetworkStream input, NetworkStream output)
        {
            byte[] buffer = new byte[8192];
            try
            {
                int bytesRead;
                while ((bytesRead = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await output.WriteAsync(buffer, 0, bytesRead);
                    await output.FlushAsync();
                }
            }
            catch (Exception)
            {
                // Connection closed or error occurred
            }
        }

        // Determine which port to use (HTTP or SOCKS5)
        private int DetermineProxyPort(ProxyNoLogin proxy)
        {
            // Check if SOCKS5 protocol is used
            if (proxy.Protocol.ToLower() == "socks5")
            {
                // Both branches return the parsed Port; the only difference between them is the
                // value written to the shared isUsingSocks5 field, which StartProxyForwardingAsync
                // reads next.
                isUsingSocks5 = true;
                return int.Parse(proxy.Port);
            }
            else
            {
                isUsingSocks5 = false;
                return int.Parse(proxy.Port);
            }
        }

        /// <summary>
        /// Returns the ports in MinPort..MaxPort, inclusive, that are not active TCP listeners and
        /// can actually be bound on loopback. Each candidate is bound briefly as a test.
        /// </summary>
        internal List<int> FindAvailablePorts()
        {
            var availablePorts = new List<int>();
            var usedPorts = IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners()
                .Select(endpoint => endpoint.Port)
                .ToList();

            for (int port = MinPort; port <= MaxPort; port++)
            {
                if (!usedPorts.Contains(port))
                {
                    TcpListener listener = null;
                    try
                    {
                        listener = new TcpListener(IPAddress.Loopback, port);
                        listener.Start();
                        availablePorts.Add(port);
                    }
                    catch
                    {
                        // Port is in use, skip
                    }
                    finally
                    {
                        // The test listener is stopped in every case, so the port is free again
                        // when it is returned.
                        listener?.Stop();
                    }
                }
            }

            return availablePorts;
        }

        /// <summary>
        /// A static scan that binds nothing. It excludes the local ports of active TCP connections,
        /// TCP listeners and UDP listeners. The range is inclusive: 10000..10002 checks 3 ports,
        /// equal bounds check one port, and endPort below startPort makes Enumerable.Range throw.
        /// </summary>
        public static List<int> GetAvailablePorts(int startPort = MinPort, int endPort = MaxPort)
        {
            HashSet<int> usedPorts = new HashSet<int>();
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();
            IPEndPoint[] tcpListenerArray = ipGlobalProperties.GetActiveTcpListeners();
            IPEndPoint[] udpListenerArray = ipGlobalProperties.GetActiveUdpListeners();

            foreach (var connInfo in tcpConnInfoArray)
            {
                usedPorts.Add(connInfo.LocalEndPoint.Port);
            }

            foreach (var listener in tcpListenerArray)
            {
                usedPorts.Add(listener.Port);
            }

            foreach (var listener in udpListenerArray)
            {
                usedPorts.Add(listener.Port);
            }

            return Enumerable.Range(startPort, endPort - startPort + 1)
                             .Where(port => !usedPorts.Contains(port))
                             .ToList();
        }

        /// <summary>
        /// Stops the system-wide mode behind a progress display and resets the row that matches the
        /// current system proxy. It clears the system-proxy flags, notifies listeners and saves the
        /// session. Returns whether the stop call reported success.
        /// </summary>
        public async Task<bool> DisableForwardSystemAsync()
        {
            var current = ProxyManager.CurrentSystemProxyItem;
            var currentParts = (current.Proxy ?? string.Empty).Split(':');
            var host = currentParts.Length > 0 ? currentParts[0] : string.Empty;
            var currentPort = currentParts.Length > 1 ? currentParts[1] : string.Empty;
            // The executable is located in the application's base folder and named after
            // SelectedDomain.Name plus ".exe".
            var exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SelectedDomain.Name + ".exe");
            var client = new ZingFakePcClient(exePath);
            bool stopped = false;

            // The stop result is written into the captured local from inside the progress
            // callback.
            await ShowProgressAsync("Đang tắt Fake All PC (TUN)...", async () =>
            {
                stopped = await client.StopAsync(true);
            });

            var proxyToRemove = ProxyItems.FirstOrDefault(p => p.Proxy == current.Proxy);
            if (proxyToRemove != null)
            {
                // For example, a ForwardPort of "10500" gives "Only Port", while "N/A" or empty
                // gives "Free".
                var forwardState = !string.IsNullOrEmpty(proxyToRemove.ForwardPort) && proxyToRemove.ForwardPort != "N/A"
                    ? "Only Port"
                    : "Free";
                proxyToRemove.State = forwardState;
                proxyToRemove.IsUsed = false;

                if (!string.IsNullOrEmpty(current.Proxy))
                {
                    // The entry keyed by the proxy string is removed and then written again below
                    // with both states set to forwardState. The row was matched on that same
                    // string, so the net effect is a replacement.
                    _forwardedProxyStates.Remove(current.Proxy);
                }

                current.IsSystemProxyEnabled = false;
                current.State = forwardState;
                // The system-proxy fields are cleared only when a matching row was found.
                ProxyManager.CurrentSystemProxyItem = null;
                IsSystemProxyEnabled = false;

                _forwardedProxyStates[proxyToRemove.Proxy] = (ForwardState: forwardState, SystemState: forwardState);
            }

            OnPropertyChanged("Proxies");
            // Sends a message so other view models subscribed to ProxyUpdatedMessage can refresh.
            WeakReferenceMessenger.Default.Send(new ProxyScreenViewModel.ProxyUpdatedMessage());
            SaveProxyListToSession();
            return stopped;
        }
        /// <summary>
        /// Reads the access token from the DataContext of the first open MainScreen window. Returns
        /// null when there is no such window or its DataContext is not a MainScreenViewModel.
        /// </summary>
        private string GetAuthToken()
        {
            var mainScreen = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
            var mainViewModel = mainScreen?.DataContext as MainScreenViewModel;
            if (mainViewModel != null)
            {
                return mainViewModel.AccessToken;
            }
            return null;
        }

    }
}
