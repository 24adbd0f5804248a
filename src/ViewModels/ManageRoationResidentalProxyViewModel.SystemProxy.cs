/*
 * Points the current Windows user's network settings at one host:port proxy, with optional
 * username and password. SetSystemProxyAsync first rejects values containing shell metacharacters
 * using ContainsCommandMetacharacters. It then queues netsh, reg, ipconfig, net and gpupdate
 * commands into a temporary batch file and runs that file. Environment variables, a curl config, a
 * PAC file, browser settings and a DNS-over-HTTPS registry value are written directly instead.
 * _isSystemProxyEnabled is set only when every step finishes, and any exception is shown in a
 * message box.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using ObsaVan.Models;
using System.Windows;
using static ObsaVan.ViewModels.ManageRotationResidentalDetaildViewModel;

namespace ObsaVan.ViewModels
{
    public partial class ManageRoationResidentalProxyViewModel : INotifyPropertyChanged, IProxyViewModel
    {
        /// <summary>
        /// Being async void, callers cannot await completion or see failures. Every exception
        /// thrown inside the try, including after the await, ends in the message box instead of
        /// propagating.
        /// </summary>
        private async void SetSystemProxyAsync(string proxyServer, string username = null, string password = null)
        {
            try
            {
                // Each value is pasted inside quotes into batch and reg command lines. Rejecting
                // quotes, &, |, redirects, ^, % and line breaks keeps a value from ending its
                // quoted argument or starting another command. A null username or password passes
                // this check.
                if (ContainsCommandMetacharacters(proxyServer) || ContainsCommandMetacharacters(username) || ContainsCommandMetacharacters(password))
                {
                    throw new ArgumentException("Thông tin proxy chứa ký tự không hợp lệ");
                }

                var serverParts = proxyServer.Split(':');
                var host = serverParts[0];
                var port = serverParts[1];

                // 1. Thiết lập proxy cơ bản
                var commands = new List<string>
                {
                    $"netsh winhttp set proxy {proxyServer} bypass-list=\"<local>\"",
                    $"reg add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyServer /t REG_SZ /d \"{proxyServer}\" /f",
                    $"reg add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyEnable /t REG_DWORD /d 1 /f",
                    $"reg add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v AutoDetect /t REG_DWORD /d 0 /f",
                    $"reg add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyOverride /t REG_SZ /d \"<local>\" /f"
                };

                // 2. Thêm xác thực nếu cần
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    commands.Add($"reg add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyUser /t REG_SZ /d \"{username}\" /f");
                    // The password goes only to the Windows credential store, passed to cmdkey as an
                    // argument list, so neither the registry nor the batch file below holds it.
                    using var cmdkey = Process.Start(new ProcessStartInfo("cmdkey") { ArgumentList = { $"/add:{host}", $"/user:{username}", $"/pass:{password}" }, CreateNoWindow = true });
                }

                // 3. Thiết lập biến môi trường
                var proxyUrl = proxyServer;
                // Credentials are used only when both username and password are non-empty. A
                // username with no password configures an unauthenticated proxy everywhere,
                // matching the checks before it and the curl step below.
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

                // 4. Xóa cache DNS và refresh network
                commands.Add("ipconfig /flushdns");
                // These commands are appended after the proxy commands, so in the batch file they
                // run only after the registry and netsh settings are written.
                commands.Add("ipconfig /release");
                commands.Add("ipconfig /renew");
                commands.Add("net stop dnscache");
                commands.Add("net start dnscache");
                commands.Add("gpupdate /force");

                // Thực thi tất cả lệnh
                var batchFile = Path.Combine(Path.GetTempPath(), "SetProxyCommands.bat");
                File.WriteAllLines(batchFile, commands);
                // The batch file is written only once the command list is complete. It is deleted
                // only after the await returns, so it must not be removed earlier.
                await ExecuteProcessSafelyAsync(batchFile, "");
                File.Delete(batchFile);

                // 5. Thiết lập biến môi trường cho process hiện tại
                Environment.SetEnvironmentVariable("HTTP_PROXY", $"http://{proxyUrl}", EnvironmentVariableTarget.Process);
                // The User-target writes above reach newly started processes only. These
                // Process-target copies make the proxy visible to this running process and to
                // children it starts later.
                Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://{proxyUrl}", EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("http_proxy", $"http://{proxyUrl}", EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("https_proxy", $"http://{proxyUrl}", EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("ALL_PROXY", $"http://{proxyUrl}", EnvironmentVariableTarget.Process);

                // Ghi file cấu hình cho curl
                var curlrcPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "_curlrc");
                // Only host:port goes into the proxy line. The credentials, when present, get
                // their own quoted proxy-user line.
                var curlrcContent = $"proxy={proxyServer}\n";
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    curlrcContent += $"proxy-user=\"{username}:{password}\"\n";
                }
                File.WriteAllText(curlrcPath, curlrcContent);

                // Thiết lập PAC file
                var pacContent = "\r\nfunction FindProxyForURL(url, host) {\r\n" +
                                 "    if (isPlainHostName(host) || \r\n" +
                                 "        isInNet(host, '10.0.0.0', '255.0.0.0') || \r\n" +
                                 "        isInNet(host, '172.16.0.0', '255.240.0.0') || \r\n" +
                                 "        isInNet(host, '192.168.0.0', '255.255.0.0') || \r\n" +
                                 "        isInNet(host, '127.0.0.0', '255.0.0.0')) {\r\n" +
                                 "        return 'DIRECT';\r\n" +
                                 "    }\r\n" +
                                 $"    return 'PROXY {proxyServer}';\r\n" +
                                 "}";

                // The PAC file sends plain hostnames and the 10/8, 172.16/12, 192.168/16 and 127/8
                // ranges DIRECT. Everything else goes to the proxy.
                var pacFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "proxy.pac");
                File.WriteAllText(pacFile, pacContent);
                var pacUrl = "file:///" + pacFile.Replace("\\", "/");
                ExecuteProcessSafely("reg", $"add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v AutoConfigURL /t REG_SZ /d \"{pacUrl}\" /f");

                // Thiết lập proxy cho Firefox
                SetupFirefoxProxy(host, port, username, password);

                // 8. Thiết lập proxy cho Chrome
                SetupChromeProxy(proxyServer);

                // 9. Tắt DNS over HTTPS trong Windows
                ExecuteProcessSafely("reg", @"add ""HKLM\SYSTEM\CurrentControlSet\Services\Dnscache\Parameters"" /v EnableAutoDoh /t REG_DWORD /d 0 /f");

                // This is reached only if no step above threw.
                _isSystemProxyEnabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Không thể thiết lập proxy hệ thống: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns false for null or empty input, so optional credentials are accepted. Otherwise
        /// it returns true if any listed character occurs anywhere in the value.
        /// </summary>
        private static bool ContainsCommandMetacharacters(string value)
        {
            return !string.IsNullOrEmpty(value)
                && value.IndexOfAny(new[] { '"', '&', '|', '<', '>', '^', '%', '\r', '\n' }) >= 0;
        }
    }
}
