/*
 * Runs the per-proxy actions of the proxy screen and keeps the application and browser-profile
 * proxy mappings in step with their on-screen lists. The two checks first set a "Checking..."
 * placeholder on the proxy. They then call _proxyChecker with an address chosen by IP version,
 * write the outcome back through the dispatcher and raise SecondGridData so the grid refreshes.
 * Last, they report the outcome to GA4 and AppCenter. The LDPlayer and application actions make
 * sure the proxy has a forward port via RandomPortAsync before going on. The _appProxyMappings and
 * _browserProfileProxyMappings dictionaries hold pipe-separated strings; after a successful change
 * the code rebuilds the matching display collection and calls SaveMappingsToFile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObsaVan.Models;

namespace ObsaVan.ViewModels
{
    public partial class ProxyScreenViewModel : BaseChangeIpProxy, INotifyPropertyChanged, IProxyViewModel
    {
        #region
        /// <summary>
        /// Asks the checker which public IP traffic leaves from through this proxy and stores it in
        /// proxy.RealIp. The result is the address on success, "N/A" when the checker reports
        /// failure, and "Error" when the check throws. A null proxy returns at once with no
        /// analytics event.
        /// </summary>
        private async Task CheckRealIp(Proxy proxy)
        {
            if (proxy == null) return;

            // The placeholder is set and the grid notified before the await, so the check shows as
            // in progress while it runs.
            proxy.RealIp = "Checking...";
            proxy.IsRealIpChecked = true;
            OnPropertyChanged(nameof(SecondGridData));

            try
            {
                // IPv6 proxies are reached through InternalIp rather than Ip; "4" and any other
                // value, including null, use Ip. For example IpVersion "6" sends InternalIp with
                // the same ports and credentials. Only the matching arm is awaited.
                var result = proxy.IpVersion switch
                {
                    "4" => await _proxyChecker.CheckProxyRealIpAsync(proxy.Ip, proxy.PortHttp, proxy.PortSocks5, proxy.Username, proxy.Password),
                    "6" => await _proxyChecker.CheckProxyRealIpAsync(proxy.InternalIp, proxy.PortHttp, proxy.PortSocks5, proxy.Username, proxy.Password),
                    _ => await _proxyChecker.CheckProxyRealIpAsync(proxy.Ip, proxy.PortHttp, proxy.PortSocks5, proxy.Username, proxy.Password),
                };
                var (success, realIp) = result;
                // Results are written through the dispatcher, so the proxy change and the
                // SecondGridData notification happen on the UI thread whatever thread the await
                // resumed on.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The address is shown only when success is true, so an unsuccessful result
                    // shows "N/A" even if an address string came back.
                    proxy.RealIp = success ? realIp : "N/A";
                    proxy.IsRealIpChecked = true;
                    OnPropertyChanged(nameof(SecondGridData));
                });

                // Gửi sự kiện GA4 và AppCenter
                var analyticsService = new AnalyticsService();
                // Reading the client id sits outside the inner try. An exception from it, or from
                // creating the service above, falls to the outer catch, which overwrites the
                // result with "Error" and sends the failure event.
                var clientId = AnalyticsService.GetClientId();
                try
                {
                    // GA4 and AppCenter get the same keys. The GA4 dictionary takes object values
                    // while TrackEvent takes strings, so success is sent as text in both. Missing
                    // ids fall back to "unknown".
                    var ga4EventParams = new Dictionary<string, object>
            {
                { "event_category", "Check Real IP" },
                { "event_label", "CheckRealIp" },
                { "proxy_id", proxy?.UId ?? "unknown" },
                { "proxy_ip", proxy?.Ip ?? "unknown" },
                { "ip_version", proxy?.IpVersion ?? "unknown" },
                { "real_ip_result", success ? realIp : "N/A" },
                { "success", success.ToString() },
                { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
            };
                    // GA4 is sent first; if it throws, the AppCenter event below is not tracked
                    // because both share one try.
                    await analyticsService.SendEventAsync(clientId, "Check_Real_IP", ga4EventParams);

                    var appCenterEventParams = new Dictionary<string, string>
            {
                { "event_category", "Check Real IP" },
                { "event_label", "CheckRealIp" },
                { "proxy_id", proxy?.UId ?? "unknown" },
                { "proxy_ip", proxy?.Ip ?? "unknown" },
                { "ip_version", proxy?.IpVersion ?? "unknown" },
                { "real_ip_result", success ? realIp : "N/A" },
                { "success", success.ToString() },
                { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
            };
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Check_Real_IP", appCenterEventParams);
                }
                catch (Exception ex)
                {
                    // Bỏ qua lỗi gửi sự kiện
                }
            }
            catch (Exception ex)
            {
                // Any exception from the checker lands here. The proxy is marked "Error", which
                // tells it apart from the "N/A" of a check that ran but did not succeed.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    proxy.RealIp = "Error";
                    proxy.IsRealIpChecked = true;
                    OnPropertyChanged(nameof(SecondGridData));
                });

                // Gửi sự kiện GA4 và AppCenter cho lỗi
                var analyticsService = new AnalyticsService();
                var clientId = AnalyticsService.GetClientId();
                try
                {
                    // The failure event carries ex.Message instead of a result, under its own
                    // event name and category so it can be told apart from completed checks.
                    var ga4EventParams = new Dictionary<string, object>
            {
                { "event_category", "Check Real IP Failed" },
                { "event_label", "CheckRealIp_Failed" },
                { "proxy_id", proxy?.UId ?? "unknown" },
                { "proxy_ip", proxy?.Ip ?? "unknown" },
                { "ip_version", proxy?.IpVersion ?? "unknown" },
                { "error_message", ex.Message },
                { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
            };
                    await analyticsService.SendEventAsync(clientId, "Check_Real_IP_Failed", ga4EventParams);

                    var appCenterEventParams = new Dictionary<string, string>
            {
                { "event_category", "Check Real IP Failed" },
                { "event_label", "CheckRealIp_Failed" },
                { "proxy_id", proxy?.UId ?? "unknown" },
                { "proxy_ip", proxy?.Ip ?? "unknown" },
                { "ip_version", proxy?.IpVersion ?? "unknown" },
                { "error_message", ex.Message },
                { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
            };
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Check_Real_IP_Failed", appCenterEventParams);
                }
                catch (Exception sendEx)
                {
                    // Bỏ qua lỗi gửi sự kiện
                }
            }
        }

        /// <summary>
        /// Measures latency through the proxy and stores it in proxy.Ping as "&lt;n&gt; ms", or
        /// "N/A" when the checker returns -1 or throws. The optional type is only passed on to
        /// analytics: ForwardProxyToLDPlayer passes "Check", and a null type is reported as
        /// "unknown".
        /// </summary>
        private async Task CheckProxyPing(Proxy proxy, string? type = null)
        {
            if (proxy == null) return;

            // From here on Ping is no longer null, which is what ForwardProxyToLDPlayer tests to
            // decide whether a ping is still needed. The result paths leave IsPingChecked as set
            // here.
            proxy.Ping = "Checking...";
            proxy.IsPingChecked = true;
            OnPropertyChanged(nameof(SecondGridData));

            try
            {
                // Only the latency, Item2 of the checker's pair, is kept. The address is chosen by
                // IpVersion in the same way as in CheckRealIp.
                long pingValue = proxy.IpVersion switch
                {
                    "4" => (await _proxyChecker.CheckProxyLatencyAsync(proxy.Ip, proxy.PortHttp, proxy.PortSocks5, proxy.Username, proxy.Password)).Item2,
                    "6" => (await _proxyChecker.CheckProxyLatencyAsync(proxy.InternalIp, proxy.PortHttp, proxy.PortSocks5, proxy.Username, proxy.Password)).Item2,
                    _ => (await _proxyChecker.CheckProxyLatencyAsync(proxy.Ip, proxy.PortHttp, proxy.PortSocks5, proxy.Username, proxy.Password)).Item2,
                };
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // -1 is the checker's no-result value: a latency of 85 gives "85 ms", while -1
                    // gives "N/A".
                    proxy.Ping = pingValue != -1 ? $"{pingValue} ms" : "N/A";
                    OnPropertyChanged(nameof(SecondGridData));
                });

                // Gửi sự kiện GA4 và AppCenter
                var analyticsService = new AnalyticsService();
                var clientId = AnalyticsService.GetClientId();
                try
                {
                    // ping_result reads proxy.Ping, which by now holds the text set in the
                    // synchronous dispatcher call above, such as "85 ms" or "N/A".
                    var ga4EventParams = new Dictionary<string, object>
            {
                { "event_category", "Check Proxy Ping" },
                { "event_label", "CheckProxyPing" },
                { "proxy_id", proxy?.UId ?? "unknown" },
                { "proxy_ip", proxy?.Ip ?? "unknown" },
                { "ip_version", proxy?.IpVersion ?? "unknown" },
                { "ping_result", proxy.Ping },
                { "type", type ?? "unknown" },
                { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
            };
                    await analyticsService.SendEventAsync(clientId, "Check_Proxy_Ping", ga4EventParams);

                    var appCenterEventParams = new Dictionary<string, string>
            {
                { "event_category", "Check Proxy Ping" },
                { "event_label", "CheckProxyPing" },
                { "proxy_id", proxy?.UId ?? "unknown" },
                { "proxy_ip", proxy?.Ip ?? "unknown" },
                { "ip_version", proxy?.IpVersion ?? "unknown" },
                { "ping_result", proxy.Ping },
                { "type", type ?? "unknown" },
                { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
            };
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Check_Proxy_Ping", appCenterEventParams);
                }
                catch (Exception ex)
                {
                    // Bỏ qua lỗi gửi sự kiện
                }
            }
            catch (Exception ex)
            {
                // A thrown check shows the same "N/A" as a -1 result; only the analytics event
                // tells them apart.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    proxy.Ping = "N/A";
                    OnPropertyChanged(nameof(SecondGridData));
                });

                // Gửi sự kiện GA4 và AppCenter cho lỗi
                var analyticsService = new AnalyticsService();
                var clientId = AnalyticsService.GetClientId();
                try
                {
                    // Same failure event shape as the real IP check, plus the type passed by the
                    // caller.
                    var ga4EventParams = new Dictionary<string, object>
            {
                { "event_category", "Check Proxy Ping Failed" },
                { "event_label", "CheckProxyPing_Failed" },
                { "proxy_id", proxy?.UId ?? "unknown" },
                { "proxy_ip", proxy?.Ip ?? "unknown" },
                { "ip_version", proxy?.IpVersion ?? "unknown" },
                { "error_message", ex.Message },
                { "type", type ?? "unknown" },
                { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
            };
                    await analyticsService.SendEventAsync(clientId, "Check_Proxy_Ping_Failed", ga4EventParams);

                    var appCenterEventParams = new Dictionary<string, string>
            {
                { "event_category", "Check Proxy Ping Failed" },
                { "event_label", "CheckProxyPing_Failed" },
                { "proxy_id", proxy?.UId ?? "unknown" },
                { "proxy_ip", proxy?.Ip ?? "unknown" },
                { "ip_version", proxy?.IpVersion ?? "unknown" },
                { "error_message", ex.Message },
                { "type", type ?? "unknown" },
                { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
            };
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Check_Proxy_Ping_Failed", appCenterEventParams);
                }
                catch (Exception sendEx)
                {
                    // Bỏ qua lỗi gửi sự kiện
                }
            }
        }

        /// <summary>
        /// Makes sure the proxy has a forward port and at least one check result, then opens the
        /// LDPlayer proxy window for it. Being async void, it cannot be awaited, so the caller
        /// carries on as soon as the first await yields. The window opens only after the port and
        /// check steps finish.
        /// </summary>
        private async void ForwardProxyToLDPlayer(Proxy proxy)
        {
            // Assign a port if no port is assigned
            if (string.IsNullOrEmpty(proxy.ForwardPort) || proxy.ForwardPort == "N/A")
            {
                // Empty and "N/A" both count as unassigned. The "AssignTo" tag is passed through
                // to RandomPortAsync.
                await RandomPortAsync(proxy, "AssignTo");
                // RandomPortAsync has already told the user why no port was assigned.
                if (string.IsNullOrEmpty(proxy.ForwardPort) || proxy.ForwardPort == "N/A") return;
            }

            // At most one check runs per call. A proxy with no Ping gets a ping check even if
            // RealIp is also null, and the real IP is checked only once a ping result exists. For
            // example, a fresh proxy with both values null gets only the ping check.
            if (proxy.Ping is null)
            {
                await CheckProxyPing(proxy, "Check");
            }
            else if (proxy.RealIp is null)
            {
                await CheckRealIp(proxy);
            }
            // Open the LDPlayer view
            var ldPlayerWindow = new Views.LDPlayerProxyView(Application.Current.MainWindow, proxy);
            // The window opens whatever the checks returned, including "N/A" or "Error". Show is
            // modeless, so the analytics below is sent while the window is open.
            ldPlayerWindow.Show();

            // Gửi sự kiện GA4 và AppCenter
            var analyticsService = new AnalyticsService();
            var clientId = AnalyticsService.GetClientId();
            try
            {
                // forward_port holds a real value here, because the method returns earlier when no
                // port could be assigned.
                var ga4EventParams = new Dictionary<string, object>
        {
            { "event_category", "Forward Proxy to LDPlayer" },
            { "event_label", "ForwardProxyToLDPlayer_Activated" },
            { "proxy_id", proxy.UId ?? "unknown" },
            { "forward_port", proxy.ForwardPort ?? "N/A" },
            { "proxy_ip", proxy.Ip ?? "unknown" },
            { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
        };
                await analyticsService.SendEventAsync(clientId, "Forward_Proxy_to_LDPlayer", ga4EventParams);

                var appCenterEventParams = new Dictionary<string, string>
        {
            { "event_category", "Forward Proxy to LDPlayer" },
            { "event_label", "ForwardProxyToLDPlayer_Activated" },
            { "proxy_id", proxy.UId ?? "unknown" },
            { "forward_port", proxy.ForwardPort ?? "N/A" },
            { "proxy_ip", proxy.Ip ?? "unknown" },
            { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
        };
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Forward_Proxy_to_LDPlayer", appCenterEventParams);
            }
            catch (Exception ex)
            {
                // Bỏ qua lỗi gửi sự kiện
            }
        }

        private void UpdateAppMappingsDisplay()
        {
            // Clearing first keeps the list an exact copy of the dictionary, so repeated calls add
            // no duplicate rows.
            AppProxyMappingsDisplay.Clear();
            foreach (var mapping in _appProxyMappings)
            {
                var parts = mapping.Value.Split('|');
                // Indexes 2 and 3 are read below, so a value without all four fields is skipped.
                if (parts.Length >= 4)
                {
                    AppProxyMappingsDisplay.Add(new AppProxyMapping
                    {
                        ApplicationPath = mapping.Key,
                        ApplicationName = Path.GetFileNameWithoutExtension(mapping.Key),
                        ProxyAddress = parts[0],
                        ProxyType = parts[1],
                        ProxyIp = parts[2],
                        ManageType = parts[3]
                    });
                }
            }
        }

        /// <summary>
        /// Rebuilds BrowserProfileMappingsDisplay from _browserProfileProxyMappings. Keys are
        /// browser|profile, and values hold six fields: address, type, proxy id, proxy ip, resource
        /// id and manage type. MappingKey keeps the whole key, which is the form
        /// RemoveBrowserMapping looks up.
        /// </summary>
        private void UpdateBrowserMappingsDisplay()
        {
            BrowserProfileMappingsDisplay.Clear();
            foreach (var mapping in _browserProfileProxyMappings)
            {
                // A key with more than two parts still shows, using its first two parts, but
                // RemoveBrowserMapping rejects such keys.
                var keyParts = mapping.Key.Split('|');
                var valueParts = mapping.Value.Split('|');
                // Indexes 3 to 5 are read below, so a value without all six fields is skipped.
                if (keyParts.Length >= 2 && valueParts.Length >= 6)
                {
                    BrowserProfileMappingsDisplay.Add(new BrowserProfileMapping
                    {
                        BrowserName = keyParts[0],
                        ProfileName = keyParts[1],
                        ProxyAddress = valueParts[0],
                        ProxyType = valueParts[1],
                        MappingKey = mapping.Key,
                        ProxyId = valueParts.Length>2? valueParts[2]:"",
                        ProxyIp = valueParts[3],
                        ResoureId = valueParts[4],
                        ManageType = valueParts[5]
                    });
                }
            }
        }
        /// <summary>
        /// Deletes one application's mapping, refreshes the list and saves. An empty or unknown
        /// path returns silently with no message. The dictionary and list change before
        /// SaveMappingsToFile, so if saving throws, the error message shows while the entry is
        /// already gone from memory and from the screen.
        /// </summary>
        private void RemoveAppMapping(string applicationPath)
        {
            try
            {
                if (string.IsNullOrEmpty(applicationPath) || !_appProxyMappings.ContainsKey(applicationPath))
                {
                    return;
                }

                _appProxyMappings.Remove(applicationPath);
                UpdateAppMappingsDisplay();
                SaveMappingsToFile();
                MessageBox.Show("Đã được xóa thành công.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi xóa : " + ex.Message);
            }
        }
        /// <summary>
        /// Hands out the live dictionary rather than a copy. A caller's edits therefore change this
        /// view model's mappings directly, without refreshing the display or saving.
        /// </summary>
        public Dictionary<string, string> GetBrowserProfileProxyMappings()
        {
            return _browserProfileProxyMappings;
        }
        /// <summary>
        /// Undoes a browser profile's proxy setup on disk, then drops the mapping, refreshes the
        /// list and saves. The key must exist and split into exactly browser|profile; otherwise
        /// nothing changes and no message is shown. Chrome and Edge have their Preferences JSON
        /// edited and Firefox its user.js, while any other browser name only has the mapping
        /// removed. Errors while editing a profile file are swallowed, so the mapping is still
        /// removed and the success message still shows.
        /// </summary>
        public void RemoveBrowserMapping(string browserProfileKey)
        {
            try
            {
                if (!string.IsNullOrEmpty(browserProfileKey)&&_browserProfileProxyMappings.ContainsKey(browserProfileKey))
                {
                    
                    var keyParts = browserProfileKey.Split('|');
                    if (keyParts.Length != 2) return;

                    string browserName = keyParts[0];
                    string profileName = keyParts[1];

                    // Xác định thư mục User Data dựa trên tên trình duyệt
                    if (browserName == "Google Chrome")
                    {
                        // The profile folder sits directly under Chrome's User Data directory in
                        // local app data, so profile "Default" gives Google\Chrome\User
                        // Data\Default\Preferences. A missing file skips the edit but not the
                        // mapping removal.
                        string preferencesPath = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Google\\Chrome\\User Data", profileName, "Preferences");

                        if (File.Exists(preferencesPath))
                        {
                            try
                            {
                                // Removes the top-level proxy and webrtc settings, then drops
                                // every enabled lab experiment whose text contains "rtc", keeping
                                // the rest in their order. The file is written back as single-line
                                // JSON.
                                var preferencesJson = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(preferencesPath));
                                if (preferencesJson.ContainsKey("proxy"))
                                {
                                    preferencesJson.Remove("proxy");
                                }
                                if (preferencesJson.ContainsKey("webrtc"))
                                {
                                    preferencesJson.Remove("webrtc");
                                }
                                // The as casts yield null when a key is missing or has another
                                // JSON type, which skips the lab filtering without an error.
                                var browserSettings = preferencesJson["browser"] as Newtonsoft.Json.Linq.JObject;
                                if (browserSettings != null)
                                {
                                    var enabledLabs = browserSettings["enabled_labs_experiments"] as Newtonsoft.Json.Linq.JArray;
                                    if (enabledLabs != null)
                                    {
                                        var newLabs = new Newtonsoft.Json.Linq.JArray();
                                        foreach (var lab in enabledLabs)
                                        {
                                            var labValue = lab.ToString();
                                            if (!labValue.Contains("webrtc") && !labValue.Contains("rtc"))
                                            {
                                                newLabs.Add(lab);
                                            }
                                        }
                                        browserSettings["enabled_labs_experiments"] = newLabs;
                                    }
                                }
                                File.WriteAllText(preferencesPath, preferencesJson.ToString(Newtonsoft.Json.Formatting.None));
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }
                    else if (browserName == "Microsoft Edge")
                    {
                        // The same edit as the Chrome branch, applied to Edge's User Data folder.
                        string preferencesPath = Path.Combine(
                            Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData),
                            "Microsoft\\Edge\\User Data", profileName, "Preferences");

                        if (File.Exists(preferencesPath))
                        {
                            try
                            {
                                var preferencesJson = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(preferencesPath));
                                if (preferencesJson.ContainsKey("proxy"))
                                {
                                    preferencesJson.Remove("proxy");
                                }
                                if (preferencesJson.ContainsKey("webrtc"))
                                {
                                    preferencesJson.Remove("webrtc");
                                }
                                var browserSettings = preferencesJson["browser"] as Newtonsoft.Json.Linq.JObject;
                                if (browserSettings != null)
                                {
                                    var enabledLabs = browserSettings["enabled_labs_experiments"] as Newtonsoft.Json.Linq.JArray;
                                    if (enabledLabs != null)
                                    {
                                        var newLabs = new Newtonsoft.Json.Linq.JArray();
                                        foreach (var lab in enabledLabs)
                                        {
                                            var labValue = lab.ToString();
                                            if (!labValue.Contains("webrtc") && !labValue.Contains("rtc"))
                                            {
                                                newLabs.Add(lab);
                                            }
                                        }
                                        browserSettings["enabled_labs_experiments"] = newLabs;
                                    }
                                }
                                File.WriteAllText(preferencesPath, preferencesJson.ToString(Newtonsoft.Json.Formatting.None));
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }
                    else if (browserName == "Mozilla Firefox")
                    {
                        // Firefox profiles are looked up under roaming app data, not local, in
                        // Mozilla\Firefox\Profiles.
                        string profilesIniPath = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "Mozilla\\Firefox");

                        // Spaces and dots are stripped only for the fallback folder. For example,
                        // "My Profile.2" becomes "MyProfile2" and is looked up as
                        // Profiles\MyProfile2.default when no folder named "My Profile.2" exists.
                        string profileFolder = profileName.Replace(" ", "").Replace(".", "");
                        // A profile picked from the list is the real folder name; a typed name got a "<name>.default" folder.
                        string profileDirectory = Path.Combine(profilesIniPath, "Profiles", profileName);
                        string profilePath = Path.Combine(Directory.Exists(profileDirectory) ? profileDirectory : Path.Combine(profilesIniPath, "Profiles", $"{profileFolder}.default"), "user.js");

                        if (File.Exists(profilePath))
                        {
                            try
                            {
                                // Every line that mentions WebRTC, peer connection, media
                                // navigator or any network.proxy pref is dropped, then
                                // network.proxy.type 0 is appended, which sets Firefox to a direct
                                // connection. Because the old proxy lines go first, the file ends
                                // up with exactly one network.proxy line.
                                var lines = File.ReadAllLines(profilePath);
                                var newLines = new List<string>();
                                foreach (var line in lines)
                                {
                                    if (!line.Contains("webrtc")
                                        && !line.Contains("media.peerconnection")
                                        && !line.Contains("media.navigator")
                                        && !line.Contains("network.proxy"))
                                    {
                                        newLines.Add(line);
                                    }
                                }
                                newLines.Add("user_pref(\"network.proxy.type\", 0);");

                                File.WriteAllLines(profilePath, newLines);
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }

                    // Reached for every key that passed the checks above, whether or not a profile
                    // file was found or edited.
                    _browserProfileProxyMappings.Remove(browserProfileKey);
                    UpdateBrowserMappingsDisplay();
                    SaveMappingsToFile();
                    MessageBox.Show("Đã xóa cấu hình proxy và WebRTC, đặt lại profile về mặc định thành công.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi xóa và reset profile: " + ex.Message);
            }
        }

        /// <summary>
        /// Lets the user pick an executable and shows a small dialog with the proxy's local address
        /// and type. On confirm, it records the mapping, launches the program through
        /// LaunchApplicationAsync and saves. A null proxy only shows a prompt, a proxy still
        /// without a forward port stops after RandomPortAsync, and cancelling the file dialog does
        /// nothing.
        /// </summary>
        private async void AssignToApplication(Proxy proxy)
        {
            if (proxy == null)
            {
                MessageBox.Show("Chọn Proxy trước!");
                return;
            }

            // Assign a port if no port is assigned
            if (string.IsNullOrEmpty(proxy.ForwardPort) || proxy.ForwardPort == "N/A")
            {
                await RandomPortAsync(proxy, "AssignTo");
                // RandomPortAsync has already told the user why no port was assigned.
                if (string.IsNullOrEmpty(proxy.ForwardPort) || proxy.ForwardPort == "N/A") return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Applications (*.exe)|*.exe",
                Title = "Select Application to Use This Proxy"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    string appPath = dialog.FileName;
                    string appName = Path.GetFileNameWithoutExtension(appPath);
                    string proxyAddress = $"127.0.0.1:{proxy.ForwardPort}";

                    var configWindow = new Window
                    {
                        Title = "Configure Proxy for Application",
                        Width = 400,
                        Height = 250,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };

                    var stackPanel = new StackPanel { Margin = new Thickness(15) };
                    stackPanel.Children.Add(new TextBlock { Text = $"Selected Application: {appName}", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) });
                    stackPanel.Children.Add(new TextBlock { Text = $"Proxy: {proxyAddress}", Margin = new Thickness(0, 0, 0, 10) });

                    var proxyTypePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 10) };
                    proxyTypePanel.Children.Add(new TextBlock { Text = "Proxy Type:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
                    // The box is disabled, so the user cannot change the type; the index set
                    // below, taken from PortHttp alone, decides it.
                    var proxyTypeComboBox = new ComboBox { Width = 150, IsEnabled =false };
                    proxyTypeComboBox.Items.Add("HTTP");
                    proxyTypeComboBox.Items.Add("SOCKS5");
                    proxyTypeComboBox.SelectedIndex = string.IsNullOrEmpty(proxy.PortHttp) ? 1: 0; // Default to HTTP if an HTTP port is available
                    proxyTypePanel.Children.Add(proxyTypeComboBox);
                    stackPanel.Children.Add(proxyTypePanel);

                    var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 15, 0, 0) };
                    var okButton = new Button
                    {
                        Content = "Launch Application with Proxy",
                        Padding = new Thickness(10, 5, 10, 5),
                        Margin = new Thickness(0, 0, 10, 0),
                        Background = System.Windows.Media.Brushes.Blue
                    };
                    var cancelButton = new Button
                    {
                        Content = "Cancel",
                        Padding = new Thickness(10, 5, 10, 5),
                        Background = System.Windows.Media.Brushes.Red
                    };

                    okButton.Click += async (sender, e) =>
                    {
                        // SelectedItem is set here, since the box is disabled and its index was
                        // fixed at 0 or 1.
                        string proxyType = proxyTypeComboBox.SelectedItem.ToString();
                        try
                        {
                            // The mapping is stored before the launch, in the four-field layout
                            // UpdateAppMappingsDisplay parses. Picking the same executable again
                            // overwrites its earlier mapping. If the launch throws, the outer
                            // catch shows the error without saving or refreshing the list, though
                            // the dictionary already holds the new entry.
                            _appProxyMappings[appPath] = $"{proxyAddress}|{proxyType}|{proxy.Ip}|{proxy.Type}";
                            await LaunchApplicationAsync(appPath, proxyType, proxyAddress);

                            // Lưu file và cập nhật UI
                            SaveMappingsToFile();
                            UpdateAppMappingsDisplay();

                            // Đặt trạng thái IsUsed cho proxy
                            proxy.IsUsed = true;
                            // Raising Proxies refreshes the proxy list so the IsUsed mark shows.
                            OnPropertyChanged(nameof(Proxies));

                            // Gửi sự kiện GA4 và AppCenter
                            var analyticsService = new AnalyticsService();
                            var clientId = AnalyticsService.GetClientId();
                            try
                            {
                                var ga4EventParams = new Dictionary<string, object>
                {
                    { "event_category", "Use with Application" },
                    { "event_label", "AssignToApplication_Launched" },
                    { "proxy_id", proxy.UId ?? "unknown" },
                    { "application_name", appName },
                    { "proxy_address", proxyAddress },
                    { "proxy_type", proxyType },
                    { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                };
                                await analyticsService.SendEventAsync(clientId, "Use_with_Application", ga4EventParams);

                                var appCenterEventParams = new Dictionary<string, string>
                {
                    { "event_category", "Use with Application" },
                    { "event_label", "AssignToApplication_Launched" },
                    { "proxy_id", proxy.UId ?? "unknown" },
                    { "application_name", appName },
                    { "proxy_address", proxyAddress },
                    { "proxy_type", proxyType },
                    { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                };
                                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Use_with_Application", appCenterEventParams);

                                // The dialog closes only after both events are sent. If an
                                // analytics call throws, the error below shows and the dialog
                                // stays open, although the application has launched and the
                                // mapping is saved.
                                configWindow.Close();
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show($"Lỗi khi khởi chạy ứng dụng hoặc gửi sự kiện GA4/AppCenter: {ex.Message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Lỗi khi khởi chạy ứng dụng hoặc gửi sự kiện GA4/AppCenter: {ex.Message}");
                        }
                    };
                    cancelButton.Click += (sender, e) => configWindow.Close();

                    buttonPanel.Children.Add(okButton);
                    buttonPanel.Children.Add(cancelButton);
                    stackPanel.Children.Add(buttonPanel);

                    configWindow.Content = stackPanel; // Gán stackPanel vào Content
                    // ShowDialog blocks until the dialog closes, whether through Cancel, the
                    // window's close box or a completed launch in the handler above.
                    configWindow.ShowDialog(); // Hiển thị window
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Lỗi khi gán proxy cho ứng dụng: {ex.Message}");
                }
            }
        }
        #endregion
    }
}
