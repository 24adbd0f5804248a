using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using Newtonsoft.Json;
using System.Threading.Tasks;
using ObsaVan.Models;
using static ObsaVan.Models.ManageRoationResidentalProxyModel;

namespace ObsaVan.ViewModels
{
    public partial class ManageRotationResidentalDetaildViewModel : INotifyPropertyChanged, IProxyViewModel
    {
        #region Helper Methods - Mapping Management

        /// <summary>
        /// Di chuyển dữ liệu ánh xạ từ proxy cũ sang proxy mới.
        /// </summary>
        private async Task AddNewProxyMappings(string oldFullCredential, ProxyCredential newProxy)
        {
            try
            {
                // Di chuyển dữ liệu từ key cũ sang key mới
                if (_proxyForwardMapping.ContainsKey(oldFullCredential))
                {
                    // Each map moves its entry by reading the value, removing the old key and
                    // writing it under the new key. The value and any other keys stay unchanged.
                    string forwardPort = _proxyForwardMapping[oldFullCredential];
                    _proxyForwardMapping.Remove(oldFullCredential);
                    // If the new credential already has an entry, it is overwritten by the value
                    // from the old key.
                    _proxyForwardMapping[newProxy.FullCredential] = forwardPort;
                }

                // App and browser mappings are keyed by application path and "Browser|profile";
                // the credential is the last part of their value.
                foreach (var appPath in _appProxyMappings.Keys.Where(k => _appProxyMappings[k].EndsWith("|" + oldFullCredential)).ToList())
                {
                    _appProxyMappings[appPath] = _appProxyMappings[appPath].Replace("|" + oldFullCredential, "|" + newProxy.FullCredential);
                }

                foreach (var profileKey in _browserProfileProxyMappings.Keys.Where(k => _browserProfileProxyMappings[k].EndsWith("|" + oldFullCredential)).ToList())
                {
                    _browserProfileProxyMappings[profileKey] = _browserProfileProxyMappings[profileKey].Replace("|" + oldFullCredential, "|" + newProxy.FullCredential);
                }

                // Di chuyển cấu hình proxy app profile
                if (_proxyProfileForwardMapping.ContainsKey(oldFullCredential))
                {
                    var profileForwarding = _proxyProfileForwardMapping[oldFullCredential];
                    _proxyProfileForwardMapping.Remove(oldFullCredential);
                    _proxyProfileForwardMapping[newProxy.FullCredential] = profileForwarding;
                }

                // Di chuyển port tạm thời
                if (_temporaryForwardPorts.ContainsKey(oldFullCredential))
                {
                    string port = _temporaryForwardPorts[oldFullCredential];
                    _temporaryForwardPorts.Remove(oldFullCredential);
                    _temporaryForwardPorts[newProxy.FullCredential] = port;
                }

                // Di chuyển cấu hình proxy đã lưu
                if (_savedProxyConfigurations.ContainsKey(oldFullCredential))
                {
                    var config = _savedProxyConfigurations[oldFullCredential];
                    _savedProxyConfigurations.Remove(oldFullCredential);
                    _savedProxyConfigurations[newProxy.FullCredential] = config;
                }

                // Lưu tất cả cập nhật
                SaveMappingsToFile();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi chuyển ánh xạ sang proxy mới: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Chuyển port forwarding từ proxy cũ sang mới.
        /// </summary>
        private async Task TransferProxyForwarding(string oldFullCredential, ProxyCredential newProxy, string forwardPort)
        {
            try
            {
                // The forward port is set on the new proxy even when the old credential has no
                // mapping entries.
                newProxy.ForwardPort = forwardPort;

                // Di chuyển ánh xạ port forwarding
                if (_proxyForwardMapping.ContainsKey(oldFullCredential))
                {
                    // Unlike AddNewProxyMappings, entries under the old key are copied and not
                    // removed here.
                    _proxyForwardMapping[newProxy.FullCredential] = forwardPort;
                }

                // Di chuyển ánh xạ ứng dụng
                if (_appProxyMappings.ContainsKey(oldFullCredential))
                {
                    _appProxyMappings[newProxy.FullCredential] = _appProxyMappings[oldFullCredential];
                }

                // Di chuyển ánh xạ browser profile
                if (_browserProfileProxyMappings.ContainsKey(oldFullCredential))
                {
                    _browserProfileProxyMappings[newProxy.FullCredential] = _browserProfileProxyMappings[oldFullCredential];
                }

                // The port forwards again, now to the new credential.
                await GetSharedViewModel().StartProxyForwardingAsync(newProxy, int.Parse(forwardPort), "Reconnect");

                // Lưu cập nhật ánh xạ
                SaveMappingsToFile();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi chuyển port forwarding sang proxy mới: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region Helper Methods - System Operations
        /// <summary>
        /// Thiết lập proxy hệ thống trên Windows.
        /// </summary>
        private async void SetupSystemProxy(string proxyServer, string username, string password)
        {
            try
            {
                // Every value below is pasted into batch lines, reg arguments and curl, PAC and
                // cmdkey text, so a quote, ampersand, pipe, redirect, caret, percent or line break
                // would split or change those commands. Null and empty values pass this check.
                if (HasUnsafeCommandCharacters(proxyServer) || HasUnsafeCommandCharacters(username) || HasUnsafeCommandCharacters(password))
                {
                    throw new ArgumentException("Thông tin proxy chứa ký tự không hợp lệ");
                }

                // Tách host và port
                string[] parts = proxyServer.Split(':');
                string host = parts[0];
                string port = parts[1];

                // 1. Command prompt proxy setup
                var commands = new List<string>
                {
                    $"netsh winhttp set proxy {proxyServer} bypass-list=\"<local>\"",
                    $"reg add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyServer /t REG_SZ /d \"{proxyServer}\" /f",
                    $"reg add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyEnable /t REG_DWORD /d 1 /f",
                    $"reg add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v AutoDetect /t REG_DWORD /d 0 /f",
                    // Thêm chỉ định miền bypass
                    $"reg add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyOverride /t REG_SZ /d \"<local>\" /f"
                };

                // Add proxy authentication if provided
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    commands.Add($"reg add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyUser /t REG_SZ /d \"{username}\" /f");
                    // The password goes only to the Windows credential store, passed to cmdkey as an
                    // argument list, so neither the registry nor the batch file below holds it.
                    using var cmdkey = Process.Start(new ProcessStartInfo("cmdkey") { ArgumentList = { $"/add:{host}", $"/user:{username}", $"/pass:{password}" }, CreateNoWindow = true });
                }

                // Cấu hình Môi trường (Môi trường variables) cho Node.js, Python và các ứng dụng dựa trên dòng lệnh khác
                string proxyUrl = proxyServer;
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    proxyUrl = $"{username}:{password}@{proxyServer}";
                }

                // Written as setx would (user environment), but not through the batch file.
                Environment.SetEnvironmentVariable("HTTP_PROXY", $"http://{proxyUrl}", EnvironmentVariableTarget.User);
                Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://{proxyUrl}", EnvironmentVariableTarget.User);
                Environment.SetEnvironmentVariable("http_proxy", $"http://{proxyUrl}", EnvironmentVariableTarget.User);
                Environment.SetEnvironmentVariable("https_proxy", $"http://{proxyUrl}", EnvironmentVariableTarget.User);
                Environment.SetEnvironmentVariable("ALL_PROXY", $"http://{proxyUrl}", EnvironmentVariableTarget.User);

                // Flush DNS để đảm bảo không bỏ qua các nỗ lực phân giải
                commands.Add("ipconfig /flushdns");

                // Đặt lại kết nối để ghi đè lên bất kỳ kết nối được lưu đệm nào bỏ qua proxy
                commands.Add("ipconfig /release");
                commands.Add("ipconfig /renew");

                // Khởi động lại dịch vụ giải quyết (resolver)
                commands.Add("net stop dnscache");
                commands.Add("net start dnscache");

                // Cập nhật cài đặt Group Policy để đảm bảo thiết lập proxy áp dụng toàn hệ thống
                commands.Add("gpupdate /force");

                // Tạo và thực thi tập lệnh batch để áp dụng tất cả thiết lập proxy
                string batchFile = Path.Combine(Path.GetTempPath(), "SetProxyCommands.bat");
                // The commands run as one batch file in this order, so later steps such as the DNS
                // flush, lease renewal and gpupdate run after the registry and environment values
                // are written.
                File.WriteAllLines(batchFile, commands);

                // Thực thi tập lệnh batch (đến hết, kể cả release/renew)
                await ExecuteProcessSafelyAsync(batchFile, "");

                // Xóa tệp batch tạm thời
                File.Delete(batchFile);

                // Thiết lập biến môi trường directly trong phiên hiện tại
                Environment.SetEnvironmentVariable("HTTP_PROXY", $"http://{proxyUrl}", EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://{proxyUrl}", EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("http_proxy", $"http://{proxyUrl}", EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("https_proxy", $"http://{proxyUrl}", EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("ALL_PROXY", $"http://{proxyUrl}", EnvironmentVariableTarget.Process);

                // Tạo tệp _curlrc trong thư mục gốc người dùng
                string curlrcPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "_curlrc");

                string curlrcContent = $"proxy={proxyServer}\n";

                // Thêm xác thực nếu sử dụng
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    curlrcContent += $"proxy-user=\"{username}:{password}\"\n";
                }

                // Ghi tệp cấu hình curl
                File.WriteAllText(curlrcPath, curlrcContent);

                // Tạo tệp PAC (proxy.pac) cho các trình duyệt dựa trên Chromium
                string pacFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "proxy.pac");

                // Tạo nội dung PAC với ngoại lệ để bỏ qua các địa chỉ cục bộ
                string pacContent = $@"
function FindProxyForURL(url, host) {{
    if (isPlainHostName(host) || 
        isInNet(host, '10.0.0.0', '255.0.0.0') || 
        isInNet(host, '172.16.0.0', '255.240.0.0') || 
        isInNet(host, '192.168.0.0', '255.255.0.0') || 
        isInNet(host, '127.0.0.0', '255.0.0.0')) {{
        return 'DIRECT';
    }}
    return 'PROXY {proxyServer}';
}}";

                // Ghi tệp PAC
                File.WriteAllText(pacFilePath, pacContent);

                // 9. Đăng ký tệp PAC trong cài đặt hệ thống
                string pacUrl = $"file:///{pacFilePath.Replace("\\", "/")}";
                // The PAC path becomes a file URL by turning backslashes into forward slashes, for
                // example "file:///C:/ProgramData/proxy.pac".
                ExecuteProcessSafely("reg", $"add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v AutoConfigURL /t REG_SZ /d \"{pacUrl}\" /f");

                // Thiết lập proxy cho Firefox (hỗ trợ xác thực)
                SetupFirefoxProxy(host, port, username, password);

                // Thiết lập proxy cho Chrome
                SetupChromeProxy(proxyServer);

                // Tắt EnableAutoDoh của dịch vụ DNS Client
                ExecuteProcessSafely("reg", "add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\Dnscache\\Parameters\" /v EnableAutoDoh /t REG_DWORD /d 0 /f");

                // Cập nhật trạng thái
                _isSystemProxyEnabled = true;
            }
            catch (Exception ex)
            {
                // This method is async void, so the error is shown here; a caller could not catch it.
                MessageBox.Show($"Không thể thiết lập proxy hệ thống: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Kiểm tra giá trị có chứa ký tự đặc biệt của dòng lệnh hay không.
        /// </summary>
        private static bool HasUnsafeCommandCharacters(string value)
        {
            // Returns false for null or empty input, so an empty username or password is allowed
            // here and only skips the authentication steps further down.
            return !string.IsNullOrEmpty(value) && value.IndexOfAny(new[] { '"', '&', '|', '<', '>', '^', '%', '\r', '\n' }) >= 0;
        }
        #endregion

        #region Helper Methods - Proxy Operations

        /// <summary>
        /// Đổi IP cho proxy và cập nhật các ánh xạ liên quan.
        /// </summary>
        private async Task ChangeNewIp(ProxyCredential proxy)
        {
            if (proxy == null)
            {
                return;
            }

            // The index is taken before the request, so the new proxy replaces the row at that
            // position later.
            int index = CredentialsList.IndexOf(proxy);
            // IsChangingIp is always reset in the finally block, including on the early returns
            // for HTTP or API failures.
            IsChangingIp = true;

            try
            {
                string forwardPort = proxy.ForwardPort;
                string oldFullCredential = proxy.FullCredential;
                bool hasForwarding = !string.IsNullOrEmpty(forwardPort);
                // Remembered before any changes, so the system proxy pointer can follow the old
                // credential to its replacement.
                bool isCurrentSystemProxy = ProxyManager.CurrentSystemProxyCredential?.FullCredential == oldFullCredential;

                // Tìm quốc gia và thành phố của proxy hiện tại
                var country = FilteredCountries?.FirstOrDefault(c => c.Code == proxy.Country);
                // The stored country may be either a code or a name. The code is tried first, then
                // a case-insensitive name match.
                if (country == null && !string.IsNullOrEmpty(proxy.Country))
                {
                    country = FilteredCountries?.FirstOrDefault(c => string.Equals(c.Name, proxy.Country, StringComparison.OrdinalIgnoreCase));
                }

                var city = country?.Cities?.Options?.FirstOrDefault(o => o.Name == proxy.City);
                int stickIp = ParseStickIpFromLifetime(proxy.Lifetime);

                var payload = new
                {
                    action = "changeInfoLogin",
                    uid = _proxy.UId,
                    protocol = "http",
                    country = country?.Code ?? "",
                    city = city?.Code ?? "",
                    stickIp = stickIp
                };

                using var httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + GetAuthToken());

                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await httpClient.PostAsync(SelectedDomain.ApiBaseUrl + "/proxy/dan-cu-xoay-ip/actions", content);

                if (!response.IsSuccessStatusCode)
                {
                    MessageBox.Show($"Lỗi kết nối: {response.StatusCode}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string responseJson = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<ChangeProxyResponse>(responseJson);

                // A null or unparsable response body also counts as failure, because
                // result?.Status is then null.
                if (result?.Status != "success")
                {
                    MessageBox.Show("Lỗi: " + (result?.Message ?? "Không thể tạo proxy mới"), "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // InfoLogin is preferred. Credentials is used only when InfoLogin is null or
                // empty.
                string newCredential = result.InfoLogin?.LastOrDefault() ?? result.Credentials?.LastOrDefault();
                // Checked before anything is removed, so the old credential stays stored when no
                // new one came.
                if (string.IsNullOrEmpty(newCredential))
                {
                    MessageBox.Show("Không có credential mới.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Stored files are cleared of the old credential before the new credentials are
                // saved.
                await RemoveOldProxyFromStorageFiles(oldFullCredential);

                // Lưu thông tin đăng nhập mới
                if (result.InfoLogin != null && result.InfoLogin.Any())
                {
                    await SaveNewInfoLoginCredentialsToFile(result.InfoLogin);
                    if (_proxy.InfoLoginCredentials == null)
                    {
                        _proxy.InfoLoginCredentials = new List<string>();
                    }
                    // New entries are appended, so the last element of the response list is the
                    // newest credential.
                    _proxy.InfoLoginCredentials.AddRange(result.InfoLogin);
                }

                if (result.Credentials != null && result.Credentials.Any())
                {
                    await SaveNewCredentialsToFile(result.Credentials);
                    if (_proxy.Credentials == null)
                    {
                        _proxy.Credentials = new List<string>();
                    }
                    _proxy.Credentials.AddRange(result.Credentials);
                }

                ProxyCredential newProxy = CreateProxyCredential(newCredential);
                // The new row shows what was asked for it, and the next edit starts from that.
                newProxy.Country = payload.country;
                newProxy.City = city?.Name;
                newProxy.Lifetime = stickIp.ToString();

                // Chuyển port forwarding sang proxy mới
                if (hasForwarding)
                {
                    // The old forwarding is stopped before the same port is assigned to the new
                    // proxy.
                    await RemoveOldProxyForwarding(oldFullCredential, forwardPort);
                    await TransferProxyForwarding(oldFullCredential, newProxy, forwardPort);
                    newProxy.ForwardPort = forwardPort;
                    // State and IsUsed are copied only when forwarding existed. Otherwise the new
                    // proxy keeps the defaults from CreateProxyCredential.
                    newProxy.State = proxy.State;
                    newProxy.IsUsed = proxy.IsUsed;
                }

                // This runs after the forwarding transfer, so the old keys are removed from every
                // map and moved to the new credential.
                await AddNewProxyMappings(oldFullCredential, newProxy);

                // The range is checked again because the list may have changed while the request
                // was being awaited. An index of -1 means the proxy was not in the list, so no row
                // is replaced.
                if (index >= 0 && index < CredentialsList.Count)
                {
                    CredentialsList[index] = newProxy;
                }

                if (isCurrentSystemProxy)
                {
                    ProxyManager.CurrentSystemProxyCredential = newProxy;
                    UpdateProxyDisplay();
                }

                await CheckProxyAll(newProxy, "Auto");

                MessageBox.Show("Đổi IP thành công!", "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);

                // Analytics receives the old proxy object, not the new one.
                await SendChangeNewIpAnalytics(proxy);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsChangingIp = false;
            }
        }
        #endregion

        #region Helper Methods - Listener Management

        /// <summary>
        /// Dừng forwarder đang chạy cho một proxy cụ thể.
        /// </summary>
        private async Task StopRunningForwarder(string proxyCredential)
        {
            try
            {
                string[] parts = proxyCredential.Split(':');
                if (parts.Length >= 2)
                {
                    // Format: IP:PORT:USERNAME:PASSWORD
                    string proxyServer = $"{parts[0]}:{parts[1]}";

                    // Dừng listener nếu còn hoạt động
                    if (_activeListeners?.ContainsKey(proxyServer) == true)
                    {
                        // Each listener or forwarder is stopped before its entry is removed, so no
                        // running instance is left without a reference. A null dictionary is
                        // skipped.
                        _activeListeners[proxyServer].Stop();
                        _activeListeners.Remove(proxyServer);
                    }

                    // Dừng forwarder nếu còn hoạt động
                    if (_activeForwarders?.ContainsKey(proxyServer) == true)
                    {
                        _activeForwarders[proxyServer].Stop();
                        _activeForwarders.Remove(proxyServer);
                    }
                }
            }
            catch (Exception ex)
            {
                // Lỗi im lặng - không ảnh hưởng đến quy trình chính
            }
        }
        #endregion

    }
}
