/*
 * Lets the user send a chosen program or browser profile through a proxy by way of its local
 * forwarding endpoint on 127.0.0.1. Both entry points first check that a proxy is selected and
 * make sure it has a forwarding port, calling RandomPortAsync when it has none. Each then builds a
 * modal WPF window in code, and its button handlers record a mapping, persist it with
 * SaveMappingsToFile, refresh the mapping list, mark the proxy used and send analytics. Program
 * mappings are keyed by executable path in _appProxyMappings, and browser mappings by
 * "browser|profile" in _browserProfileProxyMappings; both hold "address|type|credential" strings.
 * Programs are started by LaunchApplicationWithProxy, which hands over the proxy only through
 * environment variables, and browsers are started by LaunchBrowserWithProxy.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using ObsaVan.Models;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ObsaVan.ViewModels
{
    public partial class ManageRoationResidentalProxyViewModel : INotifyPropertyChanged, IProxyViewModel
    {
        /// <summary>
        /// Runs as async void, so a caller cannot await it or catch its exceptions. The steps after
        /// the await continue on the caller's synchronization context, which is the UI thread when
        /// this is called from a UI event.
        /// </summary>
        public async void AssignToApplication(ManageRoationResidentalProxyModel.ProxyCredential proxy)
        {
            if (proxy == null)
            {
                MessageBox.Show("Chọn Proxy trước!");
                return;
            }

            // Parse proxy details
            string[] parts = proxy.FullCredential.Split(':');
            // FullCredential is expected as host:port:user:pass, and every segment after the third
            // is rejoined so a password may contain colons. For example, "host:8000:user:pa:ss"
            // gives port "8000", user "user" and pass "pa:ss". A string with fewer than three
            // colons throws here, before any try block.
            string proxyHost = parts[0];
            string proxyPort = parts[1];
            string proxyUser = parts[2];
            string proxyPass = string.Join(":", parts.Skip(3));

            // The program is pointed at the local forwarding endpoint rather than the remote host,
            // so a forwarding port must exist before the dialog opens. "N/A" counts the same as
            // empty.
            if (string.IsNullOrEmpty(proxy.ForwardPort) || proxy.ForwardPort == "N/A")
            {
                await RandomPortAsync(proxy, TaskType.AssignTo);
                // RandomPortAsync has already told the user why no port was assigned.
                if (string.IsNullOrEmpty(proxy.ForwardPort) || proxy.ForwardPort == "N/A") return;
            }

            // Show dialog to select application
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Applications (*.exe)|*.exe",
                Title = "Select Application to Use This Proxy"
            };

            // ShowDialog returns true only when a file was picked. Cancelling leaves the method
            // with no mapping or proxy state changed.
            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    // Get the selected application path and name
                    string appPath = openFileDialog.FileName;
                    // The name without extension only appears in the label and in analytics. The
                    // mapping itself is keyed by full path, so two programs with the same name in
                    // different folders get separate entries.
                    string appName = Path.GetFileNameWithoutExtension(appPath);

                    // Local forwarding address of the proxy
                    string proxyAddress = $"127.0.0.1:{proxy.ForwardPort}";

                    // Create a configuration window
                    Window configWindow = new Window
                    {
                        Title = "Configure Proxy for Application",
                        Width = 400,
                        Height = 250,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };

                    // Create UI elements
                    StackPanel panel = new StackPanel { Margin = new Thickness(15) };

                    panel.Children.Add(new TextBlock
                    {
                        Text = $"Selected Application: {appName}",
                        FontWeight = FontWeights.Bold,
                        Margin = new Thickness(0, 0, 0, 10)
                    });

                    panel.Children.Add(new TextBlock
                    {
                        Text = $"Proxy: {proxyAddress}",
                        Margin = new Thickness(0, 0, 0, 10)
                    });

                    StackPanel typePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 10) };
                    typePanel.Children.Add(new TextBlock
                    {
                        Text = "Proxy Type:",
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 10, 0)
                    });

                    ComboBox proxyTypeComboBox = new ComboBox { Width = 150 };
                    proxyTypeComboBox.Items.Add("HTTP");
                    proxyTypeComboBox.Items.Add("SOCKS5");
                    // The type comes from the credential and is not the user's choice. An empty
                    // port segment selects SOCKS5 (index 1) and anything else selects HTTP (index
                    // 0); for example, "host::user:pass" yields SOCKS5. The combo is disabled so
                    // the user can see the type but not change it, and the launch handler reads
                    // SelectedItem from it.
                    proxyTypeComboBox.SelectedIndex = string.IsNullOrEmpty(proxyPort) ? 1 : 0;
                    proxyTypeComboBox.IsEnabled = false;
                    typePanel.Children.Add(proxyTypeComboBox);
                    panel.Children.Add(typePanel);

                    StackPanel buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 15, 0, 0) };

                    Button launchButton = new Button { Content = "Launch Application with Proxy", Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 10, 0) };
                    Button cancelButton = new Button { Content = "Cancel", Padding = new Thickness(10, 5, 10, 5) };

                    // Order matters here because the in-memory mapping is written before the
                    // launch. If LaunchApplicationWithProxy throws, the catch below shows the
                    // message and the window stays open. SaveMappingsToFile, the display refresh
                    // and IsUsed are then skipped, although the dictionary entry has already been
                    // replaced.
                    launchButton.Click += async (sender, e) =>
                    {
                        string proxyType = proxyTypeComboBox.SelectedItem.ToString();
                        try
                        {
                            // Indexer assignment overwrites any earlier entry for the same
                            // executable path, so assigning a program again replaces its proxy
                            // instead of adding a second mapping.
                            _appProxyMappings[appPath] = $"{proxyAddress}|{proxyType}|{proxy.FullCredential}";

                            LaunchApplicationWithProxy(appPath, proxyAddress, proxyType);

                            SaveMappingsToFile();
                            UpdateAppMappingsDisplay();
                            proxy.IsUsed = true;
                            // Raising the change for the whole Proxies property makes bindings
                            // re-read the collection, so the new IsUsed state shows up.
                            OnPropertyChanged(nameof(Proxies));

                            // Analytics go to two sinks. SendEventAsync takes object values and
                            // App Center's TrackEvent takes string values, which is why the same
                            // keys are built twice. Any failure in either is swallowed so that
                            // reporting cannot stop the window from closing. If SendEventAsync
                            // throws, TrackEvent is skipped.
                            AnalyticsService analyticsService = new AnalyticsService();
                            string clientId = AnalyticsService.GetClientId();
                            try
                            {
                                var eventParams = new Dictionary<string, object>
                                {
                                    { "event_category", "Use with Application" },
                                    { "event_label", "AssignToApplication_Launched" },
                                    { "proxy_id", proxy?.UId ?? "unknown" },
                                    { "application_name", appName ?? "Unknown" },
                                    { "proxy_address", proxyAddress ?? "Unknown" },
                                    { "proxy_type", proxyType ?? "Unknown" },
                                    { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                                };
                                await analyticsService.SendEventAsync(clientId, "Use_with_Application", eventParams);

                                var userParams = new Dictionary<string, string>
                                {
                                    { "event_category", "Use with Application" },
                                    { "event_label", "AssignToApplication_Launched" },
                                    { "proxy_id", proxy?.UId ?? "unknown" },
                                    { "application_name", appName ?? "Unknown" },
                                    { "proxy_address", proxyAddress ?? "Unknown" },
                                    { "proxy_type", proxyType ?? "Unknown" },
                                    { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                                };
                                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Use_with_Application", userParams);
                            }
                            catch (Exception ex) { }

                            // Closing the window ends the ShowDialog call further down, which lets
                            // AssignToApplication finish.
                            configWindow.Close();
                        }
                        catch (Exception ex)
                        {
                            // For launch failures, this text carries the wrapped message that
                            // LaunchApplicationWithProxy builds.
                            MessageBox.Show($"Error launching application: {ex.Message}");
                        }
                    };

                    // Cancel closes the window without touching mappings or proxy state.
                    cancelButton.Click += (sender, e) =>
                    {
                        configWindow.Close();
                    };

                    buttonPanel.Children.Add(launchButton);
                    buttonPanel.Children.Add(cancelButton);
                    panel.Children.Add(buttonPanel);

                    configWindow.Content = panel;
                    // Modal: this call blocks until one of the buttons or the title bar closes the
                    // window.
                    configWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Lỗi khi gán proxy cho ứng dụng: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Sets the proxy only in the started program's own environment; the current process and
        /// the system proxy settings are left untouched. UseShellExecute must be false for
        /// EnvironmentVariables to apply. That collection starts as a copy of the current process
        /// environment, so the entries below add to or override inherited values.
        /// </summary>
        public void LaunchApplicationWithProxy(string appPath, string proxyAddress, string proxyType)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = appPath,
                    UseShellExecute = false,
                };

                if (proxyType == "HTTP")
                {
                    startInfo.EnvironmentVariables["HTTP_PROXY"] = "http://" + proxyAddress;
                    startInfo.EnvironmentVariables["HTTPS_PROXY"] = "http://" + proxyAddress;
                }
                else if (proxyType == "SOCKS5")
                {
                    // For SOCKS5, both common variable names are set. Any type other than the two
                    // handled strings sets nothing, and the program starts without proxy
                    // variables.
                    startInfo.EnvironmentVariables["ALL_PROXY"] = "socks5://" + proxyAddress;
                    startInfo.EnvironmentVariables["SOCKS_PROXY"] = "socks5://" + proxyAddress;
                }

                // Only programs that read these variables will use the proxy. The returned Process
                // is not kept, so the launched program is not tracked afterwards.
                Process.Start(startInfo);
                MessageBox.Show($"Ứng dụng được khởi chạy với proxy {proxyType} {proxyAddress}");
            }
            catch (Exception ex)
            {
                // Rethrows as a plain Exception that carries only the message, so the caller shows
                // it with its own prefix. The original exception type and stack trace are lost.
                throw new Exception($"Không khởi chạy được ứng dụng: {ex.Message}");
            }
        }

        /// <summary>
        /// Browser counterpart of AssignToApplication, with the same credential parsing and
        /// forwarding-port rule. Mappings are keyed by browser and profile, and the window offers
        /// either launch with an optional save or save only.
        /// </summary>
        public async void AssignToBrowserProfile(ManageRoationResidentalProxyModel.ProxyCredential proxy)
        {
            if (proxy == null)
            {
                MessageBox.Show("Chọn Proxy trước!");
                return;
            }

            // Only the port segment is used below, to choose the proxy type; the parse throws on
            // malformed credentials just as in AssignToApplication.
            string[] parts = proxy.FullCredential.Split(':');
            string proxyHost = parts[0];
            string proxyPort = parts[1];
            string proxyUser = parts[2];
            string proxyPass = string.Join(":", parts.Skip(3));

            // Check if proxy is running
            if (string.IsNullOrEmpty(proxy.ForwardPort) || proxy.ForwardPort == "N/A")
            {
                await RandomPortAsync(proxy, TaskType.AssignTo);
                // RandomPortAsync has already told the user why no port was assigned.
                if (string.IsNullOrEmpty(proxy.ForwardPort) || proxy.ForwardPort == "N/A") return;
            }

            // Show dialog to select browser and profile
            Window browserWindow = new Window
            {
                Title = "Select Browser and Profile",
                Width = 400,
                Height = 350,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            // Create UI elements
            StackPanel panel = new StackPanel { Margin = new Thickness(15) };

            panel.Children.Add(new TextBlock
            {
                Text = "Select Browser:",
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 5)
            });

            // These display strings become part of the mapping key and are also passed to
            // LaunchBrowserWithProxy and ListBrowserProfiles. Renaming one changes the key that
            // new entries for that browser are stored under.
            ComboBox browserComboBox = new ComboBox { Margin = new Thickness(0, 0, 0, 15) };
            browserComboBox.Items.Add("Google Chrome");
            browserComboBox.Items.Add("Mozilla Firefox");
            browserComboBox.Items.Add("Microsoft Edge");
            browserComboBox.SelectedIndex = 0;
            panel.Children.Add(browserComboBox);

            panel.Children.Add(new TextBlock
            {
                Text = "Profile Name:",
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 5)
            });

            StackPanel profilePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };

            TextBox profileInput = new TextBox { Width = 200, Margin = new Thickness(0, 0, 10, 0) };
            Button listProfilesButton = new Button { Content = "List Profiles", Padding = new Thickness(5, 2, 5, 2) };
            // Hands the text box to ListBrowserProfiles for the browser selected at click time.
            // Both handlers read the profile name from this same box when their button is clicked.
            listProfilesButton.Click += (sender, e) =>
            {
                string browser = browserComboBox.SelectedItem.ToString();
                ListBrowserProfiles(browser, profileInput);
            };

            profilePanel.Children.Add(profileInput);
            profilePanel.Children.Add(listProfilesButton);
            panel.Children.Add(profilePanel);

            // This label is built once when the window opens. The handlers read proxy.ForwardPort
            // again when they run.
            panel.Children.Add(new TextBlock
            {
                Text = $"Proxy: 127.0.0.1:{proxy.ForwardPort}",
                Margin = new Thickness(0, 15, 0, 5)
            });

            StackPanel typePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 15) };
            typePanel.Children.Add(new TextBlock
            {
                Text = "Proxy Type:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });

            ComboBox proxyTypeComboBox = new ComboBox { Width = 150 };
            proxyTypeComboBox.Items.Add("HTTP");
            proxyTypeComboBox.Items.Add("SOCKS5");
            // Same rule as in the application window: an empty port segment means SOCKS5, anything
            // else means HTTP, and the user cannot change it.
            proxyTypeComboBox.SelectedIndex = string.IsNullOrEmpty(proxyPort) ? 1 : 0;
            proxyTypeComboBox.IsEnabled = false;
            typePanel.Children.Add(proxyTypeComboBox);
            panel.Children.Add(typePanel);

            // Ticked by default. Only the launch button reads it; the save button always stores
            // the mapping.
            CheckBox saveProfileCheckBox = new CheckBox
            {
                Content = "Save this profile configuration",
                IsChecked = true,
                Margin = new Thickness(0, 0, 0, 15)
            };
            panel.Children.Add(saveProfileCheckBox);

            StackPanel buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };

            Button launchButton = new Button { Content = "Launch Browser with Proxy", Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 10, 0) };
            Button saveButton = new Button { Content = "Save Configuration", Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 10, 0) };

            // The profile name is trimmed and must not be empty. When the box is ticked, the
            // mapping is saved before the launch, so a failed launch still leaves it in the
            // dictionary and on disk, while IsUsed stays unchanged.
            launchButton.Click += async (sender, e) =>
            {
                string browser = browserComboBox.SelectedItem.ToString();
                string profile = profileInput.Text.Trim();
                string proxyType = proxyTypeComboBox.SelectedItem.ToString();

                if (string.IsNullOrEmpty(profile))
                {
                    MessageBox.Show("Please enter a profile name!");
                    return;
                }

                try
                {
                    if (saveProfileCheckBox.IsChecked == true)
                    {
                        string mappingKey = $"{browser}|{profile}";
                        _browserProfileProxyMappings[mappingKey] = $"127.0.0.1:{proxy.ForwardPort}|{proxyType}|{proxy.FullCredential}";
                        SaveMappingsToFile();
                        UpdateBrowserMappingsDisplay();
                    }

                    // The trimmed profile name is passed exactly as typed; it is not checked
                    // against the names ListBrowserProfiles lists.
                    LaunchBrowserWithProxy(browser, profile, proxyType, $"127.0.0.1:{proxy.ForwardPort}");
                    proxy.IsUsed = true;
                    OnPropertyChanged(nameof(Proxies));

                    // Same two analytics sinks as in the application handler. Failures are
                    // swallowed so that the window still closes.
                    AnalyticsService analyticsService = new AnalyticsService();
                    string clientId = AnalyticsService.GetClientId();
                    try
                    {
                        var eventParams = new Dictionary<string, object>
                        {
                            { "event_category", "Use with Browser Profile" },
                            { "event_label", "LaunchBrowserWithProxy" },
                            { "proxy_id", proxy?.UId ?? "unknown" },
                            { "browser_name", browser ?? "Unknown" },
                            { "profile_name", profile ?? "Unknown" },
                            { "proxy_address", $"127.0.0.1:{proxy.ForwardPort}" ?? "Unknown" },
                            { "proxy_type", proxyType ?? "Unknown" },
                            { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                        };
                        await analyticsService.SendEventAsync(clientId, "Use_with_Browser_Profile", eventParams);

                        var userParams = new Dictionary<string, string>
                        {
                            { "event_category", "Use with Browser Profile" },
                            { "event_label", "LaunchBrowserWithProxy" },
                            { "proxy_id", proxy?.UId ?? "unknown" },
                            { "browser_name", browser ?? "Unknown" },
                            { "profile_name", profile ?? "Unknown" },
                            { "proxy_address", $"127.0.0.1:{proxy.ForwardPort}" ?? "Unknown" },
                            { "proxy_type", proxyType ?? "Unknown" },
                            { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                        };
                        Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Use_with_Browser_Profile", userParams);
                    }
                    catch (Exception ex) { }
                    browserWindow.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error launching browser: {ex.Message}");
                }
            };

            // Save-only path: it stores the mapping whatever the checkbox says, does not start a
            // browser and does not set IsUsed.
            saveButton.Click += async (sender, e) =>
            {
                string browser = browserComboBox.SelectedItem.ToString();
                string profile = profileInput.Text.Trim();
                string proxyType = proxyTypeComboBox.SelectedItem.ToString();

                if (string.IsNullOrEmpty(profile))
                {
                    MessageBox.Show("Vui lòng nhập tên profile!");
                    return;
                }

                try
                {
                    string mappingKey = $"{browser}|{profile}";
                    _browserProfileProxyMappings[mappingKey] = $"127.0.0.1:{proxy.ForwardPort}|{proxyType}|{proxy.FullCredential}";
                    SaveMappingsToFile();
                    UpdateBrowserMappingsDisplay();

                    // The confirmation appears before analytics are sent, so the user sees it even
                    // when reporting fails.
                    MessageBox.Show($"Hồ sơ '{profile}' cho {browser} đã được lưu bằng proxy 127.0.0.1:{proxy.ForwardPort}");

                    AnalyticsService analyticsService = new AnalyticsService();
                    string clientId = AnalyticsService.GetClientId();
                    try
                    {
                        var eventParams = new Dictionary<string, object>
                        {
                            { "event_category", "Use with Browser Profile" },
                            { "event_label", "SaveBrowserProfileConfig" },
                            { "proxy_id", proxy?.UId ?? "unknown" },
                            { "browser_name", browser ?? "Unknown" },
                            { "profile_name", profile ?? "Unknown" },
                            { "proxy_address", $"127.0.0.1:{proxy.ForwardPort}" ?? "Unknown" },
                            { "proxy_type", proxyType ?? "Unknown" },
                            { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                        };
                        await analyticsService.SendEventAsync(clientId, "Use_with_Browser_Profile", eventParams);

                        var userParams = new Dictionary<string, string>
                        {
                            { "event_category", "Use with Browser Profile" },
                            { "event_label", "SaveBrowserProfileConfig" },
                            { "proxy_id", proxy?.UId ?? "unknown" },
                            { "browser_name", browser ?? "Unknown" },
                            { "profile_name", profile ?? "Unknown" },
                            { "proxy_address", $"127.0.0.1:{proxy.ForwardPort}" ?? "Unknown" },
                            { "proxy_type", proxyType ?? "Unknown" },
                            { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                        };
                        Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Use_with_Browser_Profile", userParams);
                    }
                    catch (Exception ex) { }
                    // Closing here ends the modal ShowDialog call at the end of
                    // AssignToBrowserProfile.
                    browserWindow.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Lỗi khi lưu cấu hình: {ex.Message}");
                }
            };

            buttonPanel.Children.Add(launchButton);
            buttonPanel.Children.Add(saveButton);
            panel.Children.Add(buttonPanel);

            browserWindow.Content = panel;
            // Modal, like the application window: AssignToBrowserProfile finishes only once this
            // window closes.
            browserWindow.ShowDialog();
        }
    }
}
