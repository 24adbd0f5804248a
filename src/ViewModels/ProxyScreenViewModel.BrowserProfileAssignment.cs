/*
 * Shows a modal dialog that ties a proxy's local forwarding port to a named browser profile, then
 * either launches that browser profile through the proxy or only stores the binding. A proxy with
 * no usable forward port first gets one from RandomPortAsync, and the method gives up if it still
 * has none afterwards. A stored binding goes into _browserProfileProxyMappings under a
 * "browser|profile" key, is persisted by SaveMappingsToFile and then shown by
 * UpdateBrowserMappingsDisplay, in that order. Analytics are sent only after the main action
 * succeeds, inside an inner try whose failures are ignored.
 */
using ObsaVan.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObsaVan.ViewModels
{
    public partial class ProxyScreenViewModel : BaseChangeIpProxy, INotifyPropertyChanged, IProxyViewModel
    {
        // Assign proxy to browser profile
        private async void AssignToBrowserProfile(Proxy proxy)
        {
            // A null proxy ends the method before any port is created or any window is built.
            if (proxy == null)
            {
                MessageBox.Show("Chọn Proxy trước!");
                return;
            }
                

            // If proxy doesn't have a forward port, create one
            if (string.IsNullOrEmpty(proxy.ForwardPort) || proxy.ForwardPort == "N/A")
            {
                // A port counts as missing when it is empty or the literal "N/A", and the same
                // test runs again after the await, because the call can finish without setting a
                // port.
                await RandomPortAsync(proxy, "AssignTo");
                // RandomPortAsync has already told the user why no port was assigned.
                if (string.IsNullOrEmpty(proxy.ForwardPort) || proxy.ForwardPort == "N/A") return;
            }

            // Create a window to select browser and profile
            var browserWindow = new Window
            {
                Title = "Select Browser and Profile",
                Width = 400,
                Height = 350,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // Every control is stacked in this panel, which becomes the window content just before
            // the dialog is shown.
            var stackPanel = new StackPanel { Margin = new Thickness(15) };

            // Browser selection
            stackPanel.Children.Add(new TextBlock { Text = "Select Browser:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 5) });
            
            // The list holds exactly these three display strings, and the same text later forms
            // part of the mapping key and the launch argument.
            var browserComboBox = new ComboBox { Margin = new Thickness(0, 0, 0, 15) };
            browserComboBox.Items.Add("Google Chrome");
            browserComboBox.Items.Add("Mozilla Firefox");
            browserComboBox.Items.Add("Microsoft Edge");
            // Preselecting index 0 gives SelectedItem a value, so the click handlers can call
            // ToString on it without checking for null.
            browserComboBox.SelectedIndex = 0;
            stackPanel.Children.Add(browserComboBox);
            
            // Profile name
            stackPanel.Children.Add(new TextBlock { Text = "Profile Name:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 5) });
            
            // Profile input with list button
            var profilePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
            var profileInput = new TextBox { Width = 200, Margin = new Thickness(0, 0, 10, 0) };
            var listProfilesButton = new Button
            {
                Content = "List Profiles",
                Padding = new Thickness(5, 2, 5, 2)
            };
            // The browser is read when the button is clicked, not when the dialog opens, and the
            // TextBox itself is handed over rather than its text.
            listProfilesButton.Click += (sender, e) =>
            {
                string selectedBrowser = browserComboBox.SelectedItem.ToString();
                ListBrowserProfiles(selectedBrowser, profileInput);
            };
            
            profilePanel.Children.Add(profileInput);
            profilePanel.Children.Add(listProfilesButton);
            stackPanel.Children.Add(profilePanel);
            
            // Proxy info
            stackPanel.Children.Add(new TextBlock { 
                Text = $"Proxy: 127.0.0.1:{proxy.ForwardPort}", 
                Margin = new Thickness(0, 15, 0, 5)
            });
            
            // Proxy type
            var proxyTypePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 15) };
            proxyTypePanel.Children.Add(new TextBlock { 
                Text = "Proxy Type:", 
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });
            
            // The box is disabled because the proxy type comes from the proxy, not from the user:
            // a PortHttp of "8080" selects index 0 (HTTP), while null or empty selects index 1
            // (SOCKS5).
            var proxyTypeComboBox = new ComboBox { Width = 150, IsEnabled = false };
            proxyTypeComboBox.Items.Add("HTTP");
            proxyTypeComboBox.Items.Add("SOCKS5");
            // Set based on PortHttp property
            proxyTypeComboBox.SelectedIndex = string.IsNullOrEmpty(proxy.PortHttp) ? 1 : 0;
            proxyTypePanel.Children.Add(proxyTypeComboBox);
            
            stackPanel.Children.Add(proxyTypePanel);

            // Add Save Profile checkbox
            var saveProfileCheckBox = new CheckBox { 
                Content = "Save this profile configuration", 
                IsChecked = true,
                Margin = new Thickness(0, 0, 0, 15)
            };
            // Checked by default, so the launch button also stores the mapping unless the user
            // clears this box.
            stackPanel.Children.Add(saveProfileCheckBox);
            
            // Buttons row - create a panel with two buttons side by side
            var buttonsPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
            
            // Launch button
            var launchButton = new Button { 
                Content = "Launch Browser with Proxy", 
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 10, 0),
                Background = Brushes.Blue
            };
            
            // This button always stores the mapping and never launches, whatever the checkbox
            // says.
            var saveButton = new Button {
                Content = "Save Configuration",
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 10, 0),
                Background = Brushes.Purple
            };
            
            // Launch button click event - also saves if checkbox is checked
            launchButton.Click += async (sender, e) =>
            {
                // All inputs are read at click time, so edits made while the dialog is open are
                // the ones that get used.
                string browser = browserComboBox.SelectedItem.ToString();
                // Trimming makes a name of only spaces count as empty and be rejected below.
                string profile = profileInput.Text.Trim();
                string proxyType = proxyTypeComboBox.SelectedItem.ToString();
                
                if (string.IsNullOrEmpty(profile))
                {
                    MessageBox.Show("Please enter a profile name!");
                    return;
                }
                
                try
                {
                    // Save the profile configuration if checkbox is checked
                    if (saveProfileCheckBox.IsChecked == true)
                    {
                        // The key is the browser's display name plus the profile, for example
                        // "Google Chrome|Work". Storing under an existing key replaces the earlier
                        // proxy, so each browser and profile pair keeps one entry.
                        string key = $"{browser}|{profile}";
                        _browserProfileProxyMappings[key] = $"127.0.0.1:{proxy.ForwardPort}|{proxyType}|{proxy.UId}|{proxy.Ip}|{proxy.ResourceId}|{proxy.Type}";
                        
                        // Saving happens before the launch, so the mapping stays stored even if
                        // the launch then throws.
                        SaveMappingsToFile();
                        UpdateBrowserMappingsDisplay();
                    }
                    
                    // Launch the browser with the proxy
                    await LaunchBrowserWithProxyAsync(browser, profile, proxyType, "127.0.0.1:" + proxy.ForwardPort);
                    // Marked as used only after LaunchBrowserWithProxyAsync returns without throwing.
                    proxy.IsUsed = true;

                    // Raising a change for Proxies lets bound views read the list again and pick
                    // up the new IsUsed value.
                    OnPropertyChanged("Proxies");
                    
                    // Send Analytics Event
                    var analyticsService = new AnalyticsService();
                    // These two calls sit outside the inner try, so an exception here goes to the
                    // outer catch and its error message.
                    string clientId = AnalyticsService.GetClientId();

                    try
                    {
                        // Prepare event properties
                        var eventProperties = new Dictionary<string, object>
                        {
                            { "event_category", "Use with Browser Profile" },
                            { "event_label", "LaunchBrowserWithProxy" },
                            { "proxy_id", proxy.UId ?? "unknown" },
                            { "browser_name", browser },
                            { "profile_name", profile },
                            { "proxy_address", $"127.0.0.1:{proxy.ForwardPort}" },
                            { "proxy_type", proxyType },
                            { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                        };

                        // The same properties go to two sinks: this service takes object values
                        // and App Center takes string values, which is why both dictionaries are
                        // built.
                        await analyticsService.SendEventAsync(clientId, "use_with_browser_profile", eventProperties);

                        // Track using App Center Analytics
                        var appCenterProperties = new Dictionary<string, string>
                        {
                            { "event_category", "Use with Browser Profile" },
                            { "event_label", "LaunchBrowserWithProxy" },
                            { "proxy_id", proxy.UId ?? "unknown" },
                            { "browser_name", browser },
                            { "profile_name", profile },
                            { "proxy_address", $"127.0.0.1:{proxy.ForwardPort}" },
                            { "proxy_type", proxyType },
                            { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                        };
                        // Any failure in either analytics call is swallowed by the empty catch
                        // below, so the dialog still closes.
                        Microsoft.AppCenter.Analytics.Analytics.TrackEvent("use_with_browser_profile", appCenterProperties);
                    }
                    catch (Exception)
                    {
                        // Silently fail if analytics fails - we don't want to disrupt the main functionality
                    }
                    
                    // The window closes only on success. After an error it stays open so the user
                    // can correct the inputs and try again.
                    browserWindow.Close();
                }
                catch (Exception ex)
                {
                    // This catch covers saving, launching and analytics setup. If the launch
                    // throws, IsUsed stays unchanged.
                    MessageBox.Show($"Error launching browser: {ex.Message}");
                }
            };
            
            // Save button click event - only save configuration without launching
            saveButton.Click += async (sender, e) =>
            {
                // This handler repeats the launch handler's input checks, but the mapping is
                // always written.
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
                    // Save the profile-proxy mapping to the shared dictionary
                    string key = $"{browser}|{profile}";
                    // The key and value match the launch handler's format exactly, so entries from
                    // either button can be used in place of each other.
                    _browserProfileProxyMappings[key] = $"127.0.0.1:{proxy.ForwardPort}|{proxyType}|{proxy.UId}|{proxy.Ip}|{proxy.ResourceId}|{proxy.Type}";
                    
                    // Save the updated mappings to file
                    SaveMappingsToFile();
                    
                    // Update the proxies tab to show the new mappings
                    UpdateBrowserMappingsDisplay();
                    
                    // The confirmation is shown before analytics run, so the user sees it even
                    // when tracking later fails.
                    MessageBox.Show($"Hồ sơ '{profile}' cho {browser} đã được lưu bằng proxy 127.0.0.1:{proxy.ForwardPort}");
                    
                    // Send Analytics Event
                    var analyticsService = new AnalyticsService();
                    string clientId = AnalyticsService.GetClientId();

                    try
                    {
                        // Prepare event properties
                        var eventProperties = new Dictionary<string, object>
                        {
                            { "event_category", "Use with Browser Profile" },
                            { "event_label", "SaveBrowserProfileConfig" },
                            { "proxy_id", proxy.UId ?? "unknown" },
                            { "browser_name", browser },
                            { "profile_name", profile },
                            { "proxy_address", $"127.0.0.1:{proxy.ForwardPort}" },
                            { "proxy_type", proxyType },
                            { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                        };

                        await analyticsService.SendEventAsync(clientId, "use_with_browser_profile", eventProperties);

                        // Track using App Center Analytics
                        var appCenterProperties = new Dictionary<string, string>
                        {
                            { "event_category", "Use with Browser Profile" },
                            { "event_label", "SaveBrowserProfileConfig" },
                            { "proxy_id", proxy.UId ?? "unknown" },
                            { "browser_name", browser },
                            { "profile_name", profile },
                            { "proxy_address", $"127.0.0.1:{proxy.ForwardPort}" },
                            { "proxy_type", proxyType },
                            { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                        };
                        // As in the launch handler, errors from either analytics call are ignored
                        // by the catch below.
                        Microsoft.AppCenter.Analytics.Analytics.TrackEvent("use_with_browser_profile", appCenterProperties);
                    }
                    catch (Exception)
                    {
                        // Silently fail if analytics fails - we don't want to disrupt the main functionality
                    }
                    
                    // Closing after the save ends ShowDialog and lets AssignToBrowserProfile
                    // return.
                    browserWindow.Close();
                }
                catch (Exception ex)
                {
                    // Reached when saving, refreshing the display or analytics setup throws. The
                    // dialog stays open.
                    MessageBox.Show($"Lỗi khi lưu cấu hình: {ex.Message}");
                }
            };
            
            // Add both buttons to the panel
            buttonsPanel.Children.Add(launchButton);
            // The launch button is added first, so it sits to the left of the save button.
            buttonsPanel.Children.Add(saveButton);
            
            // Add the buttons panel to the stack panel
            stackPanel.Children.Add(buttonsPanel);
            
            browserWindow.Content = stackPanel;
            // ShowDialog blocks until the window closes, and both click handlers run while it is
            // open.
            browserWindow.ShowDialog();
        }
    }
}
