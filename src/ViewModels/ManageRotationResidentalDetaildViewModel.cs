/*
 * Routes the whole PC's traffic through a selected residential proxy credential by starting a
 * helper executable through ZingFakePcClient, and later stops it, with helpers for
 * dispatcher-bound dialogs, elevation, browser proxy files and a batch-based proxy reset.
 * ForwardSystemConnection runs under _forwardSystemLock. It turns off whichever of the three
 * ProxyManager slots is filled, validates the proxy, requires admin rights, starts the client,
 * then records the credential in ProxyManager and CredentialsList and broadcasts
 * ProxyUpdatedMessage. DisableForwardSystem undoes that for the first filled slot.
 * ClearSystemProxy and ResetSystemNetworkSettings write a batch file, run it through
 * ExecuteProcessSafelyAsync, then clear process variables and config files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Text;
using Microsoft.AppCenter.Analytics;
using ObsaVan.Models;
using ObsaVan.Services;
using CommunityToolkit.Mvvm.Messaging;
using static ObsaVan.ViewModels.ManageRoationResidentalProxyViewModel;

namespace ObsaVan.ViewModels;

public partial class ManageRotationResidentalDetaildViewModel : INotifyPropertyChanged, IProxyViewModel
{
    public async Task ForwardSystemConnection(ManageRoationResidentalProxyModel.ProxyCredential proxy)
    {
        // The semaphore makes concurrent activations wait, so one call's teardown and start cannot
        // interleave with another's. Every early return below still reaches the finally that
        // releases it.
        await _forwardSystemLock.WaitAsync();
        try
        {
            // A null proxy only shows a message. Nothing is torn down and the lock is still
            // released by the finally block.
            if (proxy is null)
            {
                await ShowMessageAsync("Vui lòng chọn proxy trước!", "Thông báo");
                return;
            }

            // Lưu lại proxy cũ (nếu có) trước khi cập nhật proxy mới
            var currentMainProxy = ProxyManager.CurrentSystemProxy;
            // The trailing letters tell the three slots apart: CurrentSystemProxy,
            // CurrentSystemProxyCredential and CurrentSystemProxyItem each hold one kind of active proxy,
            // and whichever is set is turned off before the new one starts.
            var oldProxy = ProxyManager.CurrentSystemProxyCredential;
            var oldItem = ProxyManager.CurrentSystemProxyItem;

            // A credential already forwarded from this screen is turned off through the view model
            // from GetSharedViewModel. The 300 ms pause gives the reset time to settle before the
            // next step.
            if (oldProxy != null)
            {
                var viewModel = GetSharedViewModel();
                await viewModel.DisableForwardSystemAsync();
                await Task.Delay(300); // Đợi reset hoàn tất
            }
            // A proxy from the general list is turned off through a fresh ProxyScreenViewModel of
            // type AllProxy, again followed by a 300 ms pause.
            if (currentMainProxy is not null)
            {
                var viewModel = new ProxyScreenViewModel(Enum.ProxyType.AllProxy);
                await viewModel.DisableForwardSystemAsync();
                await Task.Delay(300); // Wait for settings to apply
            }
            // The NoLogin slot is turned off through a fresh NoLoginViewModel, and unlike the two
            // branches above it has no pause afterwards. All three checks are independent, so more
            // than one disable can run.
            if (oldItem is not null)
            {
                var viewModel = new NoLoginViewModel();
                await viewModel.DisableForwardSystemAsync();

            }

            // Ping and real IP are checked only when missing, so values cached on the credential
            // from an earlier check are reused.
            if (proxy.Ping == null)
            {
                await CheckProxyPing(proxy, "check");
            }

            if (string.IsNullOrEmpty(proxy.RealIp))
            {
                await CheckRealIp(proxy);
            }

            // "N/A" counts as a failed check. Validation runs before the admin check, so the user
            // is not asked to elevate for a proxy that cannot be used.
            if (proxy.Ping == null || proxy.Ping == "N/A" || string.IsNullOrEmpty(proxy.RealIp) || proxy.RealIp == "N/A")
            {
                await ShowMessageAsync("Vui lòng kiểm tra lại proxy (Ping/Real IP không có).", "Thông báo");
                return;
            }


            // Without admin rights the app relaunches itself elevated with "--method
            // ForwardSystem". If elevation succeeds the process exits inside
            // RestartWithAdminRights; if it is declined, a message is shown and this call simply
            // returns.
            if (!IsRunningAsAdmin())
            {
                RestartWithAdminRights("ForwardSystem");
                return;
            }

            // Parse FullCredential to get components
            var credentialParts = proxy.FullCredential?.Split(':') ?? Array.Empty<string>();

            if (credentialParts.Length < 2)
            {
                await ShowMessageAsync("FullCredential không hợp lệ!", "Thông báo");
                return;
            }

            var ip = credentialParts[0];
            var port = credentialParts[1];

            // Get optional user/pass from credential if available
            var user = credentialParts.Length > 2 ? credentialParts[2] : string.Empty;
            var pass = credentialParts.Length > 3 ? string.Join(":", credentialParts.Skip(3)) : string.Empty;

            // Fallback to view-model credentials if not provided
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
            {
                // If either part is missing from the credential, both are replaced by the view
                // model's Username and Password, and both of those must be non-blank or the call
                // aborts.
                if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
                {
                    await ShowMessageAsync("Vui lòng nhập tên người dùng và mật khẩu proxy!", "Thông báo");
                    return;
                }
                user = Username;
                pass = Password;
            }

            // Fake PC chỉ hỗ trợ HTTP proto
            var proto = "http";

            // Build proxySpec for fake PC
            var proxySpec = string.IsNullOrWhiteSpace(user) ? $"{ip}:{port}" : $"{ip}:{port}:{user}:{pass}";

            // Convert tên method để khớp exe của fake PC
            var displayName = SelectedDomain.Name;

            // Gọi dịch vụ fake PC
            var exeFullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, displayName + ".exe");
            // The executable path is the app's base directory plus SelectedDomain.Name plus
            // ".exe", so the helper that runs depends on the currently selected domain.
            var client = new ZingFakePcClient(exeFullPath);

            // The progress window stays open while StartAsync runs. A false result becomes an
            // InvalidOperationException, which skips the state update below and lands in the outer
            // catch with a generic error.
            await ShowProgressAsync($"Đang bật Fake All PC (HTTP)…", async () =>
            {
                // The proxy spec carries credentials only when a user name is present; otherwise
                // it is just ip:port.
                var ok = await client.StartAsync(proto, proxySpec, enableDashboard: true);

                if (!ok)
                    throw new InvalidOperationException("Không khởi chạy được Fake All PC.");
            });

            // Cập nhật state như logic cũ
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Setting CurrentSystemProxyCredential and clearing CurrentSystemProxy keeps only one
                // active slot filled, which DisableForwardSystem relies on when it picks what to
                // turn off.
                ProxyManager.CurrentSystemProxyCredential = proxy;
                ProxyManager.CurrentSystemProxy = null;
                // These assignments run inside the dispatcher callback because they raise change
                // notifications for bound UI.
                IsSystemProxyEnabled = true;
                proxy.IsUsed = true;
                proxy.State = "ALL PC";
                // Entries are matched by FullCredential text rather than by reference. An equal
                // entry already in the list is marked "ALL PC" too; otherwise this instance is
                // appended, so the list holds no duplicate credential.
                var existingProxy = CredentialsList.FirstOrDefault(p => p.FullCredential == proxy.FullCredential);
                if (existingProxy != null)
                {
                    existingProxy.State = "ALL PC";
                    existingProxy.IsUsed = true;

                }
                else
                {
                    CredentialsList.Add(proxy);
                }
                // Other screens listen for ProxyUpdatedMessage, and the Proxies notification
                // refreshes this view's own bindings.
                OnPropertyChanged(nameof(Proxies));
                WeakReferenceMessenger.Default.Send(new ProxyScreenViewModel.ProxyUpdatedMessage());
            });


            // Lấy IP gốc của máy để hiển thị
            string ipAddress = Dns.GetHostAddresses(Dns.GetHostName())
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString()
                    ?? "127.0.0.1";
            await ShowMessageAsync(
                $"Đã bật Fake All PC (HTTP).\n" +
                $"IP gốc: {ipAddress}\n" +
                $"Qua proxy: {ip}:{port} (HTTP)",
                "Thông báo");


            // Ghi log/analytics
            _ = Task.Run(async () =>
            {
                // The analytics task is fire-and-forget. The empty catch keeps a failed send from
                // surfacing as an unobserved error or reaching the user.
                try
                {
                    var analytics = new AnalyticsService();
                    var clientId = AnalyticsService.GetClientId();
                    // Only the proxy id and host go into the event; the user name and password are
                    // not included.
                    var logData = new Dictionary<string, object>
                    {
                        { "event_category", "Turn On Fake IP All PC" },
                        { "event_label", "ForwardSystem" },
                        { "proxy_id", proxy.UId },
                        { "proxy_ip", ip },
                        { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                    };
                    // The same event goes to AnalyticsService and to App Center. App Center takes
                    // string values, so each value is converted with ToString and nulls stay null.
                    await analytics.SendEventAsync(clientId, "Turn_On_Fake_IP_All_PC", logData);
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent(
                        "Turn_On_Fake_IP_All_PC",
                        logData.ToDictionary(k => k.Key, v => v.Value?.ToString())
                    );
                }
                catch { }
            });
        }
        catch (Exception ex)
        {
            // Any failure after the lock is taken, including a failed StartAsync or a dispatcher
            // error, ends here with one generic message.
            await ShowMessageAsync("Lỗi xin vui lòng kiểm tra lại proxy", "Thông báo");
        }
        finally
        {
            // Release is in the finally block so the lock is freed on every path, including early
            // returns.
            _forwardSystemLock.Release();
        }
    }


    /// <summary>
    /// Runs the action on the application's dispatcher, or on the current thread's dispatcher when
    /// no Application exists. InvokeAsync yields a DispatcherOperation&lt;Task&gt;, and Unwrap
    /// makes the returned task complete only when the async body finishes, not when it first
    /// yields.
    /// </summary>
    private Task UIAsync(Func<Task> action)
        => (Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher)
            .InvokeAsync(action).Task.Unwrap();
    /// <summary>
    /// The progress window is modeless and the worker is awaited on the UI thread's context. The
    /// finally closes the window even when the worker throws, and the exception then flows back to
    /// the caller.
    /// </summary>
    private Task ShowProgressAsync(string title, Func<Task> worker)
    => UIAsync(async () =>
    {
        var progress = new ObsaVan.Views.ProgressWindow(title);
        // The new window is passed as the candidate so it is never chosen as its own owner, which
        // WPF rejects.
        var owner = GetOwnerWindow(progress);
        if (owner != null) progress.Owner = owner;
        progress.Show();
        try { await worker(); }
        finally { progress.Close(); }
    });

    /// <summary>
    /// The owner is chosen in order: _currentWindow, then the first active window, then MainWindow.
    /// The result is null when it would be the candidate itself.
    /// </summary>
    private Window GetOwnerWindow(Window candidate = null)
    {
        var owner = _currentWindow
                    ?? Application.Current?.Windows?.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current?.MainWindow;

        return (owner != null && owner == candidate) ? null : owner;
    }
    /// <summary>
    /// The MessageBox is modal and shown on the dispatcher, owned by a window when one is found.
    /// The returned task completes only after the user closes the box.
    /// </summary>
    private Task ShowMessageAsync(string text, string caption = "Thông báo", MessageBoxImage icon = MessageBoxImage.None)
        => UIAsync(() =>
        {
            var owner = GetOwnerWindow();
            if (owner != null) MessageBox.Show(owner, text, caption, MessageBoxButton.OK, icon);
            else MessageBox.Show(text, caption, MessageBoxButton.OK, icon);
            return Task.CompletedTask;
        });
    /// <summary>
    /// An elevation check comes first. Without admin rights the app relaunches with "--method
    /// DisableForwardSystem" and this call returns without touching any state.
    /// </summary>
    public async Task DisableForwardSystem(string type)
    {

        if (!IsRunningAsAdmin())
        {
            RestartWithAdminRights("DisableForwardSystem");
            return;
        }

        // These defaults are what analytics reports when no slot is filled, and in the NoLogin
        // branch, which does not set them.
        string proxyId = "unknown", proxyInfo = "unknown";

        // Only the first filled slot is handled, in the order CurrentSystemProxy,
        // CurrentSystemProxyCredential, CurrentSystemProxyItem; the UI reset below runs in every case, even
        // if all are empty.
        if (ProxyManager.CurrentSystemProxy != null)
        {
            var proxy = ProxyManager.CurrentSystemProxy;

            // The stop goes to the executable named after the currently selected domain, built the
            // same way as in ForwardSystemConnection.
            var client = new ZingFakePcClient(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SelectedDomain.Name + ".exe"));

            // A false result from StopAsync only adds " (fallback)" to the message, and the slot
            // is cleared either way. If StopAsync throws, the window still closes, but the
            // exception leaves the method with the slot still set.
            var pw = new ObsaVan.Views.ProgressWindow("Đang tắt Fake All PC ...");
            pw.Show();
            bool stopped = false;
            try { stopped = await client.StopAsync(true); }
            finally { pw.Close(); }

            // The Ip is recorded here, which has no credentials, while the credential branch
            // records FullCredential; both are cut to host:port before analytics.
            proxyId = proxy.UId;
            proxyInfo = proxy.Ip;
            proxy.State = "Free";
            proxy.IsUsed = false;
            ProxyManager.CurrentSystemProxy = null;

            // MessageBox.Show is called directly, with no owner and no dispatcher hop, so it runs
            // on whatever thread resumes here.
            MessageBox.Show("Đã tắt Fake All PC Dashboard" + (stopped ? "" : " (fallback)"));
        }
        else if (ProxyManager.CurrentSystemProxyCredential != null)
        {
            var proxy = ProxyManager.CurrentSystemProxyCredential;

            var client = new ZingFakePcClient(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SelectedDomain.Name + ".exe"));

            var pw = new ObsaVan.Views.ProgressWindow("Đang tắt Fake All PC ...");
            pw.Show();
            bool stopped = false;
            try { stopped = await client.StopAsync(true); }
            finally { pw.Close(); }

            proxyId = proxy.UId;
            proxyInfo = proxy.FullCredential;

            // The list entry is found by FullCredential text, the same key ForwardSystemConnection
            // used when it marked the entry.
            var currentProxy = CredentialsList.FirstOrDefault(p => p.FullCredential == proxyInfo);
            if (currentProxy != null)
            {
                // A credential that still has a forward port stays in use. ForwardPort "10001"
                // gives State "Only Port" and IsUsed true, while null, empty or "N/A" gives "Free"
                // and IsUsed false.
                currentProxy.State = !string.IsNullOrEmpty(currentProxy.ForwardPort) && currentProxy.ForwardPort != "N/A"
                    ? "Only Port" : "Free";
                currentProxy.IsUsed = currentProxy.State == "Only Port";
            }
            ProxyManager.CurrentSystemProxyCredential = null;

            MessageBox.Show("Đã tắt Fake All PC Residential" + (stopped ? "" : " (fallback)"));
        }
        else if (ProxyManager.CurrentSystemProxyItem != null)
        {
            // The NoLogin branch leaves proxyId and proxyInfo at "unknown" for analytics.
            var proxy = ProxyManager.CurrentSystemProxyItem;

            var client = new ZingFakePcClient(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SelectedDomain.Name + ".exe"));

            var pw = new ObsaVan.Views.ProgressWindow("Đang tắt Fake All PC ...");
            pw.Show();
            bool stopped = false;
            try { stopped = await client.StopAsync(true); }
            finally { pw.Close(); }

            proxy.State = "Free";
            proxy.IsUsed = false;
            ProxyManager.CurrentSystemProxyItem = null;

            MessageBox.Show("Đã tắt Fake All PC NoLogin" + (stopped ? "" : " (fallback)"));
        }

        // Reset UI
        IsSystemProxyEnabled = false;
        // This UI reset runs after every branch, including when no slot was filled, so the screen
        // always shows the system proxy as off.
        CurrentSystemProxy = null;
        CurrentSystemProxyCredential = null;
        CurrentSystemProxyItem = null;
        CurrentProxyDisplay = null;

        // The same notification pair as in ForwardSystemConnection, so other screens refresh their
        // state after the disable.
        OnPropertyChanged(nameof(Proxies));
        WeakReferenceMessenger.Default.Send(new ProxyScreenViewModel.ProxyUpdatedMessage());

        // Analytics
        var analytics = new AnalyticsService();
        var clientId = AnalyticsService.GetClientId();
        // Analytics failures are swallowed so they cannot undo or hide the disable that already
        // happened.
        try
        {
            // Chỉ gửi host:port, không gửi thông tin đăng nhập
            var safeInfo = proxyInfo == null ? null : string.Join(":", proxyInfo.Split(':').Take(2));
            var data = new Dictionary<string, object>
    {
        { "event_category", "Turn Off Fake All PC" },
        { "event_label", "DisableForwardSystem" },
        { "proxy_id", proxyId },
        { "proxy_info", safeInfo },
        { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
    };
            await analytics.SendEventAsync(clientId, "Turn_Off_Fake_All_PC", data);

            // The App Center copy uses the same five fields, already as strings.
            Analytics.TrackEvent("Turn_Off_Fake_All_PC", new Dictionary<string, string>
    {
        { "event_category","Turn Off Fake All PC" },
        { "event_label","DisableForwardSystem" },
        { "proxy_id", proxyId },
        { "proxy_info", safeInfo },
        { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
    });
        }
        catch (Exception ex) { }
    }



    /// <summary>
    /// Relaunches the current executable through the shell with the "runas" verb and the arguments
    /// "--method &lt;name&gt;". On success the current process exits at once with code 0.
    /// </summary>
    private void RestartWithAdminRights(string methodName)
    {
        var startInfo = new ProcessStartInfo
        {
            UseShellExecute = true,
            FileName = Process.GetCurrentProcess().MainModule.FileName,
            Arguments = "--method " + methodName,
            Verb = "runas" // Yêu cầu quyền admin
        };

        try
        {
            Process.Start(startInfo);
            Environment.Exit(0); // Thoát ứng dụng hiện tại
        }
        catch (Win32Exception)
        {
            // Declining the UAC prompt makes Process.Start throw Win32Exception. Only that is
            // caught, so the method returns and the caller stops; other exceptions propagate.
            MessageBox.Show("Quyền quản trị bị từ chối. Vui lòng chấp nhận để tiếp tục.");
        }
    }

    /// <summary>
    /// Starts the file through the shell and blocks the calling thread for up to 3000 ms. A process
    /// still running then is killed, and every error, including a failed start, is ignored.
    /// </summary>
    internal static void ExecuteProcessSafely(string fileName, string arguments)
    {
        try
        {
            using var process = new Process();
            process.StartInfo.FileName = fileName;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.RedirectStandardError = false;
            process.StartInfo.RedirectStandardOutput = false;

            process.Start();

            // Chờ tối đa 3 giây, quá hạn thì dừng tiến trình
            if (!process.WaitForExit(3000))
            {
                try
                {
                    process.Kill();
                }
                catch
                {
                    // Ignore if process is already ended
                }
            }
        }
        catch (Exception)
        {
            // Ignore all errors
        }
    }

    /// <summary>
    /// Proxy settings are merged into the Default profile's Preferences file, and only if that file
    /// already exists. When it does not, the directory may be created but no file is written.
    /// </summary>
    internal static void SetupChromeProxy(string proxyServer)
    {
        try
        {
            // Get Chrome profile path
            string chromeProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string chromePreferencesPath = Path.Combine(chromeProfilePath, "Google", "Chrome", "User Data", "Default", "Preferences");
            
            // Ensure directory exists
            string preferencesDir = Path.GetDirectoryName(chromePreferencesPath);
            if (!Directory.Exists(preferencesDir))
            {
                Directory.CreateDirectory(preferencesDir);
            }
            
            // Nếu tồn tại file Preferences, cập nhật proxy settings mà giữ lại các setting khác
            if (File.Exists(chromePreferencesPath))
            {
                JObject prefs = JObject.Parse(File.ReadAllText(chromePreferencesPath));
                
                // Thay đổi cấu hình proxy
                if (!prefs.ContainsKey("proxy"))
                {
                    prefs["proxy"] = JObject.Parse(@"{
                    ""mode"": ""fixed_servers"",
                    ""server"": """+proxyServer+@""",
                    ""bypass_list"": ""localhost;127.0.0.1""
                }");
                }
                else
                {
                    // When a "proxy" object already exists, only these three keys are overwritten
                    // and its other keys are kept. If "proxy" is not an object, the indexer throws
                    // and the catch ends the call.
                    prefs["proxy"]["mode"] = "fixed_servers";
                    prefs["proxy"]["server"] = proxyServer;
                    prefs["proxy"]["bypass_list"] = "localhost;127.0.0.1";
                }
                
                // Ghi lại
                File.WriteAllText(chromePreferencesPath, prefs.ToString(Newtonsoft.Json.Formatting.Indented));
            }
        }
        catch (Exception ex)
        {
            // Ignore Chrome config errors (user might not have Chrome installed)
        }
    }

    /// <summary>
    /// Each directory under the Firefox Profiles folder gets a user.js that is rebuilt from
    /// scratch, replacing any existing user.js in full, including unrelated prefs it held.
    /// </summary>
    internal static void SetupFirefoxProxy(string proxyAddress, string proxyPort, string username, string password)
    {
        try
        {
            // Firefox profile paths
            string firefoxProfilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles");

            // Nếu tồn tại thư mục Firefox Profiles
            if (Directory.Exists(firefoxProfilesPath))
            {
                // Lấy tất cả các profile
                var profileDirs = Directory.GetDirectories(firefoxProfilesPath);

                // Cấu hình proxy cho mỗi profile
                foreach (var profileDir in profileDirs)
                {
                    // Use the correct filename in the Firefox configuration - user.js instead of prefs.js for override
                    string userJsFilePath = Path.Combine(profileDir, "user.js");

                    // Content for user.js (highest precedence config file)
                    var userJsBuilder = new StringBuilder();

                    // Proxy settings for user.js
                    userJsBuilder.AppendLine("user_pref(\"network.proxy.type\", 1);"); // Manual proxy configuration
                    userJsBuilder.AppendLine($"user_pref(\"network.proxy.http\", \"{proxyAddress}\");");
                    // The port is written unquoted, so it lands in user.js as a number only when
                    // proxyPort is numeric text such as "8080".
                    userJsBuilder.AppendLine($"user_pref(\"network.proxy.http_port\", {proxyPort});");

                    // SSL proxy settings
                    userJsBuilder.AppendLine($"user_pref(\"network.proxy.ssl\", \"{proxyAddress}\");");
                    userJsBuilder.AppendLine($"user_pref(\"network.proxy.ssl_port\", {proxyPort});");

                    // FTP proxy settings
                    userJsBuilder.AppendLine($"user_pref(\"network.proxy.ftp\", \"{proxyAddress}\");");
                    userJsBuilder.AppendLine($"user_pref(\"network.proxy.ftp_port\", {proxyPort});");

                    // SOCKS proxy settings (important for comprehensive protection)
                    userJsBuilder.AppendLine($"user_pref(\"network.proxy.socks\", \"{proxyAddress}\");");
                    // The same host and port are used for HTTP, SSL, FTP and SOCKS, so every
                    // protocol goes to one endpoint.
                    userJsBuilder.AppendLine($"user_pref(\"network.proxy.socks_port\", {proxyPort});");

                    // Share proxy settings across all protocols
                    userJsBuilder.AppendLine("user_pref(\"network.proxy.share_proxy_settings\", true);");

                    // Don't bypass proxy for localhost (important for some applications)
                    userJsBuilder.AppendLine("user_pref(\"network.proxy.no_proxies_on\", \"localhost, 127.0.0.1\");");

                    // Add proxy authentication if username and password are provided
                    if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                    {
                        // Credentials are written only when both user name and password are
                        // non-empty.
                        // Quoted and escaped as string literals, so a quote or backslash keeps the line valid.
                        userJsBuilder.AppendLine("user_pref(\"network.proxy.socks_username\", " + Newtonsoft.Json.JsonConvert.ToString(username) + ");");
                        // Both values go through JsonConvert.ToString, which yields a quoted and
                        // escaped literal; for example the input ab"c becomes "ab\"c".
                        userJsBuilder.AppendLine("user_pref(\"network.proxy.socks_password\", " + Newtonsoft.Json.JsonConvert.ToString(password) + ");");
                        userJsBuilder.AppendLine("user_pref(\"signon.autologin.proxy\", true);");
                    }


                    // Write to user.js file
                    File.WriteAllText(userJsFilePath, userJsBuilder.ToString());
                }
            }
        }
        catch (Exception)
        {
            // Ignore Firefox configuration errors as the user might not have Firefox installed
        }
    }

    /// <summary>
    /// Because the method is async void, callers cannot await it or see its errors; failures are
    /// caught here and shown in a MessageBox. The order is: run the registry, winhttp and setx
    /// batch, delete it, clear process variables and config files, then reset the flags.
    /// </summary>
    public async void ClearSystemProxy()
    {
        try
        {
            // Xóa proxy trong registry
            var batchCommands = new List<string>
        {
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
            
            // The temp file name is fixed, so each call overwrites the previous batch.
            string tempBatchFile = Path.Combine(Path.GetTempPath(), "ClearProxyCommands.bat");
            File.WriteAllLines(tempBatchFile, batchCommands);
            
            // The batch is cut off only if it is still running after a minute.
            await ExecuteProcessSafelyAsync(tempBatchFile, "");
            
            // The batch is deleted only after the run finishes or is killed, so it is not removed
            // while cmd is still reading it.
            if (File.Exists(tempBatchFile))
            {
                File.Delete(tempBatchFile);
            }

            // Xóa environment variables và các file config khác
            await Task.Run(() =>
            {
                // Xóa environment variables
                Environment.SetEnvironmentVariable("HTTP_PROXY", null, EnvironmentVariableTarget.Process);
                // setx only affects processes started later, so the variables are also cleared for
                // this running process.
                Environment.SetEnvironmentVariable("HTTPS_PROXY", null, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("http_proxy", null, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("https_proxy", null, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("ALL_PROXY", null, EnvironmentVariableTarget.Process);

                // Xóa curl config
                string curlrcPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "_curlrc");
                // The whole _curlrc file is deleted, not only its proxy lines.
                if (File.Exists(curlrcPath))
                {
                    File.Delete(curlrcPath);
                }

                // Xóa PAC file
                string pacFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "proxy.pac");
                // A proxy.pac in the machine-wide CommonApplicationData folder is deleted if
                // present.
                if (File.Exists(pacFilePath))
                {
                    File.Delete(pacFilePath);
                }

                // Reset Firefox proxy
                ResetFirefoxProxy();
                
                // Reset Chrome proxy
                ResetChromeProxy();
            });

            // The backing field is written directly, so any logic in the IsSystemProxyEnabled
            // setter does not run. Only the CurrentSystemProxy slot is cleared; the other two
            // ProxyManager slots are left as they are.
            _isSystemProxyEnabled = false;
            ProxyManager.CurrentSystemProxy = null;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Lỗi khi xóa cài đặt proxy hệ thống: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs the same steps as ClearSystemProxy plus ARP cache removal, ipconfig release and renew,
    /// and a DNS client service restart, which can briefly drop connectivity. Unlike
    /// ClearSystemProxy, it leaves ProxyManager untouched and rethrows errors to the caller.
    /// </summary>
    private async Task ResetSystemNetworkSettings()
    {
        try
        {
            // Xóa proxy trong registry
            var batchCommands = new List<string>
        {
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
            
            // The file name differs from ClearSystemProxy's, so the two methods do not overwrite
            // each other's batch.
            string tempBatchFile = Path.Combine(Path.GetTempPath(), "ResetNetworkCommands.bat");
            File.WriteAllLines(tempBatchFile, batchCommands);
            
            // The one-minute limit in ExecuteProcessSafelyAsync is what lets release and renew
            // finish before the temp file is deleted.
            await ExecuteProcessSafelyAsync(tempBatchFile, "");
            
            if (File.Exists(tempBatchFile))
            {
                File.Delete(tempBatchFile);
            }

            // Xóa environment variables và các file config khác
            await Task.Run(() =>
            {
                // Xóa environment variables
                Environment.SetEnvironmentVariable("HTTP_PROXY", null, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("HTTPS_PROXY", null, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("http_proxy", null, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("https_proxy", null, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("ALL_PROXY", null, EnvironmentVariableTarget.Process);

                // Xóa curl config
                string curlrcPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "_curlrc");
                if (File.Exists(curlrcPath))
                {
                    File.Delete(curlrcPath);
                }

                // Xóa PAC file
                string pacFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "proxy.pac");
                if (File.Exists(pacFilePath))
                {
                    File.Delete(pacFilePath);
                }

                // Reset Firefox proxy
                ResetFirefoxProxy();
                
                // Reset Chrome proxy
                ResetChromeProxy();
            });

            // Only the backing field is reset here; no ProxyManager slot or notification is
            // touched.
            _isSystemProxyEnabled = false;
        }
        catch (Exception ex)
        {
            // The original exception is kept as InnerException, and the message gets a prefix the
            // caller can show.
            throw new Exception("Lỗi khi khôi phục cài đặt mạng: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The blocking wait runs on a pool thread so the UI thread stays responsive; after a minute
    /// the process is killed and all errors are ignored.
    /// </summary>
    internal static async Task ExecuteProcessSafelyAsync(string fileName, string arguments)
    {
        try
        {
            // The using block disposes the Process handle once the wait or kill is done.
            using var process = new Process();
            process.StartInfo.FileName = fileName;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.RedirectStandardError = false;
            
            // With UseShellExecute true, the .bat file is opened through its file association and
            // no output is captured.
            process.Start();
            
            // Wait asynchronously với timeout: a minute lets release/renew and the DNS restart
            // finish; only a batch that hangs is killed.
            await Task.Run(() =>
            {
                // Process.Kill() without an argument ends only the started process, so commands
                // the batch has already launched may keep running.
                if (!process.WaitForExit(60000))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch
                    {
                        // Ignore if process is already ended
                    }
                }
            });
        }
        catch (Exception)
        {
            // Ignore all errors và return silently
        }
    }
}
