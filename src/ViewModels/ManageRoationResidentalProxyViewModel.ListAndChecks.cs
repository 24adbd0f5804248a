/*
 * Loads the logged-in user's rotating residential packages from the selected domain's API into
 * ProxyList and merges in the credentials saved on this machine. It also wires the per-credential
 * forwarding commands and restores the app and browser mappings from file. OpenDetail stores this
 * instance in the static SharedViewModel. The detail page's view model then reads and writes the
 * same forwarder and mapping dictionaries instead of its own. The static helpers split a
 * credential string to measure its latency and exit IP, then send analytics. Other helpers edit
 * Chrome, Edge and Firefox profile settings so that WebRTC stays on the proxied route.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObsaVan.Commands;
using ObsaVan.Models;
using ObsaVan.Services;
using ObsaVan.Views;
using static ObsaVan.Models.ManageRoationResidentalProxyModel;

namespace ObsaVan.ViewModels
{
    /// <summary>
    /// The rotating residential package list: loads the packages, shows the credentials of the
    /// selected one and offers the forwarding actions on each credential.
    /// </summary>
    public partial class ManageRoationResidentalProxyViewModel : INotifyPropertyChanged, IProxyViewModel
    {
        private const int MinPort = 50000;
        private const int MaxPort = 65000;

        private static readonly string ChromePolicyPath = @"SOFTWARE\Policies\Google\Chrome";
        /// <summary>
        /// Chrome reads the JSON files in this managed policies folder as machine-wide policy. The
        /// folder lies under Program Files.
        /// </summary>
        private static readonly string PolicyFileDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Google", "Chrome", "Application", "policies", "managed");
        private static readonly string PolicyFilePath = Path.Combine(PolicyFileDir, "webrtc_policy.json");

        private static class TaskType
        {
            public const string AssignTo = "AssignTo";
            public const string Check = "Check";
        }

        private bool _isLoading;
        private bool _isSystemProxyEnabled;
        private ProxyItem _selectedProxy;
        // Never set: the local forwarder is the HTTP listener.
        private bool isUsingSocks5;
        // Upstream "ip:port" → SOCKS5 forwarder.
        internal Dictionary<string, Socks5ProxyForwarder> _activeForwarders = new Dictionary<string, Socks5ProxyForwarder>();

        /// <summary>
        /// The list the detail page works with: the one that opened it.
        /// </summary>
        internal static ManageRoationResidentalProxyViewModel SharedViewModel { get; set; }

        public ManageRoationResidentalProxyViewModel()
        {
            // Set first, because LoadProxyListAsync, started at the end of the constructor, builds
            // its URL from SelectedDomain.ApiBaseUrl.
            SelectedDomain = DomainManager.GetDefaultDomain();

            RandomPortCommand = new RelayCommand<ProxyCredential>(async proxy => await RandomPortAsync(proxy, ""));
            ChoicePortCommand = new RelayCommand<ProxyCredential>(async proxy => await ChoicePortForward(proxy));
            AssignToApplicationCommand = new RelayCommand<ProxyCredential>(AssignToApplication);
            AssignToBrowserProfileCommand = new RelayCommand<ProxyCredential>(AssignToBrowserProfile);
            ForwardProxyToLDPlayerCommand = new RelayCommand<ProxyCredential>(ForwardProxyToLDPlayer);
            DisableForwardSystemCommand = new RelayCommand<object>(async _ => await DisableForwardSystemAsync());
            RemoveAppMappingCommand = new RelayCommand<string>(RemoveAppMapping);
            RemoveBrowserMappingCommand = new RelayCommand<string>(RemoveBrowserMapping);
            OpenDetailCommand = new RelayCommand<ProxyItem>(OpenDetail);

            // The mappings are read before the two display collections are refreshed, so the lists
            // show the restored entries.
            LoadMappingsFromFile();
            UpdateAppMappingsDisplay();
            UpdateBrowserMappingsDisplay();
            // Not awaited, so the constructor returns before the list arrives. Errors inside are
            // caught there and shown in a message box, and IsLoading tells the view the load is
            // still running.
            _ = LoadProxyListAsync();
        }

        public DomainProfile SelectedDomain { get; set; }

        public bool IsLoading
        {
            get => _isLoading;
            set { _isLoading = value; OnPropertyChanged(); }
        }

        public bool IsSystemProxyEnabled
        {
            get => _isSystemProxyEnabled;
            set { _isSystemProxyEnabled = value; OnPropertyChanged(); }
        }

        public ProxyItem SelectedProxy
        {
            get => _selectedProxy;
            set { _selectedProxy = value; OnPropertyChanged(); }
        }

        public ObservableCollection<AppProxyMapping> AppProxyMappingsDisplay { get; } = new ObservableCollection<AppProxyMapping>();
        public ObservableCollection<BrowserProfileMapping> BrowserProfileMappingsDisplay { get; } = new ObservableCollection<BrowserProfileMapping>();

        public ICommand RandomPortCommand { get; }
        public ICommand ChoicePortCommand { get; }
        public ICommand AssignToApplicationCommand { get; }
        public ICommand AssignToBrowserProfileCommand { get; }
        public ICommand ForwardProxyToLDPlayerCommand { get; }
        public ICommand DisableForwardSystemCommand { get; }
        public ICommand RemoveAppMappingCommand { get; }
        public ICommand RemoveBrowserMappingCommand { get; }
        public ICommand OpenDetailCommand { get; }

        /// <summary>
        /// Reads the rotating residential packages of the logged-in user; without a login nothing
        /// is read.
        /// </summary>
        internal async Task LoadProxyListAsync()
        {
            // With no token the method returns before touching IsLoading or ProxyList, so any list
            // already shown stays as it is.
            string accessToken = BuyDetailProxyUSAViewModel.GetAuthToken();
            if (string.IsNullOrEmpty(accessToken))
            {
                return;
            }

            IsLoading = true;
            try
            {
                // A new HttpClient with the bearer header is made for each load and disposed when
                // the method ends.
                using var client = new HttpClient();
                client.DefaultRequestHeaders.Add("Authorization", $"Bearer {accessToken}");
                var response = await client.GetAsync(SelectedDomain.ApiBaseUrl + "/proxy/dan-cu-xoay-ip/running");
                if (!response.IsSuccessStatusCode)
                {
                    // Shows the numeric status, for example 401. The return leaves ProxyList
                    // untouched, and the finally block still clears IsLoading.
                    MessageBox.Show($"Không tải được danh sách proxy: {(int)response.StatusCode}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // A null reply or a null Proxies list falls back to an empty list. The loop then
                // adds nothing after the Clear, so ProxyList ends up empty.
                var result = JsonConvert.DeserializeObject<ManageRoationResidentalProxyModel.ProxyResponse>(await response.Content.ReadAsStringAsync());
                // The old entries are cleared only once a successful reply has arrived, so a
                // failed request or a thrown exception before this point keeps the previous list.
                ProxyList.Clear();
                foreach (var item in result?.Proxies ?? new List<ProxyItem>())
                {
                    // Credentials made on this machine (change login / change IP) are merged in.
                    await item.LoadSavedCredentialsFromFiles();
                    // Each item is added only after its saved credentials are merged, so an entry
                    // never appears with partial credentials. Items appear one at a time as each
                    // await completes.
                    ProxyList.Add(item);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi tải danh sách proxy: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void OpenDetail(ProxyItem item)
        {
            var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
            // A null item or no open MainScreen window makes the call do nothing.
            if (item == null || mainWindow == null)
            {
                return;
            }

            // Set before the detail page is created, so the detail view model's GetSharedViewModel
            // finds this instance instead of creating a new list view model.
            SharedViewModel = this;
            // The page area holds one page at a time: the list is replaced by the detail page.
            mainWindow.ProxyPages.Children.Clear();
            mainWindow.ProxyPages.Children.Add(new ManageRoationResidentalDetaild(item));
        }

        private static (string host, string port, string user, string pass) SplitCredential(ProxyCredential proxy)
        {
            var parts = proxy.FullCredential.Split(':');
            return (parts[0], parts.Length > 1 ? parts[1] : "", parts.Length > 2 ? parts[2] : "", string.Join(":", parts.Skip(3)));
        }

        /// <summary>
        /// Measures the latency through the credential and writes "&lt;n&gt; ms" or "N/A" to Ping.
        /// type only tags the analytics event.
        /// </summary>
        internal static async Task CheckProxyPing(ProxyCredential proxy, string type)
        {
            if (proxy == null) return;

            // The placeholder text and the checked flag are set before the await, so the row shows
            // progress while the check runs.
            proxy.Ping = "Checking...";
            proxy.IsPingChecked = true;
            try
            {
                var (host, port, user, pass) = SplitCredential(proxy);
                var (_, latency) = await new ProxyChecker().CheckProxyLatencyAsync(host, port, "", user, pass);
                // A latency of -1 means the check failed and shows "N/A". A value of 123 shows
                // "123 ms".
                proxy.Ping = latency != -1 ? $"{latency} ms" : "N/A";
            }
            catch (Exception)
            {
                proxy.Ping = "N/A";
            }

            // Analytics run only after Ping holds its final text and sit in their own try. A
            // failure to send is ignored and cannot change the displayed result.
            try
            {
                var eventParams = new Dictionary<string, string>
                {
                    { "event_category", "Check Proxy Ping" },
                    { "event_label", "CheckProxyPing" },
                    { "proxy_id", proxy.UId ?? "unknown" },
                    { "ping_result", proxy.Ping },
                    { "type", type ?? "unknown" },
                    { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                };
                // The same parameters go to two sinks. AnalyticsService receives them with the
                // values boxed as object, and App Center receives the string dictionary as is.
                await new AnalyticsService().SendEventAsync(AnalyticsService.GetClientId(), "Check_Proxy_Ping", eventParams.ToDictionary(k => k.Key, v => (object)v.Value));
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Check_Proxy_Ping", eventParams);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Finds the exit address of the credential and writes it, or "N/A", to RealIp.
        /// </summary>
        internal static async Task CheckRealIp(ProxyCredential proxy)
        {
            if (proxy == null) return;

            proxy.RealIp = "Checking...";
            proxy.IsRealIpChecked = true;
            try
            {
                var (host, port, user, pass) = SplitCredential(proxy);
                var (success, realIp) = await new ProxyChecker().CheckProxyRealIpAsync(host, port, "", user, pass);
                // On failure realIp is ignored and "N/A" is shown.
                proxy.RealIp = success ? realIp : "N/A";
            }
            catch (Exception)
            {
                proxy.RealIp = "N/A";
            }

            try
            {
                var eventParams = new Dictionary<string, string>
                {
                    { "event_category", "Check Real IP" },
                    { "event_label", "CheckRealIp" },
                    { "proxy_id", proxy.UId ?? "unknown" },
                    { "real_ip_result", proxy.RealIp },
                    { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                };
                // Sent the same way as the ping event. Any exception is swallowed so the displayed
                // RealIp stays.
                await new AnalyticsService().SendEventAsync(AnalyticsService.GetClientId(), "Check_Real_IP", eventParams.ToDictionary(k => k.Key, v => (object)v.Value));
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Check_Real_IP", eventParams);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// WebRTC may only use the proxied route in this Chrome profile.
        /// </summary>
        internal static void ConfigureProfileSpecificChromeWebRTC(JObject preferences)
        {
            // A missing "webrtc" entry, or one that is not an object, is replaced by a new empty
            // object before the two settings are written into it.
            if (preferences["webrtc"] is not JObject webrtc)
            {
                preferences["webrtc"] = webrtc = new JObject();
            }
            // Keeps WebRTC from sending UDP traffic that does not go through the proxy.
            webrtc["ip_handling_policy"] = "disable_non_proxied_udp";
            // Limits WebRTC to the default route instead of trying every network interface.
            webrtc["multiple_routes_enabled"] = false;
        }

        /// <summary>
        /// As for Chrome, plus the mDNS flag that ConfigureEdgeWebRTC sets.
        /// </summary>
        internal static void ConfigureProfileSpecificEdgeWebRTC(JObject preferences)
        {
            // Edge profiles get the same WebRTC settings as Chrome first. The lab flag is then
            // added to browser.enabled_labs_experiments, creating the object and array if they are
            // missing.
            ConfigureProfileSpecificChromeWebRTC(preferences);
            if (preferences["browser"] is not JObject browser)
            {
                preferences["browser"] = browser = new JObject();
            }
            if (browser["enabled_labs_experiments"] is not JArray experiments)
            {
                browser["enabled_labs_experiments"] = experiments = new JArray();
            }
            // Any entry whose text contains the flag name counts as present, whatever its @
            // suffix. Repeated calls therefore never add a second entry.
            if (!experiments.Any(exp => exp.ToString().Contains("enable-webrtc-hide-local-ips-with-mdns")))
            {
                experiments.Add("enable-webrtc-hide-local-ips-with-mdns@1");
            }
        }

        /// <summary>
        /// Writes the WebRTC prefs to the profile's prefs.js; user.js is rewritten afterwards with
        /// the proxy prefs.
        /// </summary>
        internal static void ConfigureProfileSpecificFirefoxWebRTC(string profileFolderPath)
        {
            // The lines are appended, so each call adds them again. The file is created if it is
            // absent, but the profile folder must already exist or the call throws.
            File.AppendAllLines(Path.Combine(profileFolderPath, "prefs.js"), new[]
            {
                "user_pref(\"media.peerconnection.enabled\", false);",
                "user_pref(\"media.navigator.enabled\", false);",
                "user_pref(\"media.peerconnection.ice.default_address_only\", true);",
                "user_pref(\"media.peerconnection.ice.no_host\", true);"
            });
        }
    }
}
