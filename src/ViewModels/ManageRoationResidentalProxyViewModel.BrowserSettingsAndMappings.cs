/*
 * Changes proxy and WebRTC settings for locally installed browsers, finds the machine's public IP,
 * opens a forwarding view for a proxy, and keeps two mapping dictionaries in step with their
 * display collections. Firefox settings are edited as text lines in each profile's user.js.
 * Chromium-style Preferences files are parsed as JSON, changed and rewritten whole. Chrome is also
 * configured machine-wide through policy values under HKLM and a policy JSON file at
 * PolicyFilePath. The WebRTC reset methods undo what the matching configure methods write, and
 * removing a mapping updates the dictionary first, then rebuilds the display and saves through
 * SaveMappingsToFile.
 */
using System.Net;
using System.Windows;
using ObsaVan.Models;
using System.IO;
using System.Text;
using System.ComponentModel;
using ObsaVan.Views;
using Microsoft.AppCenter.Analytics;
using Microsoft.Win32;
using Newtonsoft.Json.Linq; 

namespace ObsaVan.ViewModels
{
public partial class ManageRoationResidentalProxyViewModel : INotifyPropertyChanged, IProxyViewModel 
    {   

    /// <summary>
    /// Removes every line of each Firefox profile's user.js that mentions a proxy preference, then
    /// appends a direct-connection proxy type. Profiles without a user.js are skipped and no file
    /// is created. One try wraps the whole profile loop, so an exception on one profile leaves the
    /// later profiles unprocessed, and the catch drops it without a message.
    /// </summary>
    internal static void ResetFirefoxProxy()
        {
            try
            {
                string firefoxProfilesPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Mozilla", "Firefox", "Profiles");

                if (Directory.Exists(firefoxProfilesPath))
                {
                    // Every subdirectory of Profiles is treated as a profile, whatever its name.
                    foreach (string profile in Directory.GetDirectories(firefoxProfilesPath))
                    {
                        string prefsPath = Path.Combine(profile, "user.js");
                        if (File.Exists(prefsPath))
                        {
                            // Read the file and remove proxy settings
                            string content = File.ReadAllText(prefsPath);
                            // Matching is by substring, so "network.proxy.http" also drops
                            // "network.proxy.http_port" lines, and any commented-out line that
                            // mentions a name is dropped as well.
                            var proxyPatterns = new[] {
                                "network.proxy.type",
                                "network.proxy.http",
                                "network.proxy.http_port",
                                "network.proxy.ssl",
                                "network.proxy.ssl_port",
                                "network.proxy.ftp",
                                "network.proxy.ftp_port",
                                "network.proxy.socks",
                                "network.proxy.socks_port",
                                "network.proxy.share_proxy_settings",
                                "network.proxy.no_proxies_on",
                                "network.proxy.socks_username",
                                "network.proxy.socks_password",
                                "signon.autologin.proxy"
                            };

                            // The file is rebuilt in memory; AppendLine rejoins the kept lines
                            // with the platform newline, so original line endings are replaced and
                            // the result ends with a newline.
                            StringBuilder newContent = new StringBuilder();
                            using (StringReader reader = new StringReader(content))
                            {
                                string line;
                                while ((line = reader.ReadLine()) != null)
                                {
                                    bool skipLine = false;
                                    foreach (string pattern in proxyPatterns)
                                    {
                                        if (line.Contains(pattern))
                                        {
                                            skipLine = true;
                                            break;
                                        }
                                    }

                                    if (!skipLine)
                                    {
                                        newContent.AppendLine(line);
                                    }
                                }
                            }

                            // Add proxy type 0 (direct connection)
                            newContent.AppendLine("user_pref(\"network.proxy.type\", 0);");
                            // Because every existing network.proxy.type line was filtered out
                            // before the append, repeated runs leave exactly one such line in the
                            // file.
                            File.WriteAllText(prefsPath, newContent.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
         /// <summary>
         /// Touches only the Default profile's Preferences file under local application data; other
         /// Chrome profiles are not changed. Declared dynamic so ContainsKey and the indexers bind
         /// at run time to JObject members. Any failure, including unparsable JSON, is caught and
         /// dropped, leaving the file as it was.
         /// </summary>
         internal static void ResetChromeProxy()
        {
            try
            {
                string chromeProfilesPath = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData);

                string prefsPath = Path.Combine(
                    chromeProfilesPath,
                    @"Google\Chrome\User Data\Default\Preferences");
                
                // When the file is missing nothing is created.
                if (File.Exists(prefsPath))
                {
                    // Read Chrome preferences
                    string json = File.ReadAllText(prefsPath);
                    dynamic prefs = JObject.Parse(json);

                    // Reset proxy settings if they exist
                    if (prefs.ContainsKey("proxy"))
                    {
                        // Only these three keys inside "proxy" are overwritten; other keys in that
                        // object stay. If "proxy" is not a JSON object the nested assignment fails
                        // and the catch drops the whole change. The file is rewritten, indented,
                        // only when a "proxy" key existed.
                        prefs["proxy"]["mode"] = "system";
                        prefs["proxy"]["server"] = "";
                        prefs["proxy"]["bypass_list"] = "";

                        // Write back the file
                        File.WriteAllText(prefsPath, prefs.ToString(Newtonsoft.Json.Formatting.Indented));
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// Asks several public lookup services in turn and returns the first response body,
        /// trimmed. The text is not checked to be an IP address; whatever the first responding
        /// service sends is returned. When every service fails, or the client cannot be created,
        /// the same fixed fallback text is returned, so callers always get a string rather than an
        /// exception.
        /// </summary>
        private string GetCurrentPublicIp()
        {
            try
            {
                using (var client = new WebClient())
                {
                    // Sử dụng nhiều dịch vụ để kiểm tra IP
                    string[] services = new[]
                    {
                        "https://api.ipify.org",
                        "https://ipinfo.io/ip",
                        "https://ifconfig.me/ip",
                        "https://icanhazip.com"
                    };

                    // Order decides which service wins: a later service is only asked after every
                    // earlier one has thrown.
                    foreach (var service in services)
                    {
                        try
                        {
                            // A success returns at once; the using block disposes the client on
                            // the way out.
                            return client.DownloadString(service).Trim();
                        }
                        catch
                        {
                            // Thử dịch vụ tiếp theo nếu dịch vụ hiện tại thất bại
                            continue;
                        }
                    }

                    // Reached only after all four requests threw.
                    return "Không thể xác định";
                }
            }
            catch (Exception ex)
            {
                return "Không thể xác định";
            }
        }

         /// <summary>
         /// Runs the Firefox, Edge and Chrome steps synchronously in that order; the awaited
         /// Task.CompletedTask is already finished, so the returned task is complete when the
         /// method returns. The Firefox and Edge steps swallow their own errors, while
         /// ConfigureChromeWebRTC rethrows; putting Chrome last means its exception cannot stop the
         /// other two, and the catch here drops it.
         /// </summary>
         private async Task ConfigureWebRTCProtection()
        {
            try
            {
                // Cấu hình Firefox
                ConfigureFirefoxWebRTC();

                // Cấu hình Edge
                ConfigureEdgeWebRTC();

                // Cấu hình Chrome
                ConfigureChromeWebRTC();

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Appends four WebRTC preferences to user.js in every Firefox profile. Nothing is removed
        /// first, so each call adds another copy of the same four lines; ResetFirefoxWebRTC filters
        /// by substring and therefore removes all copies. One try wraps the loop, so a failure in
        /// one profile stops the rest.
        /// </summary>
        private void ConfigureFirefoxWebRTC()
        {
            try
            {
                string firefoxProfilesPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Mozilla", "Firefox", "Profiles");

                if (Directory.Exists(firefoxProfilesPath))
                {
                    string[] profileDirs = Directory.GetDirectories(firefoxProfilesPath);
                    foreach (var profile in profileDirs)
                    {
                        string prefsPath = Path.Combine(profile, "user.js");
                        // Append mode creates user.js when it does not exist, so unlike the reset
                        // methods this writes to every profile folder.
                        using (StreamWriter sw = new StreamWriter(prefsPath, true))
                        {
                            // Disable WebRTC hoàn toàn hoặc chỉ dùng qua VPN/Proxy
                            sw.WriteLine("user_pref(\"media.peerconnection.enabled\", false);");
                            sw.WriteLine("user_pref(\"media.navigator.enabled\", false);");
                            sw.WriteLine("user_pref(\"media.peerconnection.ice.default_address_only\", true);");
                            sw.WriteLine("user_pref(\"media.peerconnection.ice.no_host\", true);");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Edits only the Default Edge profile's Preferences JSON: it ensures "webrtc" and
        /// "browser" objects exist, sets two WebRTC values and adds the mdns experiment entry once.
        /// For example, an experiments list ["a@1"] becomes
        /// ["a@1","enable-webrtc-hide-local-ips-with-mdns@1"], and a second run finds the name and
        /// leaves the list unchanged. Errors are swallowed.
        /// </summary>
        private void ConfigureEdgeWebRTC()
        {
            try
            {
                // Edge dựa trên Chromium, sử dụng cấu hình tương tự như Chrome
                string edgePreferencesDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft", "Edge", "User Data", "Default");

                string prefsPath = Path.Combine(edgePreferencesDir, "Preferences");

                // No Preferences file means nothing is written or created.
                if (File.Exists(prefsPath))
                {
                    // Đọc file preferences hiện tại
                    string json = File.ReadAllText(prefsPath);
                    dynamic prefs = JObject.Parse(json);

                    // Thêm cấu hình WebRTC
                    if (!prefs.ContainsKey("webrtc"))
                    {
                        prefs["webrtc"] = new JObject();
                    }

                    // Both values are overwritten on every run, so the setting does not depend on
                    // what was there before.
                    prefs["webrtc"]["ip_handling_policy"] = "disable_non_proxied_udp";
                    prefs["webrtc"]["multiple_routes_enabled"] = false;

                    // Thêm policy hạn chế
                    if (!prefs.ContainsKey("browser"))
                    {
                        prefs["browser"] = new JObject();
                    }

                    // Runs through dynamic binding; if "browser" holds something other than an
                    // object this throws and the catch leaves the file untouched.
                    if (!prefs["browser"].ContainsKey("enabled_labs_experiments"))
                    {
                        prefs["browser"]["enabled_labs_experiments"] = new JArray();
                    }

                    var experiments = prefs["browser"]["enabled_labs_experiments"];
                    bool containsWebRTCPolicy = false;

                    foreach (var exp in experiments)
                    {
                        // A substring match on each entry's text, so an entry with a different
                        // suffix, such as "@2", also counts as present and nothing is added.
                        if (exp.ToString().Contains("enable-webrtc-hide-local-ips-with-mdns"))
                        {
                            containsWebRTCPolicy = true;
                            break;
                        }
                    }

                    if (!containsWebRTCPolicy)
                    {
                        // experiments is the same JArray stored inside prefs, so adding to it
                        // changes the document written out next.
                        experiments.Add("enable-webrtc-hide-local-ips-with-mdns@1");
                    }

                    // Lưu thay đổi
                    File.WriteAllText(prefsPath, prefs.ToString(Newtonsoft.Json.Formatting.Indented));
                }
            }
            catch (Exception ex)
            {
            }
        }

 
         /// <summary>
         /// Writes the same WebRTC policy set twice: first as registry values, then as a JSON
         /// policy file. If the registry step throws, the policy file is not written because
         /// control leaves before it. Only the inner message text is carried into the new
         /// exception.
         /// </summary>
         public static void ConfigureChromeWebRTC()
        {
            try
            {
                // Configure via Registry
                ConfigureViaRegistry();
                
                // Also configure via JSON file as a fallback
                ConfigureViaPolicyFile();
            }
            catch (Exception ex)
            {
                // Messages nest, for example "Error configuring Chrome WebRTC policies: Failed to
                // configure WebRTC policies via Registry: " followed by the original message.
                throw new Exception($"Error configuring Chrome WebRTC policies: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens or creates ChromePolicyPath under HKLM with write access and overwrites the four
        /// policy values and one force-install entry. Writing HKLM needs administrator rights;
        /// without them the access error is wrapped and rethrown.
        /// </summary>
        private static void ConfigureViaRegistry()
        {
            try
            {
                using (RegistryKey policyKey = Registry.LocalMachine.CreateSubKey(ChromePolicyPath))
                {
                    // Guards the null case so that SetValue is never called on a missing key.
                    if (policyKey == null)
                        throw new Exception("Unable to access or create Chrome policy registry key.");
                    
                    // Use 'disable_non_proxied_udp' for the main enum policy
                    policyKey.SetValue("WebRtcLocalhostIpHandling", "disable_non_proxied_udp", RegistryValueKind.String);
                    
                    // Set these as they work alongside the main policy
                    policyKey.SetValue("WebRtcUdpPortRange", "0-0", RegistryValueKind.String);
                    // Stored as DWORDs because VerifyConfiguration reads them back with "as int?",
                    // which matches only when the value comes back as an int.
                    policyKey.SetValue("EnableWebRtcHideLocalIpsWithMdns", 1, RegistryValueKind.DWord);
                    // WebRtcEnabled 0 here is the value VerifyConfiguration requires.
                    policyKey.SetValue("WebRtcEnabled", 0, RegistryValueKind.DWord);
                    
                    // Force-install the extension
                    using (RegistryKey extensionsKey = policyKey.CreateSubKey("ExtensionInstallForcelist"))
                    {
                        // The value name "1" is the list slot; it replaces whatever sat in that
                        // slot, and ResetViaRegistry deletes the same name.
                        extensionsKey.SetValue("1", "bppamachkoflopbagkdoflbgfjflfnfl;https://clients2.google.com/service/update2/crx", RegistryValueKind.String);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to configure WebRTC policies via Registry: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates PolicyFileDir when needed, then writes a new JSON object to PolicyFilePath,
        /// replacing any earlier content entirely. The JSON uses booleans where the registry uses
        /// DWORDs, and VerifyConfiguration reads them with ToObject&lt;bool&gt;. The force-install
        /// entry is written as a one-element array holding the same string as the registry slot.
        /// </summary>
        private static void ConfigureViaPolicyFile()
        {
            try
            {
                if (!Directory.Exists(PolicyFileDir))
                {
                    Directory.CreateDirectory(PolicyFileDir);
                }

                // Use 'disable_non_proxied_udp' for the main enum policy
                JObject policyObj = new JObject
                {
                    ["WebRtcLocalhostIpHandling"] = "disable_non_proxied_udp",
                    ["WebRtcUdpPortRange"] = "0-0",
                    ["EnableWebRtcHideLocalIpsWithMdns"] = true,
                    ["WebRtcEnabled"] = false
                };

                // Thêm đến policy
                policyObj["ExtensionInstallForcelist"] = new JArray() { 
                    "bppamachkoflopbagkdoflbgfjflfnfl;https://clients2.google.com/service/update2/crx"
                };

                // Ghi vào file policy
                File.WriteAllText(PolicyFilePath, policyObj.ToString(Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to configure WebRTC policies via JSON file: {ex.Message}");
            }
        }

        // Phương thức kiểm tra cấu hình
        public static bool VerifyConfiguration()
        {
            // Returns true when either source holds the expected values: the registry is checked
            // first, and the policy file only when the key is missing or does not match. Only
            // three policies are compared; the UDP port range and the extension entry are ignored.
            // Any exception, such as a denied registry read or unparsable JSON, yields false.
            try
            {
                // Kiểm tra registry
                using (RegistryKey policyKey = Registry.LocalMachine.OpenSubKey(ChromePolicyPath))
                {
                    if (policyKey != null)
                    {
                        string localhostHandling = policyKey.GetValue("WebRtcLocalhostIpHandling")?.ToString();
                        // "as int?" gives null for a value stored as a string or another kind, so
                        // a string "1" fails the check.
                        int? hideMdns = policyKey.GetValue("EnableWebRtcHideLocalIpsWithMdns") as int?;
                        int? webRtcEnabled = policyKey.GetValue("WebRtcEnabled") as int?;
                        // All three must match; for example a DWORD WebRtcEnabled of 1 falls
                        // through to the file check.
                        if (localhostHandling == "disable_non_proxied_udp" && 
                            hideMdns == 1 && 
                            webRtcEnabled == 0)
                        {
                            return true;
                        }
                    }
                }

                // Kiểm tra file policy
                if (File.Exists(PolicyFilePath))
                {
                    string jsonContent = File.ReadAllText(PolicyFilePath);
                    JObject jsonObj = JObject.Parse(jsonContent);
                    
                    // The "?." operators turn a missing key into null, and null compared with true
                    // or false is false, so an absent policy fails the check.
                    if (jsonObj["WebRtcLocalhostIpHandling"]?.ToString() == "disable_non_proxied_udp" && 
                        jsonObj["EnableWebRtcHideLocalIpsWithMdns"]?.ToObject<bool>() == true &&
                        jsonObj["WebRtcEnabled"]?.ToObject<bool>() == false)
                    {
                        return true;
                    }
                }

                // Neither the registry nor the file matched.
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Phương thức đặt lại chính sách
        private async Task ResetWebRTCProtection()
        {
            // Reverts in the same order as ConfigureWebRTCProtection, so a Chrome exception cannot
            // stop the Firefox and Edge resets; that exception is caught and dropped here.
            try
            {
                ResetFirefoxWebRTC();
                ResetEdgeWebRTC();
                ResetChromeWebRTC();
                // Already complete, so the reset has finished by the time the returned task is
                // observed.
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// For each profile that has a user.js, drops every line that mentions one of the four
        /// WebRTC preferences written by ConfigureFirefoxWebRTC, including duplicate copies, and
        /// appends one line that enables peer connections again. Profiles without a user.js are
        /// skipped.
        /// </summary>
        private void ResetFirefoxWebRTC()
        {
            try
            {
                string firefoxProfilesPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Mozilla", "Firefox", "Profiles");

                if (Directory.Exists(firefoxProfilesPath))
                {
                    string[] profileDirs = Directory.GetDirectories(firefoxProfilesPath);
                    foreach (var profile in profileDirs)
                    {
                        string prefsPath = Path.Combine(profile, "user.js");
                        if (File.Exists(prefsPath))
                        {
                            string content = File.ReadAllText(prefsPath);
                            // Substring patterns, so lines that only contain these names, such as
                            // commented ones, are removed too.
                            var webRtcPatterns = new[] {
                                "media.peerconnection.enabled",
                                "media.navigator.enabled",
                                "media.peerconnection.ice.default_address_only",
                                "media.peerconnection.ice.no_host"
                            };

                            StringBuilder newContent = new StringBuilder();
                            using (StringReader reader = new StringReader(content))
                            {
                                string line;
                                while ((line = reader.ReadLine()) != null)
                                {
                                    bool skipLine = false;
                                    foreach (string pattern in webRtcPatterns)
                                    {
                                        if (line.Contains(pattern))
                                        {
                                            skipLine = true;
                                            break;
                                        }
                                    }

                                    if (!skipLine)
                                    {
                                        newContent.AppendLine(line);
                                    }
                                }
                            }

                            // Bật lại WebRTC
                            newContent.AppendLine("user_pref(\"media.peerconnection.enabled\", true);");
                            // The rewritten file sets only media.peerconnection.enabled; the other
                            // three preferences no longer appear in user.js.
                            File.WriteAllText(prefsPath, newContent.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Reverts the Default Edge profile's Preferences: the two WebRTC values are set to
        /// "default" and true rather than removed, and every experiment entry that mentions the
        /// mdns name is dropped. Once the JSON parses, the file is rewritten even when nothing
        /// changed. Errors are swallowed.
        /// </summary>
        private void ResetEdgeWebRTC()
        {
            try
            {
                string edgePrefsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft", "Edge", "User Data", "Default", "Preferences");

                if (File.Exists(edgePrefsPath))
                {
                    string json = File.ReadAllText(edgePrefsPath);
                    dynamic prefs = JObject.Parse(json);

                    // Xóa cấu hình WebRTC
                    if (prefs.ContainsKey("webrtc"))
                    {
                        // Dynamic binding again; a "webrtc" value that is not an object makes this
                        // throw and the file stays as it was.
                        prefs["webrtc"]["ip_handling_policy"] = "default";
                        prefs["webrtc"]["multiple_routes_enabled"] = true;
                    }

                    // Xóa cấu hình trong experiments
                    if (prefs.ContainsKey("browser"))
                    {
                        // "as JObject" gives null for a non-object "browser", which skips the
                        // experiment cleanup instead of throwing.
                        var browserObj = prefs["browser"] as JObject;
                        if (browserObj != null && browserObj.ContainsKey("enabled_labs_experiments"))
                        {
                            var experiments = prefs["browser"]["enabled_labs_experiments"] as JArray;
                            JArray newExperiments = new JArray();

                            foreach (var exp in experiments)
                            {
                                if (!exp.ToString().Contains("enable-webrtc-hide-local-ips-with-mdns"))
                                {
                                    newExperiments.Add(exp);
                                }
                            }

                            // Surviving entries keep their order; the new array replaces the old
                            // one in the document.
                            prefs["browser"]["enabled_labs_experiments"] = newExperiments;
                        }
                    }

                    File.WriteAllText(edgePrefsPath, prefs.ToString(Newtonsoft.Json.Formatting.Indented));
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Clears the registry policies first and the policy file second; if the registry step
        /// throws, the file is left in place and the wrapped error goes to the caller.
        /// </summary>
        public static void ResetChromeWebRTC()
        {
            try
            {
                ResetViaRegistry();
                ResetViaPolicyFile();
            }
            catch (Exception ex)
            {
                throw new Exception($"Error resetting Chrome WebRTC policies: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens ChromePolicyPath with write access and deletes the four policy values and the
        /// force-install slot "1"; a missing key is skipped. DeleteValue with false does not throw
        /// for absent values, so repeated resets succeed. Afterwards the Chrome subkey of
        /// SOFTWARE\Policies\Google is deleted only when it holds no values and no subkeys.
        /// </summary>
        private static void ResetViaRegistry()
        {
            try
            {
                using (RegistryKey policyKey = Registry.LocalMachine.OpenSubKey(ChromePolicyPath, true))
                {
                    if (policyKey != null)
                    {
                        policyKey.DeleteValue("WebRtcLocalhostIpHandling", false);
                        policyKey.DeleteValue("WebRtcUdpPortRange", false);
                        policyKey.DeleteValue("EnableWebRtcHideLocalIpsWithMdns", false);
                        policyKey.DeleteValue("WebRtcEnabled", false);

                        // Xóa extension
                        using (RegistryKey extensionsKey = policyKey.OpenSubKey("ExtensionInstallForcelist", true))
                        {
                            if (extensionsKey != null)
                            {
                                // Only slot "1" is removed; any other entries in the forcelist
                                // stay.
                                extensionsKey.DeleteValue("1", false);
                            }
                        }
                    }
                }

                // Xóa key Google\Chrome nếu trống
                using (RegistryKey chromeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Google", true))
                {
                    if (chromeKey != null)
                    {
                        using (RegistryKey policyKey = chromeKey.OpenSubKey("Chrome", true))
                        {
                            // An emptied ExtensionInstallForcelist subkey still counts as a
                            // subkey, so in that case the Chrome key is kept.
                            if (policyKey != null && policyKey.SubKeyCount == 0 && policyKey.ValueCount == 0)
                            {
                                // With false, a Chrome subkey that is already gone does not raise
                                // an error.
                                chromeKey.DeleteSubKey("Chrome", false);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to reset WebRTC policies via Registry: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes the policy file, then removes PolicyFileDir only when it holds no files. The
        /// non-recursive Delete raises an error for a directory that still has content, and that
        /// error is wrapped and rethrown.
        /// </summary>
        private static void ResetViaPolicyFile()
        {
            try
            {
                if (File.Exists(PolicyFilePath))
                {
                    File.Delete(PolicyFilePath);
                }

                // Xóa thư mục nếu trống
                if (Directory.Exists(PolicyFileDir) && Directory.GetFiles(PolicyFileDir).Length == 0)
                {
                    Directory.Delete(PolicyFileDir, false);
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to reset WebRTC policies via JSON file: {ex.Message}");
            }
        }
         /// <summary>
         /// Gets a proxy ready and opens LDPlayerProxyView for it: it assigns a forward port when
         /// none is set and stops if none can be assigned, runs one outstanding check, splits
         /// FullCredential into host and resource id, shows the view and then records an analytics
         /// event. FullCredential must have at least three colon-separated fields. Being async
         /// void, the caller cannot await it or observe its exceptions.
         /// </summary>
         private async void ForwardProxyToLDPlayer(ManageRoationResidentalProxyModel.ProxyCredential proxy)
        {
            // "N/A" counts as no port, the same as null or empty.
            if (string.IsNullOrEmpty(proxy.ForwardPort) || proxy.ForwardPort == "N/A")
            {
                await RandomPortAsync(proxy, TaskType.AssignTo);
                // RandomPortAsync has already told the user why no port was assigned.
                if (string.IsNullOrEmpty(proxy.ForwardPort) || proxy.ForwardPort == "N/A") return;
            }

            // Ensure the proxy is checked
            if (proxy.Ping == null)
            {
                // Only one check runs: the ping check when Ping is null, otherwise the real-IP
                // check when RealIp is null, and neither when both are set.
                await CheckProxyPing(proxy, TaskType.Check);
            }
            else if (proxy.RealIp == null)
            {
                await CheckRealIp(proxy);
            }

            // Parse proxy details
            var proxyAuthInfo = proxy.FullCredential.Split(':');
            // For "host:8000:abc", proxyHost is "host", proxyPort is "8000" and proxyAuthId is
            // "abc"; any fields after the third are ignored.
            var proxyHost = proxyAuthInfo[0];
            var proxyPort = proxyAuthInfo[1];
            var proxyAuthId = proxyAuthInfo[2];

            // Written back onto the proxy before the view opens, so the view receives the parsed
            // host and resource id.
            proxy.Ip = proxyHost;
            proxy.ResourceId = proxyAuthId;

            // Open the proxy view
                new LDPlayerProxyView(Application.Current.MainWindow, proxy).Show();
            // Analytics runs only after the view is shown, so the view opens even when event
            // sending fails inside the try.
            var analyticsService = new AnalyticsService();
                string clientId = AnalyticsService.GetClientId();
                try
                {
                    var eventParameters = new Dictionary<string, object>
                    {
                        { "event_category", "Forward Proxy to LDPlayer" },
                        { "event_label", "ForwardProxyToLDPlayer_Activated" },
                        { "proxy_id", proxy?.UId ?? "unknown" },
                        { "forward_port", proxy.ForwardPort ?? "N/A" },
                        { "proxy_ip", proxy.Ip ?? "unknown" },
                        { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                    };

                    // The same properties are sent twice, once through AnalyticsService and once
                    // through App Center; TrackEvent takes string values, which is why a string
                    // dictionary is built again.
                    await analyticsService.SendEventAsync(clientId, "Forward_Proxy_to_LDPlayer", eventParameters);
                    var properties = new Dictionary<string,string>{
                        { "event_category", "Forward Proxy to LDPlayer" },
                        { "event_label", "ForwardProxyToLDPlayer_Activated" },
                        { "proxy_id", proxy?.UId ?? "unknown" },
                        { "forward_port", proxy.ForwardPort ?? "N/A" },
                        { "proxy_ip", proxy.Ip ?? "unknown" },
                        { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                    };
                     // Any failure in either send is caught and ignored.
                     Analytics.TrackEvent("Forward_Proxy_to_LDPlayer", properties);
                }
                catch (Exception ex)
                {
                    // Ignore errors silently - don't disrupt user experience
                }
        }
        /// <summary>
        /// Rebuilds AppProxyMappingsDisplay from _appProxyMappings after clearing it. Values are
        /// "address|type", with extra fields ignored and entries of fewer than two fields left out.
        /// For example, key "D:\apps\tool.exe" with value "host:8000|http" shows name "tool",
        /// address "host:8000" and type "http".
        /// </summary>
        private void UpdateAppMappingsDisplay()
        {
            AppProxyMappingsDisplay.Clear();
            foreach (var kvp in _appProxyMappings)
            {
                var values = kvp.Value.Split('|');
                if (values.Length >= 2)
                {

                    AppProxyMappingsDisplay.Add(new AppProxyMapping
                    {
                        ApplicationPath = kvp.Key,
                        ApplicationName = Path.GetFileNameWithoutExtension(kvp.Key),
                        ProxyAddress = values[0],
                        ProxyType = values[1]
                    });
                }
            }
        }
        /// <summary>
        /// Rebuilds BrowserProfileMappingsDisplay from _browserProfileProxyMappings. Keys are
        /// "browser|profile" and values are "address|type" with an optional third id field. For
        /// example, key "Google Chrome|Profile 1" with value "host:8000|socks5|42" gives ProxyId
        /// "42", and without the third field ProxyId is an empty string. Entries with fewer than
        /// two parts on either side are not shown.
        /// </summary>
        private void UpdateBrowserMappingsDisplay()
        {
            BrowserProfileMappingsDisplay.Clear();
            foreach (var kvp in _browserProfileProxyMappings)
            {
                var keyParts = kvp.Key.Split('|');
                var valueParts = kvp.Value.Split('|');
                if (keyParts.Length >= 2 && valueParts.Length >= 2)
                {

                    BrowserProfileMappingsDisplay.Add(new BrowserProfileMapping
                    {
                        BrowserName = keyParts[0],
                        ProfileName = keyParts[1],
                        ProxyAddress = valueParts[0],
                        ProxyType = valueParts[1],
                        MappingKey = kvp.Key,  // Store the original key for deletion
                        ProxyId =  valueParts.Length > 2 ? valueParts[2] : ""
                    });
                }
            }
        }
        /// <summary>
        /// Removes one application mapping, then rebuilds the display, saves and confirms, in that
        /// order. A null, empty or unknown path returns silently with no message. Unlike browser
        /// removal, no application settings are reverted. Errors, including from
        /// SaveMappingsToFile, are shown in a message box; by then the dictionary entry may already
        /// be gone.
        /// </summary>
        private void RemoveAppMapping(string applicationPath)
        {
            try
            {
                if (string.IsNullOrEmpty(applicationPath) || !_appProxyMappings.ContainsKey(applicationPath))
                    return;

                // Xóa khỏi từ điển
                _appProxyMappings.Remove(applicationPath);
                UpdateAppMappingsDisplay();  // Cập nhật giao diện
                SaveMappingsToFile();        // Lưu thay đổi vào file
                MessageBox.Show("Đã được xóa thành công.");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Lỗi khi xóa : {ex.Message}");
            }
        }
        /// <summary>
        /// Reverts the browser profile named in the key, then removes the mapping, rebuilds the
        /// display, saves and confirms. Unknown keys, or keys that do not split into exactly two
        /// parts, return silently and the mapping stays. An unrecognised browser name skips the
        /// cleanup but still removes the mapping. A cleanup error reaches the outer catch before
        /// removal, so the mapping is kept and nothing is saved.
        /// </summary>
        public void RemoveBrowserMapping(string browserProfileKey)
        {
            try
            {
                if (string.IsNullOrEmpty(browserProfileKey) || !_browserProfileProxyMappings.ContainsKey(browserProfileKey))
                    return;

                // Phân tích khóa
                var parts = browserProfileKey.Split('|');
                // A profile name containing '|' makes more than two parts, so a key such as
                // "Google Chrome|Work|x" returns here unchanged.
                if (parts.Length != 2) return;

                string browserName = parts[0];
                string profileName = parts[1];
                // RESET PROFILE TO ORIGINAL STATE
                switch (browserName)
                {
                    case "Google Chrome":
                        string chromeUserDataDir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            @"Google\Chrome\User Data");
                            
                        // The profile name is used directly as the folder under User Data, for
                        // example "Default" or "Profile 1".
                        string prefsPath = Path.Combine(chromeUserDataDir, profileName, "Preferences");
                        
                        if (File.Exists(prefsPath))
                        {
                            try
                            {
                                // Read Chrome preferences
                                string json = File.ReadAllText(prefsPath);
                                // Unlike ResetChromeProxy, which sets the proxy mode to system,
                                // this removes the whole "proxy" and "webrtc" objects and writes
                                // compact JSON back.
                                JObject prefs = JObject.Parse(json);
                                
                                // Remove proxy settings completely
                                if (prefs.ContainsKey("proxy"))
                                {
                                    prefs.Remove("proxy");
                                }
                                
                                // Remove WebRTC settings completely
                                if (prefs.ContainsKey("webrtc"))
                                {
                                    prefs.Remove("webrtc");
                                }
                                
                                // Clean up experiment flags that might be related to WebRTC
                                if (prefs.ContainsKey("browser"))
                                {
                                    var browserObj = prefs["browser"] as JObject;
                                    if (browserObj != null && browserObj.ContainsKey("enabled_labs_experiments"))
                                    {
                                        var experiments = browserObj["enabled_labs_experiments"] as JArray;
                                        
                                        if (experiments != null)
                                        {
                                            // Create a new array without webrtc-related experiments
                                            JArray cleanedExperiments = new JArray();
                                            foreach (var exp in experiments)
                                            {
                                                // The "webrtc" test is case-sensitive and matches
                                                // anywhere in the entry text.
                                                string expStr = exp.ToString();
                                                // Only experiments whose text contains "webrtc" are
                                                // dropped, such as the one the launch adds.
                                                if (!expStr.Contains("webrtc"))
                                                {
                                                    cleanedExperiments.Add(exp);
                                                }
                                            }
                                            
                                            // Replace with cleaned array
                                            browserObj["enabled_labs_experiments"] = cleanedExperiments;
                                        }
                                    }
                                }
                                
                                // Write back the cleaned preferences
                                File.WriteAllText(prefsPath, prefs.ToString(Newtonsoft.Json.Formatting.None));
                            }
                            catch (Exception ex)
                            {
                                // Rethrowing sends the error to the outer catch, which skips
                                // removing the mapping.
                                throw;
                            }
                        }
                        break;

                    case "Microsoft Edge":
                        string edgeUserDataDir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            @"Microsoft\Edge\User Data");
                            
                        // Same layout as the Chrome case: the profile name is the folder under
                        // User Data.
                        string edgePreferencesPath = Path.Combine(edgeUserDataDir, profileName, "Preferences");
                        
                        if (File.Exists(edgePreferencesPath))
                        {
                            try
                            {
                                // Similar cleaning for Edge
                                string json = File.ReadAllText(edgePreferencesPath);
                                JObject prefs = JObject.Parse(json);
                                
                                // Clean proxy and WebRTC settings (similar to Chrome)
                                if (prefs.ContainsKey("proxy"))
                                {
                                    prefs.Remove("proxy");
                                }
                                
                                if (prefs.ContainsKey("webrtc"))
                                {
                                    prefs.Remove("webrtc");
                                }
                                
                                if (prefs.ContainsKey("browser"))
                                {
                                    var browserObj = prefs["browser"] as JObject;
                                    if (browserObj != null && browserObj.ContainsKey("enabled_labs_experiments"))
                                    {
                                        var experiments = browserObj["enabled_labs_experiments"] as JArray;
                                        
                                        if (experiments != null)
                                        {
                                            JArray cleanedExperiments = new JArray();
                                            foreach (var exp in experiments)
                                            {
                                                string expStr = exp.ToString();
                                                if (!expStr.Contains("webrtc"))
                                                {
                                                    cleanedExperiments.Add(exp);
                                                }
                                            }
                                            
                                            browserObj["enabled_labs_experiments"] = cleanedExperiments;
                                        }
                                    }
                                }
                                
                                // Written back compact, the same as the Chrome case.
                                File.WriteAllText(edgePreferencesPath, prefs.ToString(Newtonsoft.Json.Formatting.None));
                            }
                            catch (Exception ex)
                            {
                                throw;
                            }
                        }
                        break;
                        
                    case "Mozilla Firefox":
                        string firefoxDir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            @"Mozilla\Firefox");
                        
                        // An existing profile folder of that name, else profileName.default as the launch made it
                        string firefoxProfileDir = profileName.Replace(" ", "").Replace(".", "");
                        // Uses Profiles\<profileName> when that folder exists; otherwise it strips
                        // spaces and dots and adds ".default", so "My Profile.1" becomes
                        // "MyProfile1.default".
                        string firefoxProfilePath = Directory.Exists(Path.Combine(firefoxDir, "Profiles", profileName)) ? Path.Combine(firefoxDir, "Profiles", profileName) : Path.Combine(firefoxDir, "Profiles", firefoxProfileDir + ".default");
                            
                        // Only user.js is edited; when it does not exist the profile is left as it
                        // is and the mapping is still removed.
                        string prefsFile = Path.Combine(firefoxProfilePath, "user.js");
                        
                        if (File.Exists(prefsFile))
                        {
                            try
                            {
                                // Read all preferences
                                string[] lines = File.ReadAllLines(prefsFile);
                                List<string> cleanedLines = new List<string>();
                                
                                // Keep only non-proxy and non-webrtc related settings
                                foreach (string line in lines)
                                {
                                    // A wider filter than ResetFirefoxProxy: any line containing
                                    // one of these four case-sensitive substrings is dropped, and
                                    // a direct-connection proxy type is appended after the kept
                                    // lines.
                                    if (!line.Contains("webrtc") && 
                                        !line.Contains("media.peerconnection") &&
                                        !line.Contains("media.navigator") &&
                                        !line.Contains("network.proxy"))
                                    {
                                        cleanedLines.Add(line);
                                    }
                                }
                                
                                // Add direct connection type
                                cleanedLines.Add("user_pref(\"network.proxy.type\", 0);");
                                
                                // Write back cleaned preferences
                                File.WriteAllLines(prefsFile, cleanedLines);
                            }
                            catch (Exception ex)
                            {
                                // Rethrown so the outer catch reports it and the mapping is kept.
                                throw;
                            }
                        }
                        break;
                }

                // Xóa khỏi từ điển
                _browserProfileProxyMappings.Remove(browserProfileKey);
                // The display is rebuilt after removal so the deleted row disappears before the
                // file is saved.
                UpdateBrowserMappingsDisplay();  // Cập nhật giao diện
                SaveMappingsToFile();            // Lưu thay đổi vào file
                // Shown only after both the profile cleanup and SaveMappingsToFile succeed.
                MessageBox.Show("Đã xóa cấu hình proxy và WebRTC, đặt lại profile về mặc định thành công.");
            }
            catch (Exception ex)
            {
                // If SaveMappingsToFile throws, the dictionary entry is already removed and the
                // display already rebuilt when this message appears.
                MessageBox.Show($"Lỗi khi xóa và reset profile: {ex.Message}");
            }
        }
    }
}
