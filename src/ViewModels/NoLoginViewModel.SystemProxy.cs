/*
 * Switches the whole machine's traffic onto one selected proxy in a TUN mode and turns it back
 * off. It keeps three things in step: ProxyManager's three current-proxy slots, the grid rows in
 * ProxyItems, and _forwardedProxyStates. ForwardSystemConnection first tears down whichever
 * earlier system-wide mode is recorded, then checks ping and starts ZingFakePcClient under a
 * progress window. After that it updates the shared state on the UI dispatcher and saves the
 * session; DisableForwardSystem_NoLoginAsync runs the reverse. UIAsync, ShowProgressAsync,
 * GetOwnerWindow and ShowMessageAsync send every dialog through the dispatcher. The remaining
 * helpers elevate the process, run hidden processes, write browser proxy settings and clear
 * Windows proxy and network settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ObsaVan.Enum;
using ObsaVan.Models;
using ObsaVan.Services;
using ObsaVan.ViewModels;
using ObsaVan.Views;

namespace ObsaVan.ViewModels
{
    public partial class NoLoginViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Being async void, the caller cannot await this or see its exceptions. Every failure
        /// after the lock is taken is therefore turned into a message box here. The lock is
        /// released in the finally block, so the early returns for a null proxy or a missing ping
        /// also free it.
        /// </summary>
        public async void ForwardSystemConnection(ProxyNoLogin proxy)
        {
            // Serialises enable requests, so a second click waits until the first one has fully
            // finished switching state.
            await _forwardSystemLock.WaitAsync();
            try
            {
                if (proxy == null)
                {
                    await ShowMessageAsync("Vui lòng chọn proxy trước!", "Thông báo", MessageBoxImage.None);
                    return;
                }

                // Tắt các mode khác
                var oldHttp = ProxyManager.CurrentSystemProxy;
                // All three slots are read before anything is disabled. Each teardown below then
                // acts on what was active when the call started.
                var oldSocks5 = ProxyManager.CurrentSystemProxyCredential;
                var oldItems = ProxyManager.CurrentSystemProxyItem;

                // An earlier TUN item from this view model is stopped first, followed by a 300 ms
                // pause before the next step.
                if (oldItems != null)
                {
                    await DisableForwardSystemAsync();
                    await Task.Delay(300);
                }
                // The credential-based and HTTP system modes are only torn down when an auth token
                // exists. Without one, those slots are left as they are.
                var token = GetAuthToken();
                if (oldSocks5 != null && !string.IsNullOrEmpty(token))
                {
                    // A fresh view model instance is built just to run its
                    // DisableForwardSystemAsync. Any state that call needs must therefore come
                    // from shared objects such as ProxyManager, not from this instance.
                    var socks5ViewModel = new ManageRoationResidentalProxyViewModel();
                    await socks5ViewModel.DisableForwardSystemAsync();
                    await Task.Delay(300);
                }
                if (oldHttp != null && !string.IsNullOrEmpty(token))
                {
                    var httpViewModel = new ProxyScreenViewModel(ProxyType.AllProxy);
                    await httpViewModel.DisableForwardSystemAsync();
                    await Task.Delay(300);
                }

                // Bắt buộc ping lại nếu proxy chưa có thông tin ping
                if (proxy.Ping == null)
                {
                    // Ping gets up to two attempts. The second call runs only when the first still
                    // left Ping null.
                    await CheckProxyPing(proxy);
                }
                if (proxy.Ping == null)
                {
                    await CheckProxyPing(proxy);
                }
                // Both a null Ping and the literal "N/A" count as unreachable. Either one stops
                // the flow before any TUN work starts.
                if (proxy.Ping == null || proxy.Ping == "N/A")
                {
                    await ShowMessageAsync("Vui lòng kiểm tra lại proxy (Ping/Real IP không có).", "Thông báo", MessageBoxImage.None);
                    return;
                }

                // === TUN MODE ===
                var proto = string.IsNullOrWhiteSpace(proxy.Protocol) ? "http" : proxy.Protocol.ToLowerInvariant();
                var proxySpec = $"{proxy.Ip}:{proxy.Port}:{proxy.Username}:{proxy.Password}";
                // The executable name comes from the selected domain. A Name of "abc" resolves to
                // "abc.exe" in the application's base directory.
                var exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SelectedDomain.Name + ".exe");
                // The client is created with that executable path; the same path construction is
                // repeated in DisableForwardSystem_NoLoginAsync to stop it.
                var client = new ZingFakePcClient(exePath);

                // The worker runs on the dispatcher inside the progress window. If it throws, the
                // window closes in ShowProgressAsync's finally and the exception reaches this
                // method's catch. That path shows the generic error and leaves all state
                // untouched.
                await ShowProgressAsync("Đang bật Fake All PC (TUN)…", async () =>
                {
                    var ok = await client.StartAsync(proto, proxySpec, killTun: true);
                    // A false return from StartAsync is turned into an exception, so it follows
                    // the same error path as a crash.
                    if (!ok) throw new InvalidOperationException("Không khởi chạy được Fake All PC.");
                });

                // All row and manager updates happen on the UI thread, because the grid binds to
                // these objects.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Clear state của proxy cũ (nếu có).
                    if (ProxyManager.CurrentSystemProxyItem != null)
                    {
                        // The previous row is matched by its Proxy string, not by reference, since
                        // the manager item and the grid row can be different objects.
                        var oldP = ProxyItems.FirstOrDefault(p => p.Proxy == ProxyManager.CurrentSystemProxyItem.Proxy);
                        if (oldP != null)
                        {
                            // The old row falls back to "Only Port" while it still has a real
                            // forward port, otherwise to "Free". For example, ForwardPort "10001"
                            // gives "Only Port", and "N/A" or empty gives "Free".
                            oldP.State = !string.IsNullOrEmpty(oldP.ForwardPort) && oldP.ForwardPort != "N/A"
                                ? "Only Port" : "Free";
                            oldP.IsUsed = false;
                        }
                        _forwardedProxyStates.Remove(ProxyManager.CurrentSystemProxyItem.Proxy);
                    }

                    // Only one system-wide slot stays set: the TUN item. The credential and HTTP
                    // slots are cleared so the other screens read no active mode.
                    ProxyManager.CurrentSystemProxyItem = proxy;
                    ProxyManager.CurrentSystemProxyCredential = null;
                    ProxyManager.CurrentSystemProxy = null;
                    IsSystemProxyEnabled = true;
                    proxy.IsSystemProxyEnabled = true;
                    proxy.IsUsed = true;
                    proxy.State = "ALL PC";

                    // A matching row found under "SOCKS5" is marked the same way, so both listings
                    // show the proxy as taken.
                    var realSocksProxy = FindProxyInGrid(proxy, "SOCKS5");
                    if (realSocksProxy != null)
                    {
                        realSocksProxy.State = "ALL PC";
                        realSocksProxy.IsUsed = true;
                    }
                    OnPropertyChanged("Proxies");
                    // Other screens subscribed to ProxyUpdatedMessage refresh their own views from
                    // this notification.
                    WeakReferenceMessenger.Default.Send(new ProxyScreenViewModel.ProxyUpdatedMessage());
                });

                // Lấy IP gốc (đơn giản hóa lấy loopback nếu không có)
                var localIp = Dns.GetHostAddresses(Dns.GetHostName())
                    .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    ?.ToString() ?? "127.0.0.1";
                await ShowMessageAsync($"Đã bật Fake All PC (TUN).\nIP gốc: {localIp}\nQua proxy: {proxy.Ip}:{proxy.Port} ({proto.ToUpper()})", "Thông báo", MessageBoxImage.None);
                // Fire-and-forget telemetry: its exceptions are swallowed inside the task and
                // never reach this method or the user.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var analytics = new AnalyticsService();
                        var clientId = AnalyticsService.GetClientId();
                        var event_params = new Dictionary<string, object>
                        {
                            { "event_category", "Turn On Fake IP All PC" },
                            { "event_label", "ForwardSystem" },
                            { "proxy_id", proxy.Proxy },
                            { "proxy_ip", proxy.Ip },
                            { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                        };
                        await analytics.SendEventAsync(clientId, "Turn_On_Fake_IP_All_PC", event_params);

                        // The second analytics call needs string values, so each value is
                        // converted with ToString; a null value stays null.
                        Microsoft.AppCenter.Analytics.Analytics.TrackEvent(
                            "Turn_On_Fake_IP_All_PC",
                            event_params.ToDictionary(k => k.Key, v => v.Value?.ToString())
                        );
                    }
                    catch
                    {
                        // ignore
                    }
                });
                // === Save to session ===
                SaveProxyListToSession();
            }
            catch (Exception ex)
            {
                // The exception detail is not shown; the user only sees a generic prompt to check
                // the proxy.
                await ShowMessageAsync("Lỗi vui lòng kiểm tra lại proxy!", "Thông báo", MessageBoxImage.None);
            }
            finally
            {
                _forwardSystemLock.Release();
            }
        }

        /// <summary>
        /// Teardown Fake All PC flow: stop the TUN client,
        /// then restore the current proxy row to a neutral state.
        /// </summary>
        public async Task DisableForwardSystem_NoLoginAsync(string type)
        {
            // Unlike ForwardSystemConnection, this method takes no lock. Errors are caught here
            // and shown with the exception message.
            try
            {
                var currentProxy = ProxyManager.CurrentSystemProxyItem;
                if (currentProxy == null)
                {
                    // This box is shown directly, without an owner window or the dispatcher. It
                    // blocks the calling thread until dismissed.
                    MessageBox.Show("Không có proxy hệ thống nào đang hoạt động!");
                    return;
                }

                var parts = (currentProxy.Proxy ?? string.Empty).Split(':');
                var ip = parts.Length > 0 ? parts[0] : "unknown";
                var port = parts.Length > 1 ? parts[1] : string.Empty;

                var exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SelectedDomain.Name + ".exe");
                // The client is built from the same executable path as in ForwardSystemConnection,
                // so both calls target the same program.
                var client = new ZingFakePcClient(exePath);
                bool stopped = false;
                await ShowProgressAsync("Đang tắt Fake All PC (TUN)...", async () =>
                {
                    // The result only changes the wording of the final message. A false stop still
                    // clears all the state below.
                    stopped = await client.StopAsync(killTun: true);
                });

                // The row is reset only when a grid row matches; the manager state always is.
                var realProxyingItem = ProxyItems.FirstOrDefault(p => p.Proxy == currentProxy.Proxy);
                if (realProxyingItem != null)
                {
                    // This uses the same fallback rule as when enabling: a real forward port means
                    // "Only Port", anything else means "Free".
                    var newState = !string.IsNullOrEmpty(realProxyingItem.ForwardPort) && realProxyingItem.ForwardPort != "N/A"
                        ? "Only Port"
                        : "Free";
                    realProxyingItem.State = newState;
                    realProxyingItem.IsUsed = false;
                    if (!string.IsNullOrEmpty(currentProxy.Proxy))
                    {
                        // The entry is removed and then re-added under the same key a few lines
                        // down. The net effect is that _forwardedProxyStates ends up holding
                        // (newState, newState) for this proxy.
                        _forwardedProxyStates.Remove(currentProxy.Proxy);
                    }
                    // currentProxy can be a different object from the grid row. Both are updated
                    // so either one reads correctly.
                    currentProxy.IsSystemProxyEnabled = false;
                    currentProxy.State = newState;
                    _forwardedProxyStates[realProxyingItem.Proxy] = (newState, newState);
                }
                // The manager slot and the view-model flag are cleared even when no grid row
                // matched.
                ProxyManager.CurrentSystemProxyItem = null;
                IsSystemProxyEnabled = false;

                OnPropertyChanged("Proxies");
                WeakReferenceMessenger.Default.Send(new ProxyScreenViewModel.ProxyUpdatedMessage());

                SaveProxyListToSession();

                MessageBox.Show($"Đã tắt Fake All PC{(stopped ? "" : " (fallback)")}. Mạng hệ thống đã khôi phục.\nProxy: {ip}{(string.IsNullOrEmpty(port) ? "" : ":" + port)}");
                // The disable type passed by the caller is recorded as disable_type. Failures
                // inside this task are swallowed.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var analytics = new AnalyticsService();
                        var clientId = AnalyticsService.GetClientId();
                        var event_params = new Dictionary<string, object>
                        {
                            { "event_category",  "Turn Off Fake All PC" },
                            { "event_label",     "DisableForwardSystem" },
                            { "proxy_id",        currentProxy?.Proxy ?? "unknown" },
                            { "proxy_ip",        ip },
                            { "disable_type",    type },
                            { "user_id",         AnalyticsService.GetUserId() ?? "unknown" }
                        };

                        await analytics.SendEventAsync(clientId, "Turn_Off_Fake_All_PC", event_params);

                        // A separate string-valued dictionary is built for the second analytics
                        // call. Its keys and values mirror event_params.
                        var appCenterParams = new Dictionary<string, string>
                        {
                            {"event_category","Turn Off Fake All PC"},
                            {"event_label","DisableForwardSystem"},
                            {"proxy_id",currentProxy?.Proxy??"unknown"},
                            {"proxy_ip",ip},
                            {"disable_type",type},
                            {"user_id",AnalyticsService.GetUserId()??"unknown"}
                        };
                        Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Turn_Off_Fake_All_PC", appCenterParams);
                    }
                    catch { }
                });
            }
            catch (Exception ex)
            {
                await ShowMessageAsync("Lỗi khi tắt Fake All PC: " + ex.Message, "Thông báo", MessageBoxImage.None);
            }
        }

        /// <summary>
        /// Async void wrapper for callers that cannot await. Completion and errors are handled
        /// inside DisableForwardSystem_NoLoginAsync.
        /// </summary>
        public async void DisableForwardSystem(string type)
        {
            await DisableForwardSystem_NoLoginAsync(type);
        }

        /// <summary>
        /// Runs an async action on the application's dispatcher, or on the current thread's
        /// dispatcher when there is no Application. InvokeAsync yields a Task&lt;Task&gt;, and
        /// Unwrap makes the returned task finish only when the inner async work finishes, not when
        /// it merely starts.
        /// </summary>
        private Task UIAsync(Func<Task> action) =>
            (Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher)
                .InvokeAsync(action)
                .Task.Unwrap();

        /// <summary>
        /// The progress window is shown before the worker starts and closed in finally. The window
        /// therefore disappears on both success and failure, and the worker's exception still
        /// reaches the awaiting caller. The worker itself runs on the UI thread, so its awaits free
        /// the dispatcher but its synchronous parts block it.
        /// </summary>
        private Task ShowProgressAsync(string title, Func<Task> worker)
        {
            return UIAsync(async () =>
            {
                var progress = new ProgressWindow(title);
                // The progress window is passed as the candidate, so it is never made its own
                // owner.
                var owner = GetOwnerWindow(progress);
                if (owner != null) progress.Owner = owner;
                progress.Show();
                try
                {
                    await worker();
                }
                finally
                {
                    progress.Close();
                }
            });
        }

        /// <summary>
        /// The owner is searched in order: _currentWindow, then the active window, then MainWindow.
        /// The first non-null one is used.
        /// </summary>
        private Window GetOwnerWindow(Window candidate = null)
        {
            var owner = _currentWindow
                        ?? Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                        ?? Application.Current?.MainWindow;
            // Returns null when the chosen owner is the candidate itself, because a WPF window
            // cannot own itself; setting Owner to itself throws.
            if (owner != null && owner == candidate) return null;
            return owner;
        }

        /// <summary>
        /// The box is shown on the dispatcher, owned by GetOwnerWindow's result when there is one,
        /// so it stays on top of that window. Since MessageBox.Show is modal, the returned task
        /// completes only after the user closes it.
        /// </summary>
        private Task ShowMessageAsync(string text, string caption = "Thông báo", MessageBoxImage icon = MessageBoxImage.None)
        {
            return UIAsync(() =>
            {
                var owner = GetOwnerWindow();
                if (owner != null)
                    MessageBox.Show(owner, text, caption, MessageBoxButton.OK, icon);
                else
                    MessageBox.Show(text, caption, MessageBoxButton.OK, icon);
                return Task.CompletedTask;
            });
        }

        private void RestartWithAdminRights(string methodName)
        {
            // UseShellExecute with the "runas" verb makes Windows prompt for elevation. The new
            // instance receives "--method <methodName>" on its command line.
            var info = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = Process.GetCurrentProcess().MainModule.FileName,
                Arguments = "--method " + methodName,
                Verb = "runas"
            };
            try
            {
                Process.Start(info);
                // Exit is reached only if Process.Start returned, so the current instance ends
                // only after the elevated one was launched.
                Environment.Exit(0);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Win32Exception is what Process.Start throws when the elevation prompt is
                // declined. In that case the current process keeps running.
                MessageBox.Show("Quyền quản trị bị từ chối. Vui lòng chấp nhận để tiếp tục.");
            }
        }

        private void ExecuteProcessSafely(string fileName, string arguments)
        {
            try
            {
                using var process = new Process();
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = arguments;
                // With UseShellExecute true, both redirect flags must stay false, because output
                // redirection requires UseShellExecute to be false. The window is hidden through
                // WindowStyle.
                process.StartInfo.UseShellExecute = true;  // Sử dụng shell execute
                process.StartInfo.CreateNoWindow = true;   // Ẩn cửa sổ
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardError = false;
                process.StartInfo.RedirectStandardOutput = false;

                process.Start();

                // Đặt timeout cho process để không bị treo
                if (!process.WaitForExit(3000)) // timeout sau 3 giây
                {
                    try
                    {
                        process.Kill();
                    }
                    catch { }
                }
            }
            catch (Exception)
            {

            }
        }

        // Thêm phương thức cấu hình proxy cho Chrome
        private void SetupChromeProxy(string proxyServer, string proxyType = "http")
        {
            try
            {
                // Thêm cài đặt proxy cho Chrome
                string chromeAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // This is the per-user Default profile under LocalApplicationData. For example, it
                // resolves to ...\Google\Chrome\User Data\Default\Preferences.
                string chromeUserDataPath = Path.Combine(chromeAppDataPath, "Google", "Chrome", "User Data", "Default");
                string preferencesPath = Path.Combine(chromeUserDataPath, "Preferences");

                // Tạo thư mục nếu chưa tồn tại
                string preferencesDir = Path.GetDirectoryName(preferencesPath);
                if (!Directory.Exists(preferencesDir))
                {
                    // The folder is created when missing, but the Preferences file is only edited
                    // when it already exists. A new folder therefore gets no file from this
                    // method.
                    Directory.CreateDirectory(preferencesDir);
                }

                // Cập nhật file cấu hình nếu đã tồn tại
                if (File.Exists(preferencesPath))
                {
                    string jsonContent = File.ReadAllText(preferencesPath);
                    var prefsObj = JObject.Parse(jsonContent);
                    // proxyServer is spliced into JSON text here, so it must not contain
                    // characters that need JSON escaping. A parse failure lands in the outer catch
                    // and nothing is written.
                    if (!prefsObj.ContainsKey("proxy"))
                    {
                        // Sửa cách tạo JObject mới
                        if (proxyType.ToLower() == "socks5")
                        {
                            prefsObj["proxy"] = JObject.Parse(@"{
                        ""mode"": ""fixed_servers"",
                        ""server"": ""socks5://" + proxyServer + @""",
                        ""bypass_list"": ""localhost;127.0.0.1""
                    }");
                        }
                        else
                        {
                            prefsObj["proxy"] = JObject.Parse(@"{
                        ""mode"": ""fixed_servers"",
                        ""server"": """ + proxyServer + @""",
                        ""bypass_list"": ""localhost;127.0.0.1""
                    }");
                        }
                    }
                    else
                    {
                        // Update existing proxy settings
                        prefsObj["proxy"]["mode"] = "fixed_servers";
                        // When a proxy entry already exists, only mode, server and bypass_list are
                        // overwritten. Other keys inside it are kept.
                        if (proxyType.ToLower() == "socks5")
                        {
                            prefsObj["proxy"]["server"] = "socks5://" + proxyServer;
                        }
                        else
                        {
                            prefsObj["proxy"]["server"] = proxyServer;
                        }
                        prefsObj["proxy"]["bypass_list"] = "localhost;127.0.0.1";
                    }
                    // The whole object is written back indented, replacing the file's previous
                    // formatting.
                    File.WriteAllText(preferencesPath, prefsObj.ToString(Formatting.Indented));
                }

                // Cũng cấu hình cho Chrome Portable hoặc custom installations
                try
                {
                    // The second target is master_preferences under the ProgramFilesX86 Chrome
                    // application folder. Its own try block means a failure here cannot undo the
                    // Preferences write above.
                    string chromeProfilePath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                        "Google", "Chrome", "Application", "master_preferences"
                    );

                    if (File.Exists(chromeProfilePath))
                    {
                        string jsonContent = File.ReadAllText(chromeProfilePath);

                        // Sử dụng Json.Net để parse và chỉnh sửa
                        var prefsObj = JObject.Parse(jsonContent);
                        // Unlike the per-user file, this file is changed only when it has no proxy
                        // key yet. An existing proxy entry there is left untouched.
                        if (!prefsObj.ContainsKey("proxy"))
                        {
                            // Sửa cách tạo JObject mới
                            if (proxyType.ToLower() == "socks5")
                            {
                                prefsObj["proxy"] = JObject.Parse(@"{
                            ""mode"": ""fixed_servers"",
                            ""server"": ""socks5://" + proxyServer + @""",
                            ""bypass_list"": ""localhost;127.0.0.1""
                        }");
                            }
                            else
                            {
                                prefsObj["proxy"] = JObject.Parse(@"{
                            ""mode"": ""fixed_servers"",
                            ""server"": """ + proxyServer + @""",
                            ""bypass_list"": ""localhost;127.0.0.1""
                        }");
                            }
                            File.WriteAllText(chromeProfilePath, prefsObj.ToString(Formatting.Indented));
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
            catch (Exception)
            {

            }
        }

        // Cấu hình proxy cho Firefox
        private void SetupFirefoxProxy(string proxyAddress, string proxyPort, string username, string password, string proxyType = "http")
        {
            try
            {
                string profilesDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Mozilla", "Firefox", "Profiles"
                );

                if (Directory.Exists(profilesDir))
                {
                    // Every folder under Profiles is treated as a profile, and each one's user.js
                    // is replaced.
                    string[] profileDirs = Directory.GetDirectories(profilesDir);

                    foreach (string profileDir in profileDirs)
                    {
                        string userPrefsPath = Path.Combine(profileDir, "user.js");

                        // Tạo cấu hình proxy cho Firefox
                        var proxyConfig = new StringBuilder();
                        proxyConfig.AppendLine("user_pref(\"network.proxy.type\", 1);");

                        // For socks5, the SOCKS host and port are set and the HTTP, SSL and FTP
                        // entries are blanked with port 0. Remote DNS is turned on, and
                        // share_proxy_settings is false so the HTTP fields are not copied from
                        // SOCKS.
                        if (proxyType.ToLower() == "socks5")
                        {
                            proxyConfig.AppendLine($"user_pref(\"network.proxy.socks\", \"{proxyAddress}\");");
                            // proxyPort is written unquoted as a number literal, so it must be a
                            // plain numeric string such as "1080".
                            proxyConfig.AppendLine($"user_pref(\"network.proxy.socks_port\", {proxyPort});");
                            proxyConfig.AppendLine("user_pref(\"network.proxy.socks_version\", 5);");
                            proxyConfig.AppendLine("user_pref(\"network.proxy.socks_remote_dns\", true);");
                            proxyConfig.AppendLine("user_pref(\"network.proxy.share_proxy_settings\", false);");
                            proxyConfig.AppendLine("user_pref(\"network.proxy.http\", \"\");");
                            proxyConfig.AppendLine("user_pref(\"network.proxy.http_port\", 0);");
                            proxyConfig.AppendLine("user_pref(\"network.proxy.ssl\", \"\");");
                            proxyConfig.AppendLine("user_pref(\"network.proxy.ssl_port\", 0);");
                            proxyConfig.AppendLine("user_pref(\"network.proxy.ftp\", \"\");");
                            proxyConfig.AppendLine("user_pref(\"network.proxy.ftp_port\", 0);");
                        }
                        else
                        {
                            // Cấu hình HTTP proxy
                            proxyConfig.AppendLine($"user_pref(\"network.proxy.http\", \"{proxyAddress}\");");
                            proxyConfig.AppendLine($"user_pref(\"network.proxy.http_port\", {proxyPort});");
                            proxyConfig.AppendLine($"user_pref(\"network.proxy.ssl\", \"{proxyAddress}\");");
                            proxyConfig.AppendLine($"user_pref(\"network.proxy.ssl_port\", {proxyPort});");
                            proxyConfig.AppendLine($"user_pref(\"network.proxy.ftp\", \"{proxyAddress}\");");
                            proxyConfig.AppendLine($"user_pref(\"network.proxy.ftp_port\", {proxyPort});");
                            proxyConfig.AppendLine("user_pref(\"network.proxy.share_proxy_settings\", true);");
                            proxyConfig.AppendLine("user_pref(\"network.proxy.socks\", \"\");");
                            proxyConfig.AppendLine("user_pref(\"network.proxy.socks_port\", 0);");
                        }

                        // Cấu hình chung
                        proxyConfig.AppendLine("user_pref(\"network.proxy.no_proxies_on\", \"localhost, 127.0.0.1\");");

                        // Thêm username và password nếu có
                        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                        {
                            if (proxyType.ToLower() == "socks5")
                            {
                                proxyConfig.AppendLine($"user_pref(\"network.proxy.socks_username\", \"{username}\");");
                                proxyConfig.AppendLine($"user_pref(\"network.proxy.socks_password\", \"{password}\");");
                            }
                            else
                            {
                                proxyConfig.AppendLine($"user_pref(\"network.proxy.http_username\", \"{username}\");");
                                proxyConfig.AppendLine($"user_pref(\"network.proxy.http_password\", \"{password}\");");
                            }
                            proxyConfig.AppendLine("user_pref(\"signon.autologin.proxy\", true);");
                        }

                        // Ghi vào file user.js (tạo mới hoặc ghi đè)
                        File.WriteAllText(userPrefsPath, proxyConfig.ToString());
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        // Cập nhật function ClearSystemProxy để sử dụng ProxyManager
        public async void ClearSystemProxy()
        {
            // Being async void, this cannot be awaited; its errors are shown in a message box from
            // the catch.
            try
            {
                // The batch resets the WinHTTP proxy and turns off the per-user proxy settings
                // under HKCU Internet Settings. ProxyEnable is set to 0 and AutoDetect to 1, and
                // the stored server, PAC URL and proxy credentials are deleted. setx blanks the
                // user-level proxy variables, then DNS is flushed and group policy refreshed.
                string[] commands = {
            "netsh winhttp reset proxy",
            "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyServer /f",
            "reg add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyEnable /t REG_DWORD /d 0 /f",
            "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v AutoConfigURL /f",
            "reg add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v AutoDetect /t REG_DWORD /d 1 /f",
            "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyUser /f",
            "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyPass /f",
            "setx HTTP_PROXY \"\"",
            "setx HTTPS_PROXY \"\"",
            "setx http_proxy \"\"",
            "setx https_proxy \"\"",
            "setx ALL_PROXY \"\"",
            "ipconfig /flushdns",
            "gpupdate /force"
        };

                // A fixed file name in the temp folder is used, so the batch is overwritten on
                // every call and removed after it runs.
                string tempBatchFile = Path.Combine(Path.GetTempPath(), "ClearProxyCommands.bat");
                File.WriteAllLines(tempBatchFile, commands);

                // The commands run as one batch through another view model's helper. The file is
                // deleted once that call returns.
                await ManageRotationResidentalDetaildViewModel.ExecuteProcessSafelyAsync(tempBatchFile, "");

                if (File.Exists(tempBatchFile))
                {
                    File.Delete(tempBatchFile);
                }

                // Clean up additional proxy configurations
                await Task.Run(() =>
                {
                    // Clear environment variables
                    Environment.SetEnvironmentVariable("HTTP_PROXY", null, EnvironmentVariableTarget.Process);
                    Environment.SetEnvironmentVariable("HTTPS_PROXY", null, EnvironmentVariableTarget.Process);
                    Environment.SetEnvironmentVariable("http_proxy", null, EnvironmentVariableTarget.Process);
                    Environment.SetEnvironmentVariable("https_proxy", null, EnvironmentVariableTarget.Process);
                    Environment.SetEnvironmentVariable("ALL_PROXY", null, EnvironmentVariableTarget.Process);

                    // Remove proxy settings files in user profiles
                    string[] userProfilePaths = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "_curlrc"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "proxy.pac")
            };

                    foreach (string filePath in userProfilePaths)
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                    }

                    // Reset Firefox settings
                    ManageRoationResidentalProxyViewModel.ResetFirefoxProxy();

                    // Reset Chrome settings
                    ManageRoationResidentalProxyViewModel.ResetChromeProxy();
                });

                IsSystemProxyEnabled = false;
                // The flag and the HTTP system-proxy slot are cleared only after every cleanup
                // step succeeded. An exception leaves them as they were.
                ProxyManager.CurrentSystemProxy = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi xóa cài đặt proxy hệ thống: " + ex.Message);
            }
        }

        // Giúp phương thức mới khôi phục lại cài đặt mạng hoàn chỉnh
        private async Task ResetSystemNetworkSettings()
        {
            try
            {
                // This list holds the same proxy-clearing commands as ClearSystemProxy plus
                // network resets. The extra steps clear the ARP cache, release and renew DHCP
                // leases, and restart the DNS client service.
                string[] networkCommands = {
            "netsh winhttp reset proxy",
            "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyServer /f",
            "reg add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyEnable /t REG_DWORD /d 0 /f",
            "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v AutoConfigURL /f",
            "reg add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v AutoDetect /t REG_DWORD /d 1 /f",
            "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyUser /f",
            "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyPass /f",
            "setx HTTP_PROXY \"\"",
            "setx HTTPS_PROXY \"\"",
            "setx http_proxy \"\"",
            "setx https_proxy \"\"",
            "setx ALL_PROXY \"\"",
            "netsh interface ip delete arpcache",
            "ipconfig /release",
            "ipconfig /renew",
            "ipconfig /flushdns",
            "net stop dnscache",
            "net start dnscache",
            "gpupdate /force"
        };

                // Runs as its own batch under a separate fixed temp name, deleted after it runs.
                string tempBatchFile = Path.Combine(Path.GetTempPath(), "ResetNetworkCommands.bat");
                File.WriteAllLines(tempBatchFile, networkCommands);

                await ManageRotationResidentalDetaildViewModel.ExecuteProcessSafelyAsync(tempBatchFile, "");

                if (File.Exists(tempBatchFile))
                {
                    File.Delete(tempBatchFile);
                }

                // Clean up additional proxy configurations
                await Task.Run(() =>
                {
                    // Clear environment variables
                    Environment.SetEnvironmentVariable("HTTP_PROXY", null, EnvironmentVariableTarget.Process);
                    Environment.SetEnvironmentVariable("HTTPS_PROXY", null, EnvironmentVariableTarget.Process);
                    Environment.SetEnvironmentVariable("http_proxy", null, EnvironmentVariableTarget.Process);
                    Environment.SetEnvironmentVariable("https_proxy", null, EnvironmentVariableTarget.Process);
                    Environment.SetEnvironmentVariable("ALL_PROXY", null, EnvironmentVariableTarget.Process);

                    // Remove proxy settings files in user profiles
                    string[] userProfilePaths = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "_curlrc"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "proxy.pac")
            };

                    foreach (string filePath in userProfilePaths)
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                    }

                    // Reset browsers
                    ManageRoationResidentalProxyViewModel.ResetFirefoxProxy();
                    ManageRoationResidentalProxyViewModel.ResetChromeProxy();
                });

                // Sets the field _isSystemProxyEnabled directly, not the IsSystemProxyEnabled
                // property that ClearSystemProxy sets. ProxyManager.CurrentSystemProxy is left
                // untouched.
                _isSystemProxyEnabled = false;
            }
            catch (Exception ex)
            {
                // Unlike ClearSystemProxy, failures are not shown here. They are rethrown with a
                // prefixed message and the original exception as inner, so the caller must handle
                // them.
                throw new Exception("Lỗi khi khôi phục cài đặt mạng: " + ex.Message, ex);
            }
        }
    }
}
