/*
 * Forwards residential proxy credentials, stored as "host:port:user:password" strings, to local
 * ports. RandomPortAsync and ChoicePort each gather free ports with FindAvailablePorts and pick
 * one, either at random or from a small dialog built in code. They then run
 * StartProxyForwardingAsync on a worker thread and copy the forward port and "Only Port" state
 * into CredentialsList and ProxyList on the dispatcher. StartProxyForwardingAsync records the
 * mapping and starts either a Socks5ProxyForwarder or a TcpListener; each accepted client goes to
 * HandleClientAsync, which talks to the upstream proxy and then relays bytes both ways through two
 * ForwardDataAsync tasks. The methods share the mapping dictionaries, the active forwarder and
 * listener tables, _forwardedProxyStates and the Username/Password fallback properties.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using ObsaVan.Models;
using ObsaVan.Services;
using System.Text;
using ObsaVan.Views;
namespace ObsaVan.ViewModels
{
    public partial class ManageRoationResidentalProxyViewModel : INotifyPropertyChanged, IProxyViewModel
    {
        /// <summary>
        /// Picks a random free port and forwards the proxy to it. Every error, including the one
        /// StartProxyForwardingAsync rethrows, ends in a message box instead of propagating, so
        /// awaiting callers never see a fault. The status goes through unchanged, so "Reconnect" or
        /// "AssignTo" reach the quiet branches of StartProxyForwardingAsync, while any other value
        /// gets the clipboard copy.
        /// </summary>
        private async Task RandomPortAsync(ManageRoationResidentalProxyModel.ProxyCredential proxy, string status)
        {
            try
            {
                if (proxy == null)
                {
                    MessageBox.Show("Vui lòng chọn proxy trước!");
                    return;
                }

                // Lấy thông tin proxy
                var parts = proxy.FullCredential.Split(':');
                string ipAddress = parts[0];
                string proxyPort = parts[1];
                string username = parts[2];
                string password = string.Join(":", parts.Skip(3));

                // Kiểm tra tài khoản và mật khẩu
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    // StartProxyForwardingAsync repeats this same fallback on its own, so this
                    // check mainly stops the operation early when neither the credential string
                    // nor the Username and Password properties hold a user and password.
                    if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
                    {
                        MessageBox.Show("Vui lòng nhập tên người dùng và mật khẩu proxy!");
                        return;
                    }
                    username = Username;
                    password = Password;
                }

                // Tìm các port khả dụng
                var availablePorts = await Task.Run(() => FindAvailablePorts());
                // The scan tries to bind every port from MinPort to MaxPort, which is why it runs
                // on the thread pool instead of the UI thread.
                if (!availablePorts.Any())
                {
                    MessageBox.Show("Không tìm thấy port khả dụng!");
                    return;
                }

                // Chọn ngẫu nhiên một port từ danh sách
                var random = new Random();
                // Random.Next(n) returns 0 to n-1, so with ports [5000, 5003, 5007] an index of 0,
                // 1 or 2 picks one of them. Another process can still take the port between the
                // scan and the bind. The bind exception then comes out of
                // StartProxyForwardingAsync and lands in the catch below.
                int randomPort = availablePorts[random.Next(availablePorts.Count)];

                // Chạy StartProxyForwardingAsync trên background thread
                await Task.Run(async () =>
                {
                    // The proxy is marked as used only after forwarding has started, so if
                    // StartProxyForwardingAsync throws, the proxy fields and _forwardedProxyStates
                    // stay unchanged. These assignments run on a thread-pool thread, not the UI
                    // thread.
                    await StartProxyForwardingAsync(proxy, randomPort, status);

                    // Cập nhật thông tin cho proxy
                    proxy.ForwardPort = randomPort.ToString();
                    proxy.State = "Only Port";
                    proxy.IsUsed = true;
                    // Keyed by the full credential string, so forwarding the same credential again
                    // overwrites the earlier entry.
                    _forwardedProxyStates[proxy.FullCredential] = ("Only Port", "Free");
                });

                // Cập nhật UI trên main thread
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The passed proxy may be a different instance from the list entry with the
                    // same credential string, so the matching entry is updated field by field. If
                    // no entry matches, the passed instance is appended. ProxyList entries are
                    // only ever updated, never added.
                    var existingProxy = CredentialsList.FirstOrDefault(p => p.FullCredential == proxy.FullCredential);
                    if (existingProxy != null)
                    {
                        existingProxy.ForwardPort = proxy.ForwardPort;
                        existingProxy.State = "Only Port";
                        existingProxy.IsUsed = true;
                    }
                    else
                    {
                        CredentialsList.Add(proxy);
                    }

                    var existingProxyItem = ProxyList.FirstOrDefault(p => p.FullCredential == proxy.FullCredential);
                    if (existingProxyItem != null)
                    {
                        existingProxyItem.ForwardPort = proxy.ForwardPort;
                        existingProxyItem.State = "Only Port";
                        existingProxyItem.IsUsed = true;
                    }

                    // Besides raising the Proxies change, a ProxyUpdatedMessage goes out through
                    // WeakReferenceMessenger so that other view models registered for it can
                    // refresh.
                    OnPropertyChanged(nameof(Proxies));
                    WeakReferenceMessenger.Default.Send(new ProxyScreenViewModel.ProxyUpdatedMessage());
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi thiết lập forward port ngẫu nhiên: " + ex.Message);
            }
        }
        /// <summary>
        /// async void so it can be bound as a command; exceptions before the dialog opens are
        /// caught here, and a forwarding failure inside the button handler is shown there.
        /// </summary>
        private async void ChoicePort(ManageRoationResidentalProxyModel.ProxyCredential proxy)
        {
            try
            {
                if (proxy == null)
                {
                    MessageBox.Show("Vui lòng chọn proxy trước!");
                    return;
                }
                // Unlike RandomPortAsync, this method requires the proxy to already exist in
                // ProxyList. Otherwise no dialog is shown.
                var selectedProxyItem = ProxyList.FirstOrDefault(p => p.FullCredential == proxy.FullCredential);
                if (selectedProxyItem == null)
                {
                    MessageBox.Show("Không tìm thấy proxy tương ứng trong danh sách ProxyList!");
                    return;
                }
                // The same split as in RandomPortAsync: the user is the third part, and the
                // password is everything after the third colon.
                var parts = proxy.FullCredential.Split(':');
                string ipAddress = parts[0];
                string proxyPort = parts[1];
                string username = parts[2];
                string password = string.Join(":", parts.Skip(3));

                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
                    {
                        MessageBox.Show("Vui lòng nhập tên người dùng và mật khẩu proxy!");
                        return;
                    }
                    username = Username;
                    password = Password;
                }

                // The dialog is built entirely in code: a search box, a list of free ports and a
                // select button stacked vertically, then shown modally.
                var portSelectionWindow = new Window
                {
                    Title = "Chọn Port",
                    Width = 300,
                    Height = 450,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };

                var stackPanel = new StackPanel();
                var searchBox = new System.Windows.Controls.TextBox
                {
                    Margin = new Thickness(10),
                    Width = 200,
                    Text = "Tìm kiếm port..."
                };
                // The placeholder is stored as the box's real Text. GotFocus clears it, LostFocus
                // puts it back when the box is empty, and the filter below treats that exact text
                // the same as an empty filter.
                searchBox.GotFocus += (sender, e) =>
                {
                    if (searchBox.Text == "Tìm kiếm port...")
                    {
                        searchBox.Text = "";
                    }
                };
                searchBox.LostFocus += (sender, e) =>
                {
                    if (string.IsNullOrEmpty(searchBox.Text))
                    {
                        searchBox.Text = "Tìm kiếm port...";
                    }
                };

                var listBox = new ListBox
                {
                    MaxHeight = 300,
                    Margin = new Thickness(10)
                };

                // The ports are scanned once, before the dialog opens, and the filter reuses this
                // snapshot. A port taken after the scan still shows up and will fail at bind time.
                var availablePorts = await Task.Run(() => FindAvailablePorts());
                foreach (var port in availablePorts)
                {
                    listBox.Items.Add(port);
                }

                // The list is rebuilt on every text change by substring match on the decimal port
                // number. For example "80" keeps 8080 and 10080 when both are in range. Restoring
                // the placeholder on LostFocus also fires this handler, and it then shows the full
                // list.
                searchBox.TextChanged += (sender, e) =>
                {
                    var searchText = searchBox.Text;
                    listBox.Items.Clear();
                    if (string.IsNullOrEmpty(searchText) || searchText == "Tìm kiếm port...")
                    {
                        foreach (var port in availablePorts)
                        {
                            listBox.Items.Add(port);
                        }
                    }
                    else
                    {
                        foreach (var port in availablePorts)
                        {
                            if (port.ToString().Contains(searchText))
                            {
                                listBox.Items.Add(port);
                            }
                        }
                    }
                };

                var selectButton = new Button
                {
                    Content = "Chọn",
                    Margin = new Thickness(10),
                    Width = 100
                };

                selectButton.Click += async (sender, e) =>
                {
                    // ListBox items are boxed ints, so this pattern both checks that something is
                    // selected and unboxes the port.
                    if (listBox.SelectedItem is not int selectedPort)
                    {
                        MessageBox.Show("Vui lòng chọn một port từ danh sách!");
                        return;
                    }
                    // Closing the window first lets ShowDialog return while this handler
                    // continues. Status is null, so StartProxyForwardingAsync takes its default
                    // branch, which copies the local address to the clipboard.
                    portSelectionWindow.Close();

                    try
                    {
                        await Task.Run(async () =>
                        {
                            await StartProxyForwardingAsync(proxy, selectedPort, null);

                            proxy.ForwardPort = selectedPort.ToString();
                            proxy.State = "Only Port";
                            proxy.IsUsed = true;
                            _forwardedProxyStates[proxy.FullCredential] = ("Only Port", "Free");
                        });
                    }
                    catch (Exception ex)
                    {
                        // The message from StartProxyForwardingAsync already carries its own
                        // prefix. Returning here skips the list updates, so a failed forward
                        // leaves the lists untouched.
                        MessageBox.Show("Lỗi khi chọn port: " + ex.Message);
                        return;
                    }

                    // Same list update as in RandomPortAsync: the entry matching the credential
                    // string is updated, or the passed instance is added to CredentialsList when
                    // none matches.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        var existingProxy = CredentialsList.FirstOrDefault(p => p.FullCredential == proxy.FullCredential);
                        if (existingProxy != null)
                        {
                            existingProxy.ForwardPort = proxy.ForwardPort;
                            existingProxy.State = "Only Port";
                            existingProxy.IsUsed = true;
                        }
                        else
                        {
                            CredentialsList.Add(proxy);
                        }

                        var existingProxyItem = ProxyList.FirstOrDefault(p => p.FullCredential == proxy.FullCredential);
                        if (existingProxyItem != null)
                        {
                            existingProxyItem.ForwardPort = proxy.ForwardPort;
                            existingProxyItem.State = "Only Port";
                            existingProxyItem.IsUsed = true;
                        }

                        OnPropertyChanged(nameof(Proxies));
                        WeakReferenceMessenger.Default.Send(new ProxyScreenViewModel.ProxyUpdatedMessage());
                    });
                };

                stackPanel.Children.Add(searchBox);
                stackPanel.Children.Add(listBox);
                stackPanel.Children.Add(selectButton);
                portSelectionWindow.Content = stackPanel;
                // ShowDialog blocks until the window closes. The async work of the select handler
                // carries on by itself after that.
                portSelectionWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi chọn port: " + ex.Message);
            }
        }
        /// <summary>
        /// Records the port mapping, starts a SOCKS5 forwarder or a local HTTP listener on
        /// every address (LDPlayer reaches it at the PC's LAN address), updates process environment, then saves the configuration. Status "Reconnect"
        /// and "AssignTo" return without the success message; any other status also copies the
        /// local address to the clipboard.
        /// </summary>
        public async Task StartProxyForwardingAsync(ManageRoationResidentalProxyModel.ProxyCredential proxy, int localPort,string status, string browserProfileKey = null)
        {
            // A null proxy returns silently, so callers get neither an exception nor a message.
            if (proxy == null) return;

            try
            {
                // With a profile key, the port is stored in a nested map (credential, then profile
                // key, then port), so one proxy can keep a separate port per profile. Without a
                // key, the credential maps to a single port that each call overwrites.
                if (!string.IsNullOrEmpty(browserProfileKey))
                {
                    // Tạo hoặc lấy mapping cho proxy cụ thể nếu chưa có
                    if (!_proxyProfileForwardMapping.ContainsKey(proxy.FullCredential))
                    {
                        _proxyProfileForwardMapping[proxy.FullCredential] = new Dictionary<string, string>();
                    }

                    // Cập nhật mapping cho profile cụ thể trong proxy mapping
                    _proxyProfileForwardMapping[proxy.FullCredential][browserProfileKey] = localPort.ToString();
                }
                else
                {
                    // Nếu không có browserProfileKey, lưu mapping cho proxy
                    _proxyForwardMapping[proxy.FullCredential] = localPort.ToString();
                }
                var parts = proxy.FullCredential.Split(':');
                string ipAddress = parts[0], proxyPort = parts[1], username = parts[2];
                string password = string.Join(":", parts.Skip(3));
                // Fills a missing user or password from the Username and Password properties. When
                // the string does carry credentials, it copies them into those properties instead.
                // The last credential forwarded with credentials therefore becomes the fallback
                // for later credentials without them.
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    username = Username;
                    password = Password;
                }
                else
                {
                    Username = username;
                    Password = password;
                }

                // A non-numeric port part throws FormatException here, and the catch below
                // rethrows it with its fixed prefix.
                int proxyPortNum = int.Parse(proxyPort);

                // Create or reuse proxy forwarder
                // Tạo khóa duy nhất cho mỗi proxy là ipAddress:proxyPort
                var proxyKey = $"{ipAddress}:{proxyPortNum}";

                // The tables are keyed by upstream host and port, not by local port. Forwarding
                // the same upstream to a second local port therefore stops the first forwarder or
                // listener and replaces it.
                if (isUsingSocks5)
                {
                    // Tạo forwarder mới
                    var forwarder = new Socks5ProxyForwarder(ipAddress, proxyPortNum, username, password);
                    // The new forwarder starts before the old one is stopped. A failed bind throws
                    // before the table is touched, so the existing forwarder keeps running.
                    await forwarder.StartAsync(localPort);
                    if (_activeForwarders.ContainsKey(proxyKey))
                    {
                        _activeForwarders[proxyKey].Stop();
                    }
                    _activeForwarders[proxyKey] = forwarder;
                    
                }
                else
                {
                    // Start throws a SocketException when the port is already bound, before the
                    // old listener is stopped, so a failed attempt leaves the previous listener in
                    // place.
                    var listener = new TcpListener(IPAddress.Any, localPort);
                    listener.Start();

                    // Stop old listener if exists
                    if (_activeListeners.ContainsKey(proxyKey))
                    {
                        _activeListeners[proxyKey].Stop();
                        _activeListeners.Remove(proxyKey);
                    }

                    _activeListeners[proxyKey] = listener;

                    // Thêm một try-catch để bắt lỗi socket bị đóng
                    

                    _ = Task.Run(async () =>
                    {
                        // The accept loop runs detached. Each client is handled without awaiting,
                        // so connections are served concurrently. The loop ends once Stop has
                        // closed the socket and IsBound is false; any other accept error is
                        // ignored and the loop waits for the next client.
                        while (true)
                        {
                            try
                            {
                                var client = await listener.AcceptTcpClientAsync();
                                // The task is discarded, and HandleClientAsync catches its own
                                // exceptions.
                                _ = HandleClientAsync(client, ipAddress, proxyPortNum, username, password);
                            }
                            catch (Exception) when (!listener.Server.IsBound)
                            {
                                break; // Socket đã bị đóng, thoát vòng lặp
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    });
                }

                // Update UI
                proxy.ForwardPort = localPort.ToString();
                OnPropertyChanged(nameof(Proxies));
                // Removing the port from AvailablePorts keeps pickers bound to that collection
                // from offering it again.
                AvailablePorts.Remove(localPort);
                OnPropertyChanged(nameof(AvailablePorts));

                // Thiết lập biến môi trường cho curl để sử dụng proxy
                string curlrcPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "_curlrc");
                string curlConfig = $"proxy=127.0.0.1:{localPort}\n";

                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    curlConfig += $"proxy-user=\"{username}:{password}\"\n";
                }
                await Task.Run(() =>
                {
                });

                // Thiết lập biến môi trường cho tất cả các tiến trình
                string proxyString = $"127.0.0.1:{localPort}";
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    proxyString = $"{username}:{password}@127.0.0.1:{localPort}";
                }
                // The Process target affects only this process and child processes it starts
                // afterwards, not other programs already running.
                Environment.SetEnvironmentVariable("HTTP_PROXY", "http://" + proxyString, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("HTTPS_PROXY", "http://" + proxyString, EnvironmentVariableTarget.Process);


                // Tạo một file batch để thiết lập biến môi trường và chạy curl
                string batchFile = Path.Combine(Path.GetTempPath(), "proxy_curl.cmd");
                string batchContent = $@"@echo off
                                    SET HTTP_PROXY=http://{proxyString}
                                    SET HTTPS_PROXY=http://{proxyString}
                                    curl %*";
                await Task.Run(() =>
                {
                });

                // Thiết lập biến môi trường PATH để ưu tiên thư mục tạm
                string path = Environment.GetEnvironmentVariable("PATH");
                // The temp folder is prepended only when PATH does not already start with it, so
                // repeated forwards do not stack copies of it. This is the process-level PATH.
                if (!path.StartsWith(Path.GetTempPath()))
                {
                    Environment.SetEnvironmentVariable("PATH", Path.GetTempPath() + ";" + path);
                }
                // PATH was just changed to start with the temp folder, so FindCurlExePath searches
                // that folder right after the system directory.
                string curlExePath = await Task.Run(() => FindCurlExePath());
                if (!string.IsNullOrEmpty(curlExePath))
                {

                    // Để áp dụng vĩnh viễn, chúng ta cũng có thể tạo một liên kết tượng trưng
                    string linkPath = Path.Combine(Path.GetTempPath(),  "curl.exe");
                    if (!File.Exists(linkPath))
                    {
                        await Task.Run(() =>
                        {
                        });
                    }
                }
                   
                // The three branches save the same persistent and temporary configuration, always
                // with isSystemWide false and the profile key passed through. They copy only
                // ForwardPort into the matching CredentialsList entry; callers set State
                // themselves.
                if (status == "Reconnect")
                {
                    proxy.ForwardPort = localPort.ToString();

                    // Lưu cấu hình cho proxy tạm thời
                    await ProxyConfigurationService.Instance.SaveProxyConfiguration(proxy, localPort, browserProfileKey: browserProfileKey, isSystemWide: false);
                    await ProxyConfigurationService.Instance.SaveProxyTemporaryConfiguration(proxy, localPort, browserProfileKey: browserProfileKey, isSystemWide: false);

                    // Cập nhật CredentialsList
                    var existingProxy = CredentialsList.FirstOrDefault(p => p.FullCredential == proxy.FullCredential);
                    if (existingProxy != null)
                    {
                        existingProxy.ForwardPort = localPort.ToString();
                    }
                    proxy.IsUsed = true;
                    OnPropertyChanged(nameof(Proxies));
                    OnPropertyChanged(nameof(CredentialsList));
                    return;
                }
                else if (status == "AssignTo")
                {
                    proxy.ForwardPort = localPort.ToString();

                    // Lưu cấu hình cho proxy tạm thời
                    await ProxyConfigurationService.Instance.SaveProxyConfiguration(proxy, localPort, browserProfileKey: browserProfileKey, isSystemWide: false);
                    await ProxyConfigurationService.Instance.SaveProxyTemporaryConfiguration(proxy, localPort, browserProfileKey: browserProfileKey, isSystemWide: false);

                    // Cập nhật CredentialsList
                    var existingProxy = CredentialsList.FirstOrDefault(p => p.FullCredential == proxy.FullCredential);
                    if (existingProxy != null)
                    {
                        existingProxy.ForwardPort = localPort.ToString();
                    }

                    proxy.IsUsed = true;
                    OnPropertyChanged(nameof(Proxies));
                    OnPropertyChanged(nameof(CredentialsList));
                    return;
                }
                else
                {
                    // Copy proxy string to clipboard
                    string forwardAddress = $"127.0.0.1:{localPort}";
                    proxy.ForwardPort = localPort.ToString();

                    // Lưu cấu hình cho proxy tạm thời
                    await ProxyConfigurationService.Instance.SaveProxyConfiguration(proxy, localPort, browserProfileKey: browserProfileKey, isSystemWide: false);
                    await ProxyConfigurationService.Instance.SaveProxyTemporaryConfiguration(proxy, localPort, browserProfileKey: browserProfileKey, isSystemWide: false);

                    // Cập nhật CredentialsList
                    var existingProxy = CredentialsList.FirstOrDefault(p => p.FullCredential == proxy.FullCredential);
                    if (existingProxy != null)
                    {
                        existingProxy.ForwardPort = localPort.ToString();
                    }

                    proxy.IsUsed = true;
                    OnPropertyChanged(nameof(Proxies));
                    OnPropertyChanged(nameof(CredentialsList));

                    // Copy vào clipboard
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The clipboard can only be set on the UI thread. This method usually runs
                        // inside Task.Run, so the call is marshalled with a blocking Invoke.
                        System.Windows.Clipboard.SetText(forwardAddress);
                    });
                }

                MessageBox.Show($"Thành công forwarded tới 127.0.0.1:{localPort}");

            }
            catch (Exception ex)
            {
                // Every exception in this method is rethrown with this message, not only bind
                // conflicts, so callers leave the proxy unmarked and show it.
                throw new Exception("Port để foward đã tồn tại : "+ex.Message);
            }
        }
        /// <summary>
        /// Looks for curl.exe first in the system directory, then in each PATH entry in order, and
        /// returns the first match. It returns null when nothing is found or when any lookup
        /// throws, for example on a PATH entry with invalid characters.
        /// </summary>
        private string FindCurlExePath()
        {
            try
            {
                // Tìm trong thư mục System
                string systemPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "curl.exe");
                if (File.Exists(systemPath))
                {
                    return systemPath;
                }

                // Tìm trong PATH
                string[] paths = Environment.GetEnvironmentVariable("PATH").Split(';');
                foreach (var p in paths)
                {
                    if (string.IsNullOrEmpty(p)) continue;

                    string fullPath = Path.Combine(p, "curl.exe");
                    if (File.Exists(fullPath))
                    {
                        return fullPath;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
        /// <summary>
        /// Serves one accepted client. It connects to the upstream proxy; in SOCKS5 mode it
        /// performs the greeting, the username/password login and a CONNECT to the host read from
        /// the client's first request, and in HTTP mode it injects a Proxy-Authorization header. It
        /// then relays both ways until both directions end. The using blocks dispose both
        /// connections on completion or error, and errors only go to the console.
        /// </summary>
        internal async Task HandleClientAsync(TcpClient localClient, string proxyHost, int proxyPort, string username, string password)
        {
            using (localClient)
            using (var proxyClient = new TcpClient())
            {
                try
                {
                    await proxyClient.ConnectAsync(proxyHost, proxyPort);
                    var proxyStream = proxyClient.GetStream();
                    var localStream = localClient.GetStream();

                    if (isUsingSocks5)
                    {
                        // SOCKS5 greeting: version 5, one method offered, method 2
                        // (username/password). The upstream must choose exactly that method, so a
                        // reply other than 05 02 aborts.
                        byte[] authMethodNegotiation = new byte[] { 5, 1, 2 };
                        await proxyStream.WriteAsync(authMethodNegotiation, 0, authMethodNegotiation.Length);

                        var response = new byte[2];
                        int bytesRead = await proxyStream.ReadAsync(response, 0, 2);
                        if (bytesRead != 2 || response[0] != 0x05 || response[1] != 0x02)
                        {
                            throw new Exception("SOCKS5 handshake failed");
                        }

                        var authBuffer = new List<byte>();
                        // Username/password sub-negotiation: version 1, then a one-byte length and
                        // the user bytes, then a one-byte length and the password bytes. Each
                        // field is therefore limited to 255 bytes. Encoding.ASCII turns non-ASCII
                        // characters into '?'.
                        authBuffer.Add(0x01);
                        var usernameBytes = Encoding.ASCII.GetBytes(username);
                        authBuffer.Add((byte)usernameBytes.Length);
                        authBuffer.AddRange(usernameBytes);
                        var passwordBytes = Encoding.ASCII.GetBytes(password);
                        authBuffer.Add((byte)passwordBytes.Length);
                        authBuffer.AddRange(passwordBytes);

                        await proxyStream.WriteAsync(authBuffer.ToArray(), 0, authBuffer.Count);

                        var authResponse = new byte[2];
                        bytesRead = await proxyStream.ReadAsync(authResponse, 0, 2);

                        // The sub-negotiation reply is version 1 followed by status 0 on success;
                        // any other status or a short read aborts.
                        if (bytesRead != 2 || authResponse[0] != 0x01 || authResponse[1] != 0x00)
                        {
                            throw new Exception("SOCKS5 authentication failed");
                        }

                        // Read the host and port from the original request
                        var buffer = new byte[8192];
                        // The target is taken from a single read of up to 8192 bytes from the
                        // client, and the same bytes are replayed upstream later for plain HTTP.
                        int receivedBytes = await localStream.ReadAsync(buffer, 0, buffer.Length);
                        string originalRequest = Encoding.ASCII.GetString(buffer, 0, receivedBytes);

                        // Parse domain and port
                        string domain = "example.com";
                        int port = 80;
                        // "CONNECT example.org:443 HTTP/1.1" gives domain example.org and port
                        // 443. Other requests use the Host header: "Host: example.org:8080" gives
                        // port 8080, and a header without a port gives 80. With no Host header,
                        // the defaults above are kept.
                        if (originalRequest.StartsWith("CONNECT"))
                        {
                            var parts = originalRequest.Split(' ')[1].Split(':');
                            domain = parts[0];
                            port = int.Parse(parts[1]);
                        }
                        else
                        {
                            // For HTTP requests, extract the host from the Host header
                            var headers = originalRequest.Split(new[] { "\r\n" }, StringSplitOptions.None);
                            foreach (var header in headers)
                            {
                                if (header.StartsWith("Host:"))
                                {
                                    var hostParts = header.Substring(5).Trim().Split(':');
                                    domain = hostParts[0];
                                    port = hostParts.Length > 1 ? int.Parse(hostParts[1]) : 80;
                                    break;
                                }
                            }
                        }

                        // Send CONNECT request to target host
                        var domainBytes = Encoding.ASCII.GetBytes(domain);
                        // The request is 5 header bytes, then the domain, then the port in
                        // big-endian order. For domain "a.io" (4 bytes) and port 443 (0x01BB) it
                        // is 11 bytes, ending 0x01, 0xBB.
                        var connectRequest = new byte[7 + domainBytes.Length];
                        connectRequest[0] = 0x05; // SOCKS5
                        connectRequest[1] = 0x01; // CONNECT
                        connectRequest[2] = 0x00; // Reserved
                        connectRequest[3] = 0x03; // Domain name
                        connectRequest[4] = (byte)domainBytes.Length;
                        Buffer.BlockCopy(domainBytes, 0, connectRequest, 5, domainBytes.Length);
                        connectRequest[5 + domainBytes.Length] = (byte)(port >> 8);
                        connectRequest[6 + domainBytes.Length] = (byte)(port & 0xFF);

                        await proxyStream.WriteAsync(connectRequest, 0, connectRequest.Length);

                        // Read connect response
                        response = new byte[10];
                        // Ten bytes fit a reply with an IPv4 bound address. Success requires
                        // version 5 and reply code 0 in the first two bytes.
                        if (await proxyStream.ReadAsync(response, 0, response.Length) < 4 || response[0] != 0x05 || response[1] != 0x00)
                        {
                            throw new Exception("SOCKS5 connection failed");
                        }

                        // Send original request if it was HTTP
                        if (!originalRequest.StartsWith("CONNECT"))
                        {
                            // Plain HTTP replays the buffered request through the new tunnel. For
                            // CONNECT the client instead receives a 200 response, after which the
                            // tunnel carries its TLS traffic unchanged.
                            await proxyStream.WriteAsync(buffer, 0, receivedBytes);
                        }
                        else
                        {
                            // Send CONNECT response to client
                            string connectResponse = "HTTP/1.1 200 Connection Established\r\nConnection: close\r\n\r\n";
                            byte[] connectResponseBytes = Encoding.ASCII.GetBytes(connectResponse);
                            await localStream.WriteAsync(connectResponseBytes, 0, connectResponseBytes.Length);
                        }
                    }
                    else
                    {
                        // For HTTP proxy (unchanged)
                        var buffer = new byte[8192];
                        int receivedBytes = await localStream.ReadAsync(buffer, 0, buffer.Length);
                        string requestStr = Encoding.ASCII.GetString(buffer, 0, receivedBytes);

                        // Basic credentials are the Base64 of "user:password"; for example "u:p"
                        // encodes to "dTpw".
                        string authString = $"{username}:{password}";
                        string base64Auth = Convert.ToBase64String(Encoding.ASCII.GetBytes(authString));

                        var lines = requestStr.Split(new[] { "\r\n" }, StringSplitOptions.None);
                        bool headerFound = false;

                        // Only the first Proxy-Authorization header is rewritten with the upstream
                        // credentials; the target site's Authorization header is passed on as it is.
                        for (int i = 0; i < lines.Length; i++)
                        {
                            if (lines[i].StartsWith("Proxy-Authorization:"))
                            {
                                lines[i] = "Proxy-Authorization: Basic " + base64Auth;
                                headerFound = true;
                                break;
                            }
                        }
                        // When no Proxy-Authorization header exists, the credentials header is placed right after
                        // the request line so it stays inside the header block.
                        if (!headerFound)
                        {
                            var newHeaders = new List<string> { lines[0], "Proxy-Authorization: Basic " + base64Auth };
                            newHeaders.AddRange(lines.Skip(1));
                            lines = newHeaders.ToArray();
                        }
                        // The split kept empty entries, so joining with CRLF restores the blank
                        // line that ends the headers, along with any body bytes that arrived in
                        // the same read.
                        var modifiedRequest = string.Join("\r\n", lines);
                        var modifiedBytes = Encoding.ASCII.GetBytes(modifiedRequest);
                        await proxyStream.WriteAsync(modifiedBytes, 0, modifiedBytes.Length);
                    }

                    // Both directions run concurrently. WhenAll waits for both, so the using
                    // blocks do not dispose the connections while one side is still sending.
                    var t1 = ForwardDataAsync(localStream, proxyStream);
                    var t2 = ForwardDataAsync(proxyStream, localStream);
                    await Task.WhenAll(t1, t2);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error in HandleClientAsync: {ex.Message}");
                }
            }
        }
        /// <summary>
        /// Copies one direction of a relayed connection in 8192-byte chunks. A read or write error
        /// ends this direction quietly and skips the half-close, so the paired direction finishes
        /// on its own terms.
        /// </summary>
        private async Task ForwardDataAsync(NetworkStream input, NetworkStream output)
        {
            var buffer = new byte[8192];
            try
            {
                int bytesRead;
                // A read returning zero means the peer closed its side, which is passed on to the
                // other peer; flushing after every write keeps interactive traffic from stalling.
                while ((bytesRead = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await output.WriteAsync(buffer, 0, bytesRead);
                    await output.FlushAsync();
                }
                // Shutting down only the send side half-closes the socket, so the opposite
                // direction can keep delivering data until it ends too.
                output.Socket.Shutdown(SocketShutdown.Send);
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Returns the ports from MinPort to MaxPort, in ascending order, that are not active TCP
        /// listeners and can be bound on loopback right now. Each test listener is stopped in
        /// finally so the port is released at once. The list is only a snapshot, so a port may be
        /// taken before the caller binds it.
        /// </summary>
        internal List<int> FindAvailablePorts()
        {
            List<int> availablePorts = new List<int>();
            // Ports already listening anywhere are skipped without a bind attempt; the others
            // still get a real bind test below.
            var usedPorts = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(endpoint => endpoint.Port).ToList();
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
                    }
                    finally
                    {
                        listener?.Stop();
                    }
                }
            }
            return availablePorts;
        }
        /// <summary>
        /// Stops the system-wide mode, then resets the current proxy's state and broadcasts the
        /// change. It returns StopAsync's result; if StopAsync throws, the progress window still
        /// closes through finally but the exception propagates and the state reset below does not
        /// run.
        /// </summary>
        public async Task<bool> DisableForwardSystemAsync()
        {
            // Get current proxy before disabling
            var currentProxy = ProxyManager.CurrentSystemProxyCredential;

            // Disable system proxy
            var fakePcClient = new ZingFakePcClient(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SelectedDomain.Name + ".exe"));
            var progressWindow = new ProgressWindow("Đang tắt Fake All PC (TUN)...");
            progressWindow.Show();
            bool success = false;
            try
            {
                success = await fakePcClient.StopAsync(true);
            }
            finally
            {
                progressWindow.Close();
            }

            // Update the current proxy's state if needed
            var proxyInfo = currentProxy?.FullCredential;
            // The CredentialsList entry with the same credential string is preferred, so the
            // instance the UI shows gets updated; the stored object is used only when no entry
            // matches.
            var proxy = CredentialsList.FirstOrDefault(p => p.FullCredential == proxyInfo) ?? currentProxy;
            if (proxy != null)
            {
                // A proxy that still has a local forward port (non-empty and not "N/A") falls back
                // to "Only Port", otherwise to "Free", and IsUsed follows that state.
                proxy.State = !string.IsNullOrEmpty(proxy.ForwardPort) && proxy.ForwardPort != "N/A"
                    ? "Only Port" : "Free";
                proxy.IsUsed = proxy.State == "Only Port";
            }

            // Clear reference to current proxy
            ProxyManager.CurrentSystemProxyCredential = null;
            // The reference and the flag are cleared even when StopAsync reported failure.
            IsSystemProxyEnabled = false;

            // Update UI
            OnPropertyChanged(nameof(Proxies));
            WeakReferenceMessenger.Default.Send(new ProxyScreenViewModel.ProxyUpdatedMessage());

            return success;
        }
        /// <summary>
        /// Returns true only when the current Windows token holds the Administrators role. Under
        /// UAC, an administrator running a non-elevated process gets false.
        /// </summary>
        internal static bool IsRunningAsAdmin()
        {
            using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
        }

    }
}
