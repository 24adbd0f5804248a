using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ObsaVan.Models;
using ObsaVan.Services;
using ObsaVan.Views;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ObsaVan.ViewModels;
using System.ComponentModel;
using Microsoft.AppCenter.Analytics;


namespace ObsaVan.ViewModels
{
    public partial class NoLoginViewModel : INotifyPropertyChanged
    {
        private async void ImportProxy()
        {
            if (string.IsNullOrWhiteSpace(ProxyListText))
            {
                MessageBox.Show("Vui lòng nhập danh sách proxy!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Kiểm tra số lượng proxy
            string[] proxyLines = ProxyListText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The 100-proxy limit is checked on the raw line count before format validation. Any
            // line that fails the regex below rejects the whole import.
            if (proxyLines.Length > 100)
            {
                MessageBox.Show(
                    $"Không thể import quá 100 proxy! Bạn đang cố gắng import {proxyLines.Length} proxy. Vui lòng giảm số lượng xuống tối đa 100 proxy.",
                    "Vượt quá giới hạn",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Kiểm tra định dạng từng dòng
            string ipPortUserPassRegex = @"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}:\d+:[^:]+:[^:]+$";
            foreach (string line in proxyLines)
            {
                // The first bad line stops the import before the protocol dialog, so a paste is
                // either validated completely or nothing is added.
                if (!Regex.IsMatch(line.Trim(), ipPortUserPassRegex))
                {
                    MessageBox.Show($"Dòng '{line}' không đúng định dạng IP:Port:User:Password!", "Lỗi định dạng", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // Hiển thị popup lựa chọn loại proxy
            var dialog = new ProxyTypeSelectionDialog();
            // Closing or cancelling the protocol dialog ends the import with nothing added and no
            // analytics sent.
            if (dialog.ShowDialog() == true)
            {
                string selectedProtocol = dialog.SelectedProtocol;

                // Xử lý danh sách proxy và lưu danh sách vừa thêm
                List<ProxyNoLogin> addedProxies = await ProcessProxyListAsync(selectedProtocol);

                // Nếu có proxy mới, thực hiện kiểm tra ping tự động
                if (addedProxies.Any())
                {
                    await AutoCheckPingForNewProxies(addedProxies);
                }
                SaveProxyListToSession();


                // Thêm phần gửi dữ liệu analytics sau khi import thành công
                var analyticsService = new AnalyticsService();
                string clientId = AnalyticsService.GetClientId();

                try
                {
                    var eventData = new Dictionary<string, object>
            {
                { "event_category", "Proxy Import" },
                { "event_label", "ImportProxy_Success" },
                { "number_of_proxies", proxyLines.Length },
                { "protocol", selectedProtocol }
            };

                    await analyticsService.SendEventAsync(clientId, "Import_Proxy", eventData);

                    var properties = new Dictionary<string, string>
            {
                { "event_category", "Proxy Import" },
                { "event_label", "ImportProxy_Success" },
                { "number_of_proxies", proxyLines.Length.ToString() },
                { "protocol", selectedProtocol }
            };
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Import_Proxy", properties);
                }
                catch (Exception ex)
                {
                    // Không hiển thị lỗi cho người dùng
                }
            }
        }

        private async Task<List<ProxyNoLogin>> ProcessProxyListAsync(string protocol)
        {
            // Splits on '\r' and '\n' separately with empty entries removed, so both CRLF and lone
            // LF line endings give one entry per proxy.
            string[] lines = ProxyListText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Danh sách chứa tất cả proxy hợp lệ đọc từ danh sách nhập
            List<ProxyNoLogin> newProxyItems = new List<ProxyNoLogin>();

            // Danh sách để theo dõi proxy sẽ thực sự được thêm
            List<ProxyNoLogin> addedItems = new List<ProxyNoLogin>();

            // All three accepted protocol values switch to tab 1 before processing starts.
            if (protocol == "HTTP" || protocol == "SOCKS5" || protocol == "AUTO")
            {
                SelectedTabIndex = 1;
            }
            
            // Kiểm tra nếu là chế độ tự động phát hiện
            bool isAutoDetect = protocol == "AUTO";
            // cts is created only in AUTO mode and is disposed in finally, even when detection
            // throws.
            CancellationTokenSource cts = null;

            if (isAutoDetect)
            {
                // Hiển thị thông báo đang xử lý
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsProcessing = true;
                    ProgressMessage = $"Đang tự động phát hiện loại proxy cho {lines.Length} proxy... Vui lòng đợi.";
                });

                cts = new CancellationTokenSource();
            }

            try
            {
                int processedCount = 0;
                // Xử lý phát hiện loại proxy và tạo danh sách proxy
                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    if (String.IsNullOrEmpty(trimmedLine)) continue;

                    var parts = trimmedLine.Split(':');

                    // A line needs at least IP and port. User and password are optional here and
                    // default to empty strings, even though ImportProxy's regex only lets through
                    // four-part lines.
                    if (parts.Length >= 2)
                    {
                        var ip = parts[0].Trim();
                        var port = parts[1].Trim();
                        var username = parts.Length > 2 ? parts[2].Trim() : "";
                        var password = parts.Length > 3 ? parts[3].Trim() : "";

                        // Lines with a bad IP or a port outside 1..65535 are skipped silently and
                        // are left out of the imported count.
                        if (IsValidIp(ip) && IsValidPort(port))
                        {
                            // Nếu chế độ "AUTO", thực hiện phát hiện loại proxy
                            string detectedProtocol = protocol;
                            if (isAutoDetect)
                            {
                                processedCount++;
                                // Detection is awaited one proxy at a time, so AUTO mode takes
                                // roughly the sum of all the SOCKS5 and HTTP check times.
                                detectedProtocol = await DetectProxyType(ip, port, username, password);
                            }

                            var proxyItem = new ProxyNoLogin
                            {
                                Proxy = ip,
                                Port = port,
                                Protocol = detectedProtocol.ToUpper(),
                                Username = username,
                                Password = password,
                                Ping = "0ms",
                                IsPingChecked = false,
                                ForwardProxy = "127.0.0.1:0000", // Thêm ForwardProxy với giá trị mặc định
                                State = "Free"  // Đảm bảo trạng thái được đặt là Free cho proxy mới
                            };

                            newProxyItems.Add(proxyItem);
                        }
                    }
                }

                // Xử lý trùng lặp trước khi thêm vào danh sách chính
                if (RemoveDuplicates)
                {
                    // Loại bỏ trùng lặp trong danh sách mới
                    newProxyItems = newProxyItems
                        .GroupBy(p => new { p.Proxy, p.Port })
                        .Select(g => g.First())
                        .ToList();
                }

                // Thêm vào danh sách chính và theo dõi
                foreach (var item in newProxyItems)
                {
                    if (RemoveDuplicates)
                    {
                        // Kiểm tra trùng lặp với danh sách hiện tại
                        if (!ProxyItems.Any(p => p.Proxy == item.Proxy && p.Port == item.Port))
                        {
                            ProxyItems.Add(item);
                            addedItems.Add(item);
                        }
                    }
                    else
                    {
                        ProxyItems.Add(item);
                        addedItems.Add(item);
                    }
                }

                // Kết thúc trạng thái processing
                if (isAutoDetect)
                {
                    // Đặt lại trạng thái processing
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Reset only on success. If detection throws, the exception leaves the
                        // method before this point.
                        IsProcessing = false;
                        ProgressMessage = string.Empty;
                    });
                }

                // Hiển thị thông báo thành công
                string message = !isAutoDetect
                    ? $"Đã import thành công {addedItems.Count} proxy!"
                    : $"Đã import thành công {addedItems.Count} proxy!\n" +
                       $"- HTTP: {addedItems.Count(p => p.Protocol == "HTTP")} proxy\n" +
                       $"- SOCKS5: {addedItems.Count(p => p.Protocol == "SOCKS5")} proxy";

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    MessageBox.Show(message, "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);
                });

                // Returns only the proxies that were added to ProxyItems. The caller pings just
                // these.
                return addedItems;
            }
            finally
            {
                if (cts != null)
                {
                    cts.Dispose();
                }
            }
        }

        // Detect the type of proxy
        private async Task<string> DetectProxyType(string ip, string port, string username, string password)
        {
            try
            {
                // Try both protocols
                if (!int.TryParse(port, out int portInt)) return "HTTP";

                // SOCKS5 is tried before HTTP, so a proxy that passes both checks is stored as
                // SOCKS5.
                var (isSocks5, _) = await _proxyChecker.CheckSocks5ProxyWithCmdAsync(ip, portInt, username, password);
                if (isSocks5) return "SOCKS5";


                var (isHttp, _) = await _proxyChecker.CheckHttpProxyWithCmdAsync(ip, portInt, username, password);
                if (isHttp) return "HTTP";

                // Default to HTTP if both fail
                return "HTTP";
            }
            catch (Exception)
            {
                // Default to HTTP if an error occurs
                return "HTTP";
            }
        }



        /// <summary>
        /// Kiểm tra ping cho proxy mới
        /// </summary>
        /// <param name="proxiesToCheck">Danh sách proxy cần kiểm tra ping</param>
        private async Task AutoCheckPingForNewProxies(List<ProxyNoLogin> proxiesToCheck)
        {
            if (proxiesToCheck == null || !proxiesToCheck.Any())
                return;

            // Đặt trạng thái ping cho toàn bộ proxy gốc
            foreach (var proxy in proxiesToCheck)
            {
                // Every proxy is marked as checking before any check starts, so the whole batch
                // shows "Checking..." at once, not only the first 5.
                proxy.Ping = "Checking...";
                // IsPingChecked is set here, before a result exists. The export filters also
                // compare the Ping text, so "Checking..." rows are still excluded from live or
                // ping-threshold exports.
                proxy.IsPingChecked = true;
            }

            // SemaphoreSlim để giới hạn số lượng tác vụ chạy đồng thời
            SemaphoreSlim semaphore = new SemaphoreSlim(5);

            // Chạy kiểm tra ping với Semaphore
            var tasks = proxiesToCheck.Select(async proxy =>
            {
                // The wait sits inside the lambda, so every task is created up front, but only 5
                // get past this point at a time.
                await semaphore.WaitAsync();
                try
                {
                    await CheckProxyPing(proxy);
                }
                finally
                {
                    // Released in finally so a failing CheckProxyPing cannot keep a slot and stall
                    // the remaining checks.
                    semaphore.Release();
                }
            });

            // Waits for every ping check to finish before returning, so the analytics event in
            // ImportProxy is sent only after all new proxies have a ping result or have failed.
            await Task.WhenAll(tasks);
        }


        private bool IsValidIp(string ip)
        {
            // Accepts any address IPAddress can parse, including IPv6, although the import regex
            // only lets IPv4 through.
            return IPAddress.TryParse(ip, out _);
        }

        private bool IsValidPort(string port)
        {
            // Port 0 and anything above 65535 are rejected, as are non-numeric values.
            return int.TryParse(port, out int portNum) && portNum > 0 && portNum <= 65535;
        }

        private async void DeleteSelectedProxy()
        {
            try
            {
                // Thu thập tất cả proxy được chọn
                List<ProxyNoLogin> selectedProxies = ProxyItems.Where(p => p.IsSelected).ToList();

                if (!selectedProxies.Any())
                {
                    MessageBox.Show("Vui lòng chọn ít nhất một proxy để xóa.",
                                   "Không có proxy được chọn",
                                   MessageBoxButton.OK,
                                   MessageBoxImage.Warning);
                    return;
                }

                // Hiển thị xác nhận
                var result = MessageBox.Show($"Bạn có chắc chắn muốn xóa {selectedProxies.Count} proxy đã chọn?\n\n" +
                              "Hành động này không thể hoàn tác.",
                              "Xác nhận xóa proxy",
                              MessageBoxButton.YesNo,
                              MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                // Tạm dừng theo dõi sự thay đổi collection để tránh UpdateSelectAllState được gọi nhiều lần
                ProxyNoLogin.SelectionChanged -= UpdateSelectAllState;
                ProxyItems.CollectionChanged -= ProxyItems_CollectionChanged;

                // Thực hiện xóa
                foreach (var proxy in selectedProxies)
                {
                    // Forwarders, listeners and mappings are released for every selected proxy
                    // before any is removed from the list.
                    CleanupProxyResources(proxy);
                }

                foreach (var proxy in selectedProxies)
                {
                    ProxyItems.Remove(proxy);
                }

                // Đăng ký lại theo dõi sự thay đổi và cập nhật trạng thái "Select All"
                ProxyNoLogin.SelectionChanged += UpdateSelectAllState;
                ProxyItems.CollectionChanged += ProxyItems_CollectionChanged;
                // Called by hand because the handlers were detached while the items were removed.
                UpdateSelectAllState(); // Chỉ cập nhật một lần sau khi hoàn tất xóa

                // The session is saved after removal so deleted proxies do not come back.
                SaveProxyListToSession();

                MessageBox.Show($"Đã xóa thành công {selectedProxies.Count} proxy.",
                               "Xóa thành công",
                               MessageBoxButton.OK,
                               MessageBoxImage.Information);

                try
                {
                    var analyticsService = new AnalyticsService();
                    var clientId = AnalyticsService.GetClientId() ?? "unknown";
                    var userId = AnalyticsService.GetUserId() ?? "unknown";
                    // Proxies without a UId are reported as "unknown" in the id list,
                    // comma-separated in selection order.
                    var proxyIds = string.Join(",", selectedProxies.Select(p => p.UId ?? "unknown"));
                    var eventData = new Dictionary<string, object>
        {
            { "event_category", "Delete Multiple Proxies" },
            { "event_label", "DeleteSelectedProxy" },
            { "proxy_count", selectedProxies.Count },
            { "proxy_ids", proxyIds },
            { "user_id", userId }
        };
                    await analyticsService.SendEventAsync(clientId, "Delete_Multiple_Proxies", eventData);

                    var properties = new Dictionary<string, string>
{
    { "event_category", "Delete Multiple Proxies" },
    { "event_label", "DeleteSelectedProxy" },
    { "proxy_count", selectedProxies.Count.ToString() },
    { "proxy_ids", proxyIds },
    { "user_id", userId }
};
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Delete_Multiple_Proxies", properties);
                }
                catch (Exception ex)
                {
                    // Không hiển thị lỗi cho người dùng
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Có lỗi xảy ra khi xóa proxy: " + ex.Message, "Lỗi",
                               MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }



        private void CleanupProxyResources(ProxyNoLogin proxy)
        {
            try
            {
                // Ngắt kết nối tất cả ứng dụng đang sử dụng proxy này
                if (!string.IsNullOrEmpty(proxy.ForwardPort))
                {
                    // Forwarders and listeners are keyed by IP and Port, as StartProxyForwardingAsync stores them.
                    string proxyKey = $"{proxy.Proxy}:{proxy.Port}";

                    // Dừng và xóa proxy forwarder
                    if (_activeForwarders.ContainsKey(proxyKey))
                    {
                        try
                        {
                            // Stop is attempted before Remove. If Stop throws, the entry stays in
                            // the dictionary because the catch skips Remove.
                            _activeForwarders[proxyKey]?.Stop();
                            _activeForwarders.Remove(proxyKey);
                        }
                        catch (Exception) { /* Bỏ qua lỗi khi đóng forwarder */ }
                    }

                    // Dừng và xóa listener
                    if (_activeListeners.ContainsKey(proxyKey))
                    {
                        try
                        {
                            _activeListeners[proxyKey]?.Stop();
                            _activeListeners.Remove(proxyKey);
                        }
                        catch (Exception) { /* Bỏ qua lỗi khi đóng listener */ }
                    }

                    // Giải phóng port cục bộ
                    if (int.TryParse(proxy.ForwardPort, out int localPort))
                    {
                        // The local port is released only when ForwardPort parses as an integer.
                        ReleasePort(localPort);
                    }
                }

                // Tắt system proxy nếu proxy hiện tại đang được sử dụng cho system proxy
                if (proxy.State == "ALL PC" && IsSystemProxyEnabled)
                {
                    // Tắt chế độ system proxy
                    DisableForwardSystem("delete");
                }

                // Xóa bất kỳ tham chiếu nào đến proxy này trong các dictionary map
                foreach (var appId in _appProxyMappings.Where(kv => kv.Value == proxy.UId).Select(kv => kv.Key).ToList())
                {
                    _appProxyMappings.Remove(appId);
                }

                foreach (var profileId in _browserProfileProxyMappings.Where(kv => kv.Value == proxy.UId).Select(kv => kv.Key).ToList())
                {
                    _browserProfileProxyMappings.Remove(profileId);
                }

                // Xóa cấu hình proxy đã lưu
                foreach (var configKey in _savedProxyConfigurations.Where(kv => kv.Value.ProxyUID == proxy.UId).Select(kv => kv.Key).ToList())
                {
                    _savedProxyConfigurations.Remove(configKey);
                }
            }
            catch (Exception) { /* Bỏ qua tất cả các lỗi trong quá trình dọn dẹp */ }
        }

        private async void DeleteProxy(ProxyNoLogin proxy)
        {
            try
            {
                // A null proxy is reported to the user instead of throwing.
                if (proxy == null)
                {
                    MessageBox.Show("Proxy không hợp lệ.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Hiển thị xác nhận
                var result = MessageBox.Show($"Bạn có chắc chắn muốn xóa proxy {proxy.Proxy}:{proxy.Port}?",
                                           "Xác nhận xóa",
                                           MessageBoxButton.YesNo,
                                           MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                // Ngắt kết nối tất cả ứng dụng đang sử dụng proxy này
                CleanupProxyResources(proxy);

                // Xóa proxy khỏi danh sách
                ProxyItems.Remove(proxy);
                SaveProxyListToSession();

                try
                {
                    var analyticsService = new AnalyticsService();
                    var clientId = AnalyticsService.GetClientId() ?? "unknown";
                    var userId = AnalyticsService.GetUserId() ?? "unknown";
                    var proxyId = proxy.UId ?? "unknown";
                    var proxyIp = proxy.Proxy ?? "unknown";
                    var proxyPort = proxy.Port ?? "unknown";
                    var eventData = new Dictionary<string, object>
        {
            { "event_category", "Delete Proxy" },
            { "event_label", "DeleteProxy" },
            { "proxy_id", proxyId },
            { "proxy_ip", proxyIp },
            { "proxy_port", proxyPort },
            { "user_id", userId }
        };
                    await analyticsService.SendEventAsync(clientId, "Delete_Proxy", eventData);

                    var properties = new Dictionary<string, string>
{
    { "event_category", "Delete Proxy" },
    { "event_label", "DeleteProxy" },
    { "proxy_id", proxyId },
    { "proxy_ip", proxyIp },
    { "proxy_port", proxyPort },
    { "user_id", userId }
};
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Delete_Proxy", properties);
                }
                catch (Exception ex)
                {
                    // Không hiển thị lỗi cho người dùng
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Có lỗi xảy ra khi xóa proxy: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        private async void ExportSelectedProxy()
        {
            try
            {
                if (ProxyItems == null || !ProxyItems.Any())
                {
                    MessageBox.Show("Không có proxy nào để xuất!", "Thông báo",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Hiển thị dialog cho phép người dùng chọn cách xuất
                ExportProxyPopup popup = new ExportProxyPopup();

                // Lấy tham chiếu đến cửa sổ chính đang hoạt động
                Window mainWindow = Application.Current.MainWindow;

                // Kiểm tra nếu có nhiều cửa sổ, tìm cửa sổ đang active
                if (Application.Current.Windows.Count > 0)
                {
                    // Prefers the active window as owner so the popup opens over the window the
                    // user is working in. It falls back to MainWindow when none is active.
                    foreach (Window window in Application.Current.Windows)
                    {
                        if (window.IsActive)
                        {
                            mainWindow = window;
                            break;
                        }
                    }
                }

                popup.Owner = mainWindow;

                // Both the dialog result and IsConfirmed must be true before anything is exported.
                if (popup.ShowDialog() == true && popup.IsConfirmed)
                {
                    var options = popup.SelectedOptions;

                    // Lọc proxy theo tùy chọn người dùng
                    var proxiesToExport = FilterProxiesForExport(options);

                    if (!proxiesToExport.Any())
                    {
                        MessageBox.Show("Không có proxy nào phù hợp với điều kiện lọc!", "Thông báo",
                                      MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // Lưu proxy đã chọn vào file txt
                    SaveFileDialog saveFileDialog = new SaveFileDialog
                    {
                        Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
                        DefaultExt = "txt",
                        FileName = $"proxy_export_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
                    };

                    if (saveFileDialog.ShowDialog() == true)
                    {
                        string exportContent = FormatProxiesForExport(proxiesToExport, options.FormatOption);
                        // Overwrites any existing file at the chosen path.
                        File.WriteAllText(saveFileDialog.FileName, exportContent);

                        // Hiển thị thông báo thành công
                        MessageBox.Show($"Đã xuất thành công {proxiesToExport.Count} proxy ra file:\n" +
                                       $"{saveFileDialog.FileName}",
                                      "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);

                        // Mở file sau khi xuất
                        try
                        {
                            // UseShellExecute opens the file with its associated program. A
                            // failure only warns the user and does not undo the export.
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = saveFileDialog.FileName,
                                UseShellExecute = true
                            });
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Không thể mở file: {ex.Message}", "Cảnh báo",
                                          MessageBoxButton.OK, MessageBoxImage.Warning);
                        }

                        var analyticsService = new AnalyticsService();
                        var clientId = AnalyticsService.GetClientId();

                        try
                        {
                            var eventData = new Dictionary<string, object>
    {
        { "event_category", "Proxy Export" },
        { "event_label", "ExportSelectedProxy_Success" },
        { "number_of_proxies", proxiesToExport.Count },
        { "file_name", Path.GetFileName(saveFileDialog.FileName) },
        { "export_format", options.FormatOption.ToString() }
    };
                            await analyticsService.SendEventAsync(clientId, "Export_Selected_Proxy", eventData);

                            var properties = new Dictionary<string, string>
{
    { "event_category", "Proxy Export" },
    { "event_label", "ExportSelectedProxy_Success" },
    { "number_of_proxies", proxiesToExport.Count.ToString() },
    { "file_name", Path.GetFileName(saveFileDialog.FileName) },
    { "export_format", options.FormatOption.ToString() }
};
                            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Export_Selected_Proxy", properties);
                        }
                        catch (Exception ex)
                        {
                            // Không hiển thị lỗi cho người dùng
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Lỗi khi xuất proxy: {ex.Message}", "Lỗi",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private List<ProxyNoLogin> FilterProxiesForExport(ExportOptions options)
        {
            List<ProxyNoLogin> filtered = new List<ProxyNoLogin>();

            // Every filter works only on selected proxies. An option not listed here returns an
            // empty list, which the caller reports as no matching proxies.
            switch (options.FilterOption)
            {
                case ExportFilterOption.AllSelected:
                    // Lọc tất cả proxy đang được chọn
                    filtered = ProxyItems.Where(p => p.IsSelected).ToList();
                    break;

                case ExportFilterOption.OnlyHttp:
                    // Lọc chỉ proxy HTTP
                    filtered = ProxyItems.Where(p => p.IsSelected &&
                        p.Protocol.ToUpper() == "HTTP").ToList();
                    break;

                case ExportFilterOption.OnlySocks5:
                    // Lọc chỉ proxy SOCKS5
                    filtered = ProxyItems.Where(p => p.IsSelected &&
                        p.Protocol.ToUpper() == "SOCKS5").ToList();
                    break;

                case ExportFilterOption.LiveProxy:
                    // Lọc proxy đang sống (có ping và khác N/A, Error, Checking...)
                    filtered = ProxyItems.Where(p => p.IsSelected &&
                        p.IsPingChecked &&
                        !String.IsNullOrEmpty(p.Ping) &&
                        p.Ping != "N/A" &&
                        p.Ping != "Error" &&
                        p.Ping != "Checking..." &&
                        p.Ping.EndsWith("ms")).ToList();
                    break;

                case ExportFilterOption.DiedProxy:
                    // Lọc proxy đã chết (ping = N/A)
                    filtered = ProxyItems.Where(p => p.IsSelected && p.Ping == "N/A").ToList();
                    break;

                case ExportFilterOption.PingFrom:
                    // Lọc proxy theo ping dưới ngưỡng
                    filtered = ProxyItems.Where(p => p.IsSelected &&
                        p.IsPingChecked &&
                        !String.IsNullOrEmpty(p.Ping) &&
                        p.Ping.EndsWith("ms") &&
                        GetPingValue(p.Ping) <= options.PingThreshold).ToList();
                    break;
            }

            return filtered;
        }

        private int GetPingValue(string pingText)
        {
            try
            {
                // Returns -1 for anything that is not a "…ms" value. For example, "123ms" gives
                // 123 and "abcms" gives -1.
                if (String.IsNullOrEmpty(pingText) || !pingText.EndsWith("ms"))
                    return -1;

                string pingStr = pingText.Replace("ms", "").Trim();
                return int.TryParse(pingStr, out int pingValue) ? pingValue : -1;
            }
            catch
            {
                return -1;
            }
        }

    }
}
