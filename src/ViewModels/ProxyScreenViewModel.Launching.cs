/*
 * Sets up proxy use from the proxy screen in three ways: picking a local port to forward a proxy
 * to, starting an application with proxy environment variables, and writing per-profile proxy
 * settings into Chrome, Edge or Firefox before starting the browser. The port picker is a window
 * built in code. Its confirm handler starts forwarding and then updates the proxy,
 * _forwardedProxyStates and SecondGridData, and notifies listeners. The saved-mapping launcher
 * reads a "browser|profile" key from _browserProfileProxyMappings and requires a non-empty entry
 * in _temporaryForwardPorts for the proxy's id before it hands off to the browser launcher.
 * Failures are shown in message boxes or rethrown as plain exceptions that carry the inner
 * message.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObsaVan.Models;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows.Media;

namespace ObsaVan.ViewModels
{
    public partial class ProxyScreenViewModel : BaseChangeIpProxy,  INotifyPropertyChanged, IProxyViewModel
    {
        /// <summary>
        /// Builds and shows the port picker and returns as soon as it is shown. The forwarding
        /// itself runs later, in the confirm button's Click handler, so a caller awaiting this task
        /// does not wait for the user's choice.
        /// </summary>
        public async Task ForwardPortProxyAsync(Proxy proxy)
        {
            // This catch covers only building and showing the window; errors raised when the user
            // confirms are handled inside the Click handler.
            try
            {
                // Tạo cửa sổ cho người dùng chọn cổng cụ thể
                Window portSelectionWindow = new Window
                {
                    Title = $"Chọn cổng cho {proxy.Username}@{proxy.Ip}",
                    Width = 350,
                    Height = 450,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ResizeMode = ResizeMode.NoResize
                };

                // Tạo layout chính
                Grid mainGrid = new Grid();
                // Rows from top: a 30-pixel header holding the search box, a 40-pixel proxy info
                // line, the port list taking all remaining height, and a 60-pixel row for the
                // confirm button.
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
                mainGrid.RowDefinitions.Add(new RowDefinition());
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });

                // Tiêu đề và ô tìm kiếm
                Grid headerGrid = new Grid
                {
                    Background = new SolidColorBrush(Color.FromRgb(240, 240, 240))
                };
                // The search box takes the remaining width and the button a fixed 100 pixels.
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition());
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });

                TextBox searchBox = new TextBox
                {
                    Margin = new Thickness(10, 5, 10, 5)
                };
                Grid.SetColumn(searchBox, 0);

                Button searchButton = new Button
                {
                    Content = "Tìm",
                    Margin = new Thickness(5),
                    Padding = new Thickness(10, 5, 10, 5)
                };
                Grid.SetColumn(searchButton, 1);

                headerGrid.Children.Add(searchBox);
                headerGrid.Children.Add(searchButton);
                Grid.SetRow(headerGrid, 0);

                // Thông tin proxy hiện tại
                Grid infoGrid = new Grid
                {
                    Background = new SolidColorBrush(Color.FromRgb(230, 245, 255))
                };

                // Shows user@ip, the current state and the current forward port; a null or empty
                // ForwardPort shows a placeholder text instead.
                TextBlock infoText = new TextBlock
                {
                    Text = $"IP: {proxy.Username}@{proxy.Ip} -> {proxy.State} -> {(string.IsNullOrEmpty(proxy.ForwardPort) ? "Chưa có port" : proxy.ForwardPort)}",
                    Margin = new Thickness(10, 5, 10, 5),
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = FontWeights.Bold
                };

                infoGrid.Children.Add(infoText);
                Grid.SetRow(infoGrid, 1);

                ListBox portListBox = new ListBox
                {
                    Margin = new Thickness(10)
                };
                Grid.SetRow(portListBox, 2);

                // Fills the list with every port from 8000 through 9000 inclusive, 1001 entries.
                // The items are boxed ints, which the Click handler relies on when it casts
                // SelectedItem back to int.
                for (int port = 8000; port <= 9000; port++)
                {
                    portListBox.Items.Add(port);
                }

                Button confirmButton = new Button
                {
                    Content = "Xác nhận",
                    Width = 150,
                    Height = 35,
                    Margin = new Thickness(0, 10, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Background = new SolidColorBrush(Color.FromRgb(0, 123, 255)),
                    Foreground = new SolidColorBrush(Colors.White),
                    FontWeight = FontWeights.Bold,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(5)
                };
                Grid.SetRow(confirmButton, 3);

                // Clicking with nothing selected does nothing. The window closes only after
                // forwarding and all state updates succeed. If StartProxyForwardingAsync or a
                // later update throws, a message box shows the error and the window stays open so
                // another port can be chosen.
                confirmButton.Click += async (sender, e) =>
                {
                    if (portListBox.SelectedItem != null)
                    {
                        int selectedPort = (int)portListBox.SelectedItem;
                        try
                        {
                            // Passes the chosen port, with an empty string and null for the last
                            // two arguments.
                            await StartProxyForwardingAsync(proxy, selectedPort, "", null);

                            // The proxy's fields and _forwardedProxyStates are updated only after
                            // forwarding started. If StartProxyForwardingAsync throws, they keep
                            // their old values.
                            proxy.ForwardPort = selectedPort.ToString();
                            proxy.State = "Only Port";
                            proxy.IsUsed = true;

                            // Thêm cập nhật vào _forwardedProxyStates
                            _forwardedProxyStates[proxy.UId] = ("Only Port", "Free");

                            // An entry with the same UId is updated in place rather than added
                            // again. Only when no entry matches is the proxy object itself added.
                            var existingProxy = SecondGridData
                                .FirstOrDefault(p => p.UId == proxy.UId);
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

                            // Thông báo cho ViewModel rằng trạng thái đã thay đổi
                            OnPropertyChanged("Proxies");

                            // Thông báo cho ViewModel rằng Proxies đã được cập nhật
                            WeakReferenceMessenger.Default.Send(new ProxyUpdatedMessage());

                            // Analytics runs after the state is already updated. It sends the same
                            // event to two sinks: AnalyticsService with typed values, and App
                            // Center with every value converted to a string. A missing user id is
                            // sent as "unknown".
                            var analyticsService = new AnalyticsService();
                            string installationId = AnalyticsService.GetClientId();
                            // Any exception here is swallowed, so analytics cannot stop the window
                            // from closing. If SendEventAsync throws, the App Center event is
                            // skipped as well.
                            try
                            {
                                await analyticsService.SendEventAsync(installationId, "Forward_port_specific", new Dictionary<string, object>
                                {
                                    { "event_category", "Choose a specific port to forward" },
                                    { "event_label", "ChoicePort" },
                                    { "proxy_id", proxy.UId },
                                    { "selected_port", selectedPort },
                                    { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                                });
                                var analyticsProperties = new Dictionary<string, string>
                                {
                                     { "event_category", "Choose a specific port to forward" },
                                     { "event_label", "ChoicePort" },
                                     { "proxy_id", proxy.UId.ToString() },
                                     { "selected_port", selectedPort.ToString() },
                                     { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                                 };
                                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Forward_port_specific", analyticsProperties);
                            }
                            catch (Exception)
                            {
                                // Lỗi analytics không ảnh hưởng việc forward port
                            }
                            portSelectionWindow.Close();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error setting up port forwarding: " + ex.Message);
                        }
                    }
                };

                // Thêm các phần tử vào cửa sổ
                mainGrid.Children.Add(headerGrid);
                mainGrid.Children.Add(infoGrid);
                mainGrid.Children.Add(portListBox);
                mainGrid.Children.Add(confirmButton);

                // Thêm sự kiện tìm kiếm
                searchBox.TextChanged += (sender, e) =>
                {
                    // The lower-cased search text is matched as a substring of each port's digits,
                    // so "850" lists 8500 through 8509 and 8850. An empty box, or the text "Search
                    // ports..." in any casing, lists all ports again.
                    var searchText = searchBox.Text.ToLower();
                    // The list is rebuilt from the full range on every text change, so any
                    // previous selection is lost once the text changes.
                    portListBox.Items.Clear();

                    for (int port = 8000; port <= 9000; port++)
                    {
                        // Chỉ hiển thị những cổng phù hợp với từ khóa tìm kiếm
                        if (port.ToString().Contains(searchText) || searchText == "Search ports...".ToLower() || string.IsNullOrEmpty(searchText))
                        {
                            portListBox.Items.Add(port);
                        }
                    }
                };

                portSelectionWindow.Content = mainGrid;
                // Show rather than ShowDialog keeps the window non-modal. Each call creates its
                // own separate window.
                portSelectionWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Đã xảy ra lỗi: " + ex.Message);
            }
        }

        public async Task LaunchApplicationAsync(string appPath, string proxyType, string proxyAddress)
        {
            try
            {
                // UseShellExecute must be false for EnvironmentVariables to be passed to the new
                // process.
                var startInfo = new ProcessStartInfo
                {
                    FileName = appPath,
                    UseShellExecute = false
                };
                if (proxyType == "HTTP")
                {
                    startInfo.EnvironmentVariables["HTTP_PROXY"] = "http://" + proxyAddress;
                    startInfo.EnvironmentVariables["HTTPS_PROXY"] = "http://" + proxyAddress;
                }
                else if (proxyType == "SOCKS5")
                {
                    startInfo.EnvironmentVariables["ALL_PROXY"] = "socks5://" + proxyAddress;
                    startInfo.EnvironmentVariables["SOCKS_PROXY"] = "socks5://" + proxyAddress;
                }
                // The success message appears once the process has been started, not once the
                // application is ready.
                Process.Start(startInfo);
                MessageBox.Show("Ứng dụng được khởi chạy với proxy " + proxyType + " " + proxyAddress);
            }
            catch (Exception ex)
            {
                // The caller receives a plain Exception carrying only the inner message.
                throw new Exception("Không khởi chạy được ứng dụng: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the proxy into the given browser profile's own settings and starts the browser on
        /// that profile. Chrome and Edge get a "proxy" entry in the profile's Preferences JSON;
        /// Firefox gets a user.js in the profile folder plus an entry in profiles.ini. proxyAddress
        /// is expected in "host:port" form.
        /// </summary>
        public async Task LaunchBrowserWithProxyAsync(string browser, string profile, string proxyType, string proxyAddress)
        {
            try
            {
                string exePath = "";
                string arguments = "";

                switch (browser)
                {
                    case "Google Chrome":
                        // Program Files is tried first, then the x86 folder. If neither holds
                        // chrome.exe, the existence check after the switch throws.
                        exePath = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
                        if (!File.Exists(exePath))
                            exePath = @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe";

                        // Profiles live under %LOCALAPPDATA%\Google\Chrome\User Data. A missing
                        // profile folder is created so the Preferences file can be written into
                        // it.
                        string chromeUserDataPath = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Google", "Chrome", "User Data");

                        string chromeProfilePath = Path.Combine(chromeUserDataPath, profile);
                        string chromePreferencesPath = Path.Combine(chromeProfilePath, "Preferences");

                        if (!Directory.Exists(chromeProfilePath))
                            Directory.CreateDirectory(chromeProfilePath);

                        // An existing Preferences file is parsed so its other settings are kept.
                        // Malformed JSON throws and ends the launch through the outer catch. A
                        // missing file starts from an empty object.
                        JObject chromePreferences = File.Exists(chromePreferencesPath) ?
                            JObject.Parse(File.ReadAllText(chromePreferencesPath)) : new JObject();

                        JObject proxyObject = new JObject();
                        if (proxyType == "HTTP")
                        {
                            proxyObject["mode"] = "fixed_servers";
                            proxyObject["server"] = proxyAddress;
                        }
                        else // SOCKS5
                        {
                            proxyObject["mode"] = "fixed_servers";
                            proxyObject["server"] = $"socks5://{proxyAddress}";
                        }

                        // Both branches replace the whole "proxy" entry, so any earlier proxy
                        // setting in the profile is overwritten.
                        if (!chromePreferences.ContainsKey("proxy"))
                            chromePreferences["proxy"] = proxyObject;
                        else
                            chromePreferences["proxy"] = proxyObject;

                        // The WebRTC settings are applied to the same preferences object before
                        // the single write below, so they are saved together with the proxy.
                        ManageRoationResidentalProxyViewModel.ConfigureProfileSpecificChromeWebRTC(chromePreferences);
                        File.WriteAllText(chromePreferencesPath, chromePreferences.ToString(Formatting.None));
                        // The browser selects the profile by its folder name under User Data, the
                        // same name used to build the path above.
                        arguments = $"--profile-directory=\"{profile}\"";
                        break;

                    case "Microsoft Edge":
                        // For Edge the x86 folder is tried first, then Program Files.
                        exePath = @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe";
                        if (!File.Exists(exePath))
                            exePath = @"C:\Program Files\Microsoft\Edge\Application\msedge.exe";

                        // Same steps as Chrome, against %LOCALAPPDATA%\Microsoft\Edge\User Data.
                        string edgeUserDataPath = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Microsoft", "Edge", "User Data");

                        string edgeProfilePath = Path.Combine(edgeUserDataPath, profile);
                        string edgePreferencesPath = Path.Combine(edgeProfilePath, "Preferences");

                        if (!Directory.Exists(edgeProfilePath))
                            Directory.CreateDirectory(edgeProfilePath);

                        JObject edgePreferences = File.Exists(edgePreferencesPath) ?
                            JObject.Parse(File.ReadAllText(edgePreferencesPath)) : new JObject();

                        JObject edgeProxyObject = new JObject();
                        if (proxyType == "HTTP")
                        {
                            edgeProxyObject["mode"] = "fixed_servers";
                            edgeProxyObject["server"] = proxyAddress;
                        }
                        else // SOCKS5
                        {
                            edgeProxyObject["mode"] = "fixed_servers";
                            edgeProxyObject["server"] = $"socks5://{proxyAddress}";
                        }

                        if (!edgePreferences.ContainsKey("proxy"))
                            edgePreferences["proxy"] = edgeProxyObject;
                        else
                            edgePreferences["proxy"] = edgeProxyObject;

                        ManageRoationResidentalProxyViewModel.ConfigureProfileSpecificEdgeWebRTC(edgePreferences);
                        File.WriteAllText(edgePreferencesPath, edgePreferences.ToString(Formatting.None));
                        arguments = $"--profile-directory=\"{profile}\"";
                        break;

                    case "Mozilla Firefox":
                        exePath = @"C:\Program Files\Mozilla Firefox\firefox.exe";
                        if (!File.Exists(exePath))
                            exePath = @"C:\Program Files (x86)\Mozilla Firefox\firefox.exe";

                        // Firefox profiles are kept under %APPDATA%\Mozilla\Firefox and listed in
                        // profiles.ini. When the ini is missing, a minimal one containing only a
                        // [General] section is created.
                        string firefoxProfilesPath = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "Mozilla", "Firefox");

                        string firefoxIniPath = Path.Combine(firefoxProfilesPath, "profiles.ini");
                        if (!File.Exists(firefoxIniPath))
                        {
                            // Creates the Firefox folder if it does not exist yet, so the ini can
                            // be written into it.
                            Directory.CreateDirectory(firefoxProfilesPath);
                            File.WriteAllText(firefoxIniPath, "[General]\nStartWithLastProfile=1\n\n");
                        }

                        // A profile picked from the list is its real folder; a typed name gets its own "<name>.default" folder
                        string profileDirectoryName = Directory.Exists(Path.Combine(firefoxProfilesPath, "Profiles", profile)) ? profile : profile.Replace(" ", "").Replace(".", "") + ".default";
                        // For example, a typed name "My Work.1" with no such folder becomes
                        // "MyWork1.default", giving Profiles\MyWork1.default.
                        string profileDirectory = Path.Combine(firefoxProfilesPath, "Profiles", profileDirectoryName);

                        // Update profiles.ini to include the new profile
                        if (File.Exists(firefoxIniPath))
                        {
                            string[] iniContent = File.ReadAllLines(firefoxIniPath);
                            // A profile entry is appended only when neither its name nor its
                            // directory path already stands as a line in profiles.ini. This keeps repeated
                            // launches with the same profile from adding duplicate [ProfileN]
                            // sections.
                            if (!iniContent.Contains($"Name={profile}") && !iniContent.Contains($"Path=Profiles/{profileDirectoryName}"))
                            {
                                // Finds the highest N among "[ProfileN]" headers and appends the
                                // next one. With [Profile0] and [Profile2] present, the new
                                // section is [Profile3]; with no profile sections at all, it is
                                // [Profile1]. Headers whose remainder is not a number fail
                                // TryParse and are skipped.
                                int maxProfileIndex = 0;
                                foreach (string line in File.ReadAllLines(firefoxIniPath))
                                {
                                    if (line.StartsWith("[Profile") && int.TryParse(line.Replace("[Profile", "").Replace("]", ""), out int index))
                                        maxProfileIndex = Math.Max(maxProfileIndex, index);
                                }
                                using (StreamWriter sw = File.AppendText(firefoxIniPath))
                                {
                                    // The leading "\n" leaves a blank line before the new section.
                                    // The path uses forward slashes with IsRelative=1, so it is
                                    // taken relative to the Firefox folder.
                                    sw.WriteLine($"\n[Profile{maxProfileIndex + 1}]");
                                    sw.WriteLine($"Name={profile}");
                                    sw.WriteLine("IsRelative=1");
                                    sw.WriteLine($"Path=Profiles/{profileDirectoryName}");
                                }
                            }
                        }

                        // The folder is created after the ini entry is written and before the
                        // WebRTC settings and user.js are written into it.
                        if (!Directory.Exists(profileDirectory))
                            Directory.CreateDirectory(profileDirectory);

                        // The WebRTC helper receives only the folder path and writes its own
                        // settings there; user.js below is written separately.
                        ManageRoationResidentalProxyViewModel.ConfigureProfileSpecificFirefoxWebRTC(profileDirectory);

                        string userJsPath = Path.Combine(profileDirectory, "user.js");
                        // Type 1 selects manual proxy settings. Every server and port is first
                        // written blank or zero, and the lines for the chosen type are appended
                        // after the blank ones of the same names. The other kind's servers stay
                        // blank in the file.
                        var proxyPrefs = new List<string>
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

                        // Parse proxyAddress (format: host:port) for Firefox configuration
                        string host;
                        string port;
                        try
                        {
                            // Only the first two colon-separated parts are used. An address
                            // without a colon fails at parts[1] and is reported as a format error.
                            string[] parts = proxyAddress.Split(':');
                            host = parts[0];
                            port = parts[1];
                        }
                        catch
                        {
                            // Whatever indexing error occurred is replaced by this message.
                            throw new Exception("Invalid proxy address format. Expected format: host:port");
                        }

                        // Unlike Chrome and Edge, Firefox rejects types other than HTTP and SOCKS5
                        // before user.js is written. By then, profiles.ini and the profile folder
                        // have already been updated. For example, "host:8080" with HTTP sets both
                        // the http and ssl servers to host with port 8080.
                        if (proxyType == "HTTP")
                        {
                            proxyPrefs.Add($"user_pref(\"network.proxy.http\", \"{host}\");");
                            proxyPrefs.Add($"user_pref(\"network.proxy.http_port\", {port});");
                            proxyPrefs.Add($"user_pref(\"network.proxy.ssl\", \"{host}\");");
                            proxyPrefs.Add($"user_pref(\"network.proxy.ssl_port\", {port});");
                        }
                        else if (proxyType == "SOCKS5")
                        {
                            proxyPrefs.Add($"user_pref(\"network.proxy.socks\", \"{host}\");");
                            proxyPrefs.Add($"user_pref(\"network.proxy.socks_port\", {port});");
                            proxyPrefs.Add("user_pref(\"network.proxy.socks_version\", 5);");
                        }
                        else
                        {
                            throw new Exception("Unsupported proxy type. Use 'HTTP' or 'SOCKS5'");
                        }

                        // WriteAllLines replaces any existing user.js rather than appending to it.
                        File.WriteAllLines(userJsPath, proxyPrefs);

                        // Debug log; a working folder that cannot be written only skips it
                        try { File.WriteAllText("debug_log.txt", $"user.js path: {userJsPath}\nContent:\n{File.ReadAllText(userJsPath)}"); } catch (Exception) { }

                        // -no-remote and -new-instance start a separate Firefox process. Without
                        // them, the launch could be handed to an already running instance and open
                        // with that instance's proxy settings. -profile opens the folder just
                        // configured.
                        arguments = $"-profile \"{profileDirectory}\" -no-remote -new-instance";
                        break;
                }

                // This check also covers browser names not handled above, whose exePath stays
                // empty.
                if (!File.Exists(exePath))
                {
                    throw new Exception($"{browser} not found. Please install it or check the installation path.");
                }

                // The message box follows as soon as the process has been started.
                Process.Start(exePath, arguments);
                MessageBox.Show($"{browser} đã khởi chạy với hồ sơ '{profile}' sử dụng {proxyType} proxy {proxyAddress} và bảo vệ WebRTC");
            }
            catch (Exception ex)
            {
                // Every failure, including the format and type errors above, reaches the caller as
                // a plain Exception whose message wraps the inner message.
                throw new Exception($"Không khởi chạy được trình duyệt: {ex.Message}");
            }
        }

        /// <summary>
        /// Launches a saved browser profile with its proxy, but only while that proxy still has a
        /// forward port recorded. A key not found in _browserProfileProxyMappings, or a key or
        /// mapping with too few parts, ends without any message. Being async void, it cannot be
        /// awaited by the caller, so errors are shown in a message box rather than thrown.
        /// </summary>
        public async void LaunchBrowserWithSavedProxyAsync(string browserProfileKey)
        {
            try
            {
                if (_browserProfileProxyMappings.ContainsKey(browserProfileKey))
                {
                    // For example, key "Google Chrome|Default" gives browser "Google Chrome" and
                    // profile "Default".
                    string[] keyParts = browserProfileKey.Split('|');
                    string[] mappingParts = _browserProfileProxyMappings[browserProfileKey].Split('|');
                    // Both arrays are checked for enough parts before any index is read; with six
                    // or more mapping parts, indexes 0 through 5 are in range.
                    if (keyParts.Length >= 2 && mappingParts.Length >= 6)
                    {
                        string browser = keyParts[0];
                        string profile = keyParts[1];
                        string proxyAddress = mappingParts[0];
                        string proxyType = mappingParts[1];
                        string proxyId = mappingParts.Length > 2 ? mappingParts[2] : "";
                        // The key is "browser|profile" and the mapping value is
                        // "address|type|id|ip|…|screen name", with the address itself in
                        // "host:port" form. A mapping with fewer than six parts is not launched.
                        string proxyIP = mappingParts[3];
                        string managementScreenName = mappingParts[5];
                        // The port is used only in the message below. An address without ':'
                        // throws here and lands in the catch at the end.
                        string[] addressParts = proxyAddress.Split(':');
                        string port = addressParts[1];
                        // A null dictionary is replaced by an empty one so the lookups below
                        // cannot throw; the proxy then counts as not forwarded.
                        if (_temporaryForwardPorts == null)
                            _temporaryForwardPorts = new Dictionary<string, string>();
                        // A missing id and an empty port value give the same message, asking the
                        // user to reload config or forward the proxy again on the named screen.
                        // Nothing is launched in either case.
                        if (!_temporaryForwardPorts.ContainsKey(proxyId))
                        {
                            MessageBox.Show($"Vui lòng reload config hoặc foward lại proxy có ip {proxyIP} với port {port} ở màn {managementScreenName}");
                            return;
                        }
                        else if (string.IsNullOrEmpty(_temporaryForwardPorts[proxyId]))
                        {
                            MessageBox.Show($"Vui lòng reload config hoặc foward lại proxy có ip {proxyIP} với port {port} ở màn {managementScreenName}");
                            return;
                        }
                        // The mapping's type and address are passed on unchanged. The mapping
                        // display refreshes only after a launch that did not throw.
                        await LaunchBrowserWithProxyAsync(browser, profile, proxyType, proxyAddress);
                        UpdateBrowserMappingsDisplay();
                    }
                }
            }
            catch (Exception ex)
            {
                // Shows the thrown exception's message, including the wrapped text from
                // LaunchBrowserWithProxyAsync.
                MessageBox.Show("Lỗi khi khởi chạy trình duyệt có hồ sơ đã lưu: " + ex.Message);
            }
        }
    }
}
