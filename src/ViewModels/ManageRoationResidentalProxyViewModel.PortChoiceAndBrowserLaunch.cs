/*
 * Finds free local ports, lets the user pick one in a dialog built in code to forward a proxy
 * credential through, and launches Chrome, Edge or Firefox with a chosen profile set to use an
 * HTTP or SOCKS5 proxy. The port chooser searches for ports off the UI thread. On confirmation it
 * starts forwarding on a worker thread, then updates CredentialsList and ProxyList on the
 * dispatcher and broadcasts a ProxyUpdatedMessage. The browser launcher writes the proxy settings
 * into the profile on disk before it starts the process: Preferences JSON for Chrome and Edge,
 * profiles.ini and user.js for Firefox. PropertyChanged notifications for Proxies and
 * CredentialsList keep bound views in step with both paths.
 */
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.AppCenter.Analytics;
using ObsaVan.Models;
using static ObsaVan.Models.ManageRoationResidentalProxyModel;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using CommunityToolkit.Mvvm.Messaging;
#pragma warning disable 
namespace ObsaVan.ViewModels
{
    public partial class ManageRoationResidentalProxyViewModel : INotifyPropertyChanged, IProxyViewModel
    {
        /// <summary>
        /// Collects every local port that the machine reports as used by an active TCP connection,
        /// TCP listener or UDP listener, then returns the ports of the inclusive range that are not
        /// among them, in ascending order. Example: startPort 5000, endPort 5003 with 5001
        /// listening gives [5000, 5002, 5003]. The result is a snapshot, so a listed port can still
        /// be taken before it is bound. When endPort is exactly startPort - 1 the list is empty,
        /// and a lower endPort makes Enumerable.Range throw.
        /// </summary>
        public static List<int> GetAvailablePorts(int startPort = MinPort, int endPort = MaxPort)
        {
            // The set merges duplicates reported by the three sources and gives constant-time
            // lookups in the filter below.
            var usedPorts = new HashSet<int>();
            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnections = ipProperties.GetActiveTcpConnections();
            IPEndPoint[] tcpListeners = ipProperties.GetActiveTcpListeners();
            IPEndPoint[] udpListeners = ipProperties.GetActiveUdpListeners();

            foreach (var conn in tcpConnections)
            {
                // Only the local end of a connection occupies a port on this machine; the remote
                // port belongs to the other host.
                usedPorts.Add(conn.LocalEndPoint.Port);
            }
            foreach (var listener in tcpListeners)
            {
                usedPorts.Add(listener.Port);
            }
            foreach (var listener in udpListeners)
            {
                usedPorts.Add(listener.Port);
            }

            // The count endPort - startPort + 1 makes both ends inclusive.
            return Enumerable.Range(startPort, endPort - startPort + 1)
                .Where(port => !usedPorts.Contains(port))
                .ToList();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling member's name when none is passed; the calls in
        /// this file pass names explicitly with nameof.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Raises change notifications for both collections so that views bound to either one read
        /// them again after credentials change elsewhere.
        /// </summary>
        public void NotifyCredentialsChanged()
        {
            OnPropertyChanged(nameof(CredentialsList));
            OnPropertyChanged(nameof(Proxies));
        }

        private static readonly HttpClient _httpClient = new HttpClient();
        private static Dictionary<string, string> _temporaryForwardPorts = new Dictionary<string, string>();

        /// <summary>
        /// Finds the ProxyList entry for the credential and returns without any UI when there is
        /// none or when no port is free. Otherwise it shows a modal list of free ports and forwards
        /// through the one the user confirms. Errors from the port search or the window setup are
        /// shown in a message box and are not passed to the caller.
        /// </summary>
        private async Task ChoicePortForward(ProxyCredential proxy)
        {
            // The third colon-separated field of FullCredential is compared with Username; for a
            // value such as "host:8080:user:pass" that field is "user".
            var proxyItem = ProxyList.FirstOrDefault(p => p.Username == proxy.FullCredential.Split(':')[2]);
            if (proxyItem != null)
            {
                try
                {
                    // Task.Run keeps the port search off the calling thread, and the await resumes
                    // on the captured context before any window is created.
                    List<int> availablePorts = await Task.Run(() => FindAvailablePorts());

                    if (availablePorts.Count == 0)
                    {
                        return;
                    }
                    // With WindowStyle None and AllowsTransparency the window has no title bar. In
                    // this code it is closed by the confirm handler after a successful forward.
                    Window portSelectionWindow = new Window
                    {
                        Title = "Chọn Port",
                        Width = 500,
                        Height = 600,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        WindowStyle = WindowStyle.None,
                        AllowsTransparency = true,
                        Background = new System.Windows.Media.BrushConverter().ConvertFromString("#292930") as System.Windows.Media.Brush,
                        BorderBrush = System.Windows.Media.Brushes.Transparent
                    };

                    TextBox searchBox = new TextBox
                    {
                        Margin = new Thickness(10),
                        Padding = new Thickness(10),
                        Background = new System.Windows.Media.BrushConverter().ConvertFromString("#52525B") as System.Windows.Media.Brush,
                        Foreground = System.Windows.Media.Brushes.Black,
                        BorderBrush = System.Windows.Media.Brushes.Transparent,
                        Text = "Tìm kiếm port...",
                        FontSize = 18,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        FontWeight = FontWeights.SemiBold,
                        Width = 480,
                        Height = 40
                    };
                    // The search box text doubles as a placeholder: it is cleared on focus and put
                    // back when focus leaves an empty box.
                    searchBox.GotFocus += (s, e) =>
                    {
                        if (searchBox.Text == "Tìm kiếm port...")
                            searchBox.Text = "";
                    };
                    searchBox.LostFocus += (s, e) =>
                    {
                        if (string.IsNullOrEmpty(searchBox.Text))
                            searchBox.Text = "Tìm kiếm port...";
                    };

                    ListBox listBox = new ListBox
                    {
                        Width = 340,
                        Height = 420,
                        Background = System.Windows.Media.Brushes.Transparent,
                        BorderBrush = System.Windows.Media.Brushes.Transparent,
                        Foreground = System.Windows.Media.Brushes.Black,
                    };

                    // Rebuilds the list on every change. Empty text and the placeholder both show
                    // all ports; any other text is matched as a substring of the port's decimal
                    // form, so "80" matches 8080 and 18000. Restoring the placeholder in LostFocus
                    // also fires this handler and shows the full list again.
                    searchBox.TextChanged += (s, e) =>
                    {
                        listBox.Items.Clear();
                        string searchText = searchBox.Text.ToLower();
                        // The placeholder is lowercased before the comparison because searchText
                        // was lowercased.
                        foreach (var port in availablePorts.Where(port => port.ToString().Contains(searchText) ||
                                                                          searchText == "Tìm kiếm port...".ToLower() ||
                                                                          string.IsNullOrEmpty(searchText)).ToList())
                        {
                            listBox.Items.Add(port);
                        }
                    };

                    // The initial fill is needed because Text was set in the initializer before
                    // this handler was attached, so TextChanged never ran for it.
                    foreach (var port in availablePorts)
                    {
                        listBox.Items.Add(port);
                    }

                    Grid mainGrid = new Grid
                    {
                        Background = System.Windows.Media.Brushes.White,
                        Margin = new Thickness(5),
                        OpacityMask = System.Windows.Media.Brushes.White,
                        Opacity = 1
                    };

                    Border searchBorder = new Border
                    {
                        Background = new System.Windows.Media.BrushConverter().ConvertFromString("#52525B") as System.Windows.Media.Brush,
                        CornerRadius = new CornerRadius(5),
                        Margin = new Thickness(10),
                        Padding = new Thickness(10),
                        Child = searchBox,
                        Width = 480,
                        Height = 40
                    };

                    // The grid has no row definitions, so its children share one cell; the top
                    // margin of 60 keeps the list below the 40-high search border.
                    Border listBorder = new Border
                    {
                        BorderBrush = System.Windows.Media.Brushes.Transparent,
                        CornerRadius = new CornerRadius(5),
                        Margin = new Thickness(5, 60, 5, 5),
                        Padding = new Thickness(5),
                        Width = 478,
                        Child = listBox
                    };

                    Button confirmButton = new Button
                    {
                        Content = "Xác nhận",
                        Width = 150,
                        Background = System.Windows.Media.Brushes.Transparent,
                        BorderBrush = System.Windows.Media.Brushes.Transparent,
                        Foreground = System.Windows.Media.Brushes.White,
                        FontWeight = FontWeights.SemiBold,
                        Height = 35,
                        Cursor = System.Windows.Input.Cursors.Hand
                    };

                    // Nothing happens while no port is selected. The cast to int holds because
                    // only int ports are ever added to the list.
                    confirmButton.Click += async (sender, e) =>
                    {
                        if (listBox.SelectedItem != null)
                        {
                            int selectedPort = (int)listBox.SelectedItem;
                            try
                            {
                                // Forwarding runs on a thread-pool thread. The proxy object's
                                // fields and _forwardedProxyStates, keyed by FullCredential, are
                                // set only after StartProxyForwardingAsync completes.
                                await Task.Run(async () =>
                                {
                                    // If forwarding throws, the proxy keeps its old fields, the
                                    // catch below shows the error, and the window stays open so
                                    // another port can be chosen.
                                    await StartProxyForwardingAsync(proxy, selectedPort, "", null);
                                    proxy.ForwardPort = selectedPort.ToString();
                                    proxy.State = "Only Port";
                                    proxy.IsUsed = true;
                                    _forwardedProxyStates[proxy.FullCredential] = ("Only Port", "Free");
                                });

                                // The shared collections are changed on the dispatcher, after the
                                // worker task has finished.
                                await Application.Current.Dispatcher.InvokeAsync(() =>
                                {
                                    // A CredentialsList entry with the same FullCredential gets
                                    // the new state copied in; otherwise the proxy object itself
                                    // is added. ProxyList is only updated, never added to, and is
                                    // matched here by FullCredential rather than by username.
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

                                    // The notification and the message let bound views and other
                                    // view models refresh after the state change.
                                    OnPropertyChanged(nameof(Proxies));
                                    WeakReferenceMessenger.Default.Send(new ProxyScreenViewModel.ProxyUpdatedMessage());
                                });

                                // Failures in either analytics call are swallowed by the inner
                                // catch, so the window still closes after a successful forward.
                                // The same fields go out twice: object-valued to AnalyticsService
                                // and string-valued to App Center, whose TrackEvent takes string
                                // properties.
                                var analytics = new AnalyticsService();
                                var clientId = AnalyticsService.GetClientId();
                                try
                                {
                                    var eventPayload = new Dictionary<string, object>
        {
            { "event_category", "Choose a specific port to forward" },
            { "event_label", "ChoicePort" },
            { "proxy_id", proxy?.UId ?? "unknown" },
            { "selected_port", selectedPort },
            { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
        };
                                    await analytics.SendEventAsync(clientId, "Forward_port_specific", eventPayload);

                                    var properties = new Dictionary<string, string>
        {
            { "event_category", "Choose a specific port to forward" },
            { "event_label", "ChoicePort" },
            { "proxy_id", proxy?.UId ?? "unknown" },
            { "selected_port", selectedPort.ToString() },
            { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
        };
                                    Analytics.TrackEvent("Forward_port_specific", properties);
                                }
                                catch (Exception)
                                {
                                }
                                // The window closes only after forwarding succeeded.
                                portSelectionWindow.Close();
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("Lỗi khi thiết lập forward port: " + ex.Message);
                            }
                        }
                    };

                    Border mainBorder = new Border
                    {
                        BorderBrush = new System.Windows.Media.BrushConverter().ConvertFromString("#2a1be1") as System.Windows.Media.Brush,
                        BorderThickness = new Thickness(2),
                        Background = new System.Windows.Media.BrushConverter().ConvertFromString("#2a1be1") as System.Windows.Media.Brush,
                        CornerRadius = new CornerRadius(5),
                        Margin = new Thickness(1),
                        Width = 500,
                        Height = 630
                    };

                    Grid buttonGrid = new Grid
                    {
                        Background = new System.Windows.Media.BrushConverter().ConvertFromString("#2a1be1") as System.Windows.Media.Brush,
                        Height = 45,
                        Opacity = 0.9
                    };

                    buttonGrid.Children.Add(confirmButton);

                    mainGrid.Children.Add(searchBorder);
                    mainGrid.Children.Add(listBorder);
                    mainGrid.Children.Add(buttonGrid);

                    Border roundedBorder = new Border
                    {
                        BorderBrush = new System.Windows.Media.BrushConverter().ConvertFromString("#2a1be1") as System.Windows.Media.Brush,
                        BorderThickness = new Thickness(2),
                        Background = new System.Windows.Media.BrushConverter().ConvertFromString("#2a1be1") as System.Windows.Media.Brush,
                        CornerRadius = new CornerRadius(5),
                        Child = mainGrid
                    };

                    mainBorder.Child = roundedBorder;
                    portSelectionWindow.Content = mainBorder;

                    // ShowDialog blocks until the window closes, so the code below runs after the
                    // user has finished with the dialog.
                    portSelectionWindow.ShowDialog();
                    // Once the dialog has returned, a further ProxyUpdatedMessage is sent whenever
                    // any application window is active.
                    if (Application.Current.Windows.OfType<Window>().Any(w => w.IsActive))
                    {
                        WeakReferenceMessenger.Default.Send(new ProxyScreenViewModel.ProxyUpdatedMessage());
                        portSelectionWindow.Close();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Lỗi khi tìm port có sẵn: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs synchronously, so the exception rethrown by the outer catch reaches the caller's
        /// catch.
        /// </summary>
        public void LaunchBrowserWithProxy(string browser, string profile, string proxyType, string proxyAddress)
        {
            // Chrome and Edge get the proxy through the profile's Preferences JSON, and Firefox
            // through a profiles.ini entry plus user.js. Any other browser name skips both
            // branches and leaves browserFilePath empty, so the final existence check reports the
            // browser as not found.
            try
            {
                string browserArgs = "";
                string browserFilePath = "";

                // Xác định đường dẫn trình duyệt và hồ sơ người dùng
                if (browser == "Google Chrome" || browser == "Microsoft Edge")
                {
                    // Chrome tries the 64-bit Program Files path first and Edge tries the x86 path
                    // first. Neither fallback path is checked until the shared File.Exists below.
                    if (browser == "Google Chrome")
                    {
                        browserFilePath = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
                        if (!File.Exists(browserFilePath))
                            browserFilePath = @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe";
                    }
                    else
                    {
                        browserFilePath = @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe";
                        if (!File.Exists(browserFilePath))
                            browserFilePath = @"C:\Program Files\Microsoft\Edge\Application\msedge.exe";
                    }

                    string userDataPath = browser == "Google Chrome"
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\User Data")
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\User Data");
                    // profile is a folder under the browser's User Data directory, such as
                    // "Default". The folder is created when missing so that Preferences can be
                    // written before the first launch.
                    string userProfilePath = Path.Combine(userDataPath, profile);

                    string localStatePath = Path.Combine(userProfilePath, "Preferences");

                    // Đảm bảo thư mục tồn tại
                    if (!Directory.Exists(userProfilePath))
                    {
                        Directory.CreateDirectory(userProfilePath);
                    }

                    // Existing Preferences are parsed and kept, so only the keys written here
                    // change. JSON that does not parse throws and reaches the outer catch.
                    JObject preferences = File.Exists(localStatePath)
                        ? JObject.Parse(File.ReadAllText(localStatePath))
                        : new JObject();

                    JObject proxySettings = new JObject();
                    if (proxyType == "HTTP")
                    {
                        proxySettings["mode"] = "fixed_servers";
                        proxySettings["server"] = proxyAddress;
                    }
                    else
                    {
                        proxySettings["mode"] = "fixed_servers";
                        proxySettings["server"] = "socks5://" + proxyAddress;
                    }
                    // Assigning the key replaces the whole earlier proxy object, so no old proxy
                    // fields remain.
                    preferences["proxy"] = proxySettings;

                    // The WebRTC helpers edit the same JObject before the single write below, so
                    // their changes are saved together with the proxy.
                    if (browser == "Google Chrome")
                        ConfigureProfileSpecificChromeWebRTC(preferences);
                    else
                        ConfigureProfileSpecificEdgeWebRTC(preferences);

                    File.WriteAllText(localStatePath, preferences.ToString(Newtonsoft.Json.Formatting.None));
                    // No user-data-dir argument is passed, so the browser uses its default User
                    // Data folder, which is the one whose Preferences was just written.
                    browserArgs = $"--profile-directory=\"{profile}\"";
                }
                else if (browser == "Mozilla Firefox")
                {
                    browserFilePath = @"C:\Program Files\Mozilla Firefox\firefox.exe";
                    if (!File.Exists(browserFilePath))
                        browserFilePath = @"C:\Program Files (x86)\Mozilla Firefox\firefox.exe";

                    string firefoxDataPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        @"Mozilla\Firefox");
                    string profilesIniPath = Path.Combine(firefoxDataPath, "profiles.ini");
                    // A missing profiles.ini is created with only a General section, so the
                    // profile section below can be appended to it.
                    if (!File.Exists(profilesIniPath))
                    {
                        Directory.CreateDirectory(firefoxDataPath);
                        File.WriteAllText(profilesIniPath, "[General]\nStartWithLastProfile=1\n\n");
                    }

                    // The folder name drops spaces and dots before adding the suffix: "Work 1.2"
                    // becomes "Work12.default". Two profile names that differ only in spaces or
                    // dots therefore share one folder.
                    // An existing profile folder, as "List Profiles" offers, is used as it is.
                    string profileFolderName = Directory.Exists(Path.Combine(firefoxDataPath, "Profiles", profile)) ? profile : profile.Replace(" ", "").Replace(".", "") + ".default";
                    string profileFolderPath = Path.Combine(firefoxDataPath, "Profiles", profileFolderName);

                    if (File.Exists(profilesIniPath))
                    {
                        string iniContent = File.ReadAllText(profilesIniPath);
                        // A section is appended only when neither the name line nor the path line
                        // already occurs anywhere in the file; both checks are plain substring
                        // searches.
                        if (!iniContent.Contains("Name=" + profile) && !iniContent.Contains("Path=Profiles/" + profileFolderName))
                        {
                            // The new section number is one past the highest parsed [ProfileN]
                            // header. Profile0 and Profile3 give Profile4, and a file with no
                            // sections gives Profile1. Headers whose suffix does not parse as an
                            // integer are ignored.
                            int maxProfileIndex = 0;
                            foreach (string line in File.ReadAllLines(profilesIniPath))
                            {
                                if (line.StartsWith("[Profile") && int.TryParse(line.Replace("[Profile", "").Replace("]", ""), out int profileIndex))
                                {
                                    maxProfileIndex = Math.Max(maxProfileIndex, profileIndex);
                                }
                            }

                            using (StreamWriter writer = File.AppendText(profilesIniPath))
                            {
                                writer.WriteLine($"\n[Profile{maxProfileIndex + 1}]");
                                writer.WriteLine("Name=" + profile);
                                // IsRelative=1 makes Path relative to the Firefox data folder, so
                                // it resolves to profileFolderPath.
                                writer.WriteLine("IsRelative=1");
                                writer.WriteLine("Path=Profiles/" + profileFolderName);
                            }
                        }
                    }

                    if (!Directory.Exists(profileFolderPath))
                    {
                        Directory.CreateDirectory(profileFolderPath);
                    }

                    // The WebRTC helper receives the profile folder after it exists and before
                    // user.js is written.
                    ConfigureProfileSpecificFirefoxWebRTC(profileFolderPath);

                    string userJsPath = Path.Combine(profileFolderPath, "user.js");
                    var userPrefs = new List<string>
                    {
                        "user_pref(\"network.proxy.type\", 1);",
                        "user_pref(\"network.proxy.http\", \"\");",
                        "user_pref(\"network.proxy.http_port\", 0);",
                        "user_pref(\"network.proxy.ssl\", \"\");",
                        "user_pref(\"network.proxy.ssl_port\", 0);",
                        "user_pref(\"network.proxy.socks\", \"\");",
                        "user_pref(\"network.proxy.socks_port\", 0);",
                        "user_pref(\"network.proxy.socks_version\", 0);",
                        "user_pref(\"network.proxy.share_proxy_settings\", false);",
                        "user_pref(\"network.proxy.no_proxies_on\", \"localhost, 127.0.0.1\");"
                    };

                    string proxyHost;
                    string proxyPort;
                    try
                    {
                        // Only the first two colon-separated parts are used, so
                        // "host:8080:user:pass" yields host "host" and port "8080". An address
                        // with no colon fails at index 1 and is rethrown as a format error.
                        string[] addressParts = proxyAddress.Split(':');
                        proxyHost = addressParts[0];
                        proxyPort = addressParts[1];
                    }
                    catch
                    {
                        throw new Exception("Invalid proxy address format. Expected format: host:port");
                    }

                    // For HTTP, the same host and port serve plain and SSL traffic. The port text
                    // goes into the preference without quotes, as a number.
                    if (proxyType == "HTTP")
                    {
                        userPrefs.Add("user_pref(\"network.proxy.http\", \"" + proxyHost + "\");");
                        userPrefs.Add("user_pref(\"network.proxy.http_port\", " + proxyPort + ");");
                        userPrefs.Add("user_pref(\"network.proxy.ssl\", \"" + proxyHost + "\");");
                        userPrefs.Add("user_pref(\"network.proxy.ssl_port\", " + proxyPort + ");");
                    }
                    else if (proxyType == "SOCKS5")
                    {
                        userPrefs.Add("user_pref(\"network.proxy.socks\", \"" + proxyHost + "\");");
                        userPrefs.Add("user_pref(\"network.proxy.socks_port\", " + proxyPort + ");");
                        userPrefs.Add("user_pref(\"network.proxy.socks_version\", 5);");
                    }
                    else
                    {
                        // By this point profiles.ini and the profile folder have already been
                        // created, so a rejected type leaves them in place.
                        throw new Exception("Unsupported proxy type. Use 'HTTP' or 'SOCKS5'");
                    }

                    // WriteAllLines replaces any earlier user.js completely, so preferences from a
                    // previous launch do not carry over.
                    File.WriteAllLines(userJsPath, userPrefs);
                    // debug_log.txt is a relative path, so it lands in the process's current
                    // working directory and is overwritten on every Firefox launch; a folder that
                    // cannot be written only skips the log.
                    try { File.WriteAllText("debug_log.txt", "user.js path: " + userJsPath + "\nContent:\n" + File.ReadAllText(userJsPath)); } catch (Exception) { }
                    // -no-remote and -new-instance start a separate Firefox process for that
                    // profile folder, instead of handing the request to a Firefox window that is
                    // already running.
                    browserArgs = $"-profile \"{profileFolderPath}\" -no-remote -new-instance";
                }

                // One existence check covers every branch, including the empty path left by an
                // unrecognised browser name.
                if (!File.Exists(browserFilePath))
                {
                    throw new Exception($"{browser} not found. Please install it or check the installation path.");
                }

                // Start the browser process
                System.Diagnostics.Process.Start(browserFilePath, browserArgs);
                // The confirmation appears only after Process.Start returns; an exception from
                // Process.Start goes to the catch below instead.
                MessageBox.Show($"{browser} đã khởi chạy với hồ sơ '{profile}' sử dụng {proxyType} proxy {proxyAddress} và bảo vệ WebRTC");
            }
            catch (Exception ex)
            {
                // Only the message text is passed on, with a prefix added. The original exception
                // is not attached as the inner exception.
                throw new Exception("Không khởi chạy được trình duyệt: " + ex.Message);
            }
        }
    }
}
