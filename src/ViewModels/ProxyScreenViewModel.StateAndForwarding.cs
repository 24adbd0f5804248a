/*
 * Holds the state, commands and forwarding plumbing of the proxy list screen for one product type.
 * The constructor wires each command to its handler. Unless the type is AllProxy, it then loads
 * the shared mapping file, subscribes to ProxyUpdatedMessage and loads the list. Selecting a proxy
 * copies its settings into the toggle properties the view binds to. StartProxyForwardingAsync
 * opens a local port, relays it to the upstream proxy, and records the port on the proxy and in
 * the saved configurations. DisableForwardSystemAsync stops the system-wide mode, resets the proxy
 * it carried and broadcasts the change so every list screen reloads.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObsaVan.Commands;
using ObsaVan.Enum;
using ObsaVan.Models;
using ObsaVan.Services;
using ObsaVan.Views;

namespace ObsaVan.ViewModels;

public partial class ProxyScreenViewModel : BaseChangeIpProxy, INotifyPropertyChanged, IProxyViewModel
{
    /// <summary>
    /// Sent when a screen changes the state of a proxy; every list screen reloads its list.
    /// </summary>
    public class ProxyUpdatedMessage
    {
    }

    // One view model per product type, reused by the menu and GoBack.
    internal static readonly Dictionary<string, ProxyScreenViewModel> _cachedViewModels = new();

    private const int MinPort = 50000;
    private const int MaxPort = 65000;

    private readonly ProxyType _proxyType;
    private readonly string _proxyTypeName;
    private bool isIPv6;
    private readonly HttpClient _httpClient = new();
    private readonly ProxyChecker _proxyChecker = new();
    private bool _isBusy;
    private bool _controlsEnabled = true;
    private ObservableCollection<string> _locationOptions;
    private string _selectedLocation;
    private Dictionary<string, (string, string)> _forwardedProxyStates = new();
    private Dictionary<string, string>? _temporaryForwardPorts;
    private Dictionary<string, ProxyForwardConfig> _savedProxyConfigurations = new();
    private readonly object _lockObject = new();
    private readonly HashSet<int> _usedPorts = new();

    // The app and browser-profile mappings of every list screen, kept in one file:
    // exe path -> "address|type|ip|manageType", "browser|profile" -> "address|type|uid|ip|resourceId|manageType".
    private static readonly Dictionary<string, string> _appProxyMappings = new();
    private static readonly Dictionary<string, string> _browserProfileProxyMappings = new();
    private static readonly ObservableCollection<AppProxyMapping> _appProxyMappingsDisplay = new();
    private static readonly ObservableCollection<BrowserProfileMapping> _browserProfileMappingsDisplay = new();
    /// <summary>
    /// The file lives under the user's roaming application data folder, so every screen and every
    /// run read and write the same mappings.
    /// </summary>
    private static readonly string MappingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObsaVan", "proxy_mappings.json");

    // The running forwards, one per upstream proxy (ip:port); forwarding it again replaces it.
    private readonly Dictionary<string, TcpListener> _activeListeners = new();
    /// <summary>
    /// HTTP upstreams are tracked as bare listeners in _activeListeners; upstreams with only a
    /// SOCKS5 port are tracked here as forwarder objects.
    /// </summary>
    private readonly Dictionary<string, Socks5ProxyForwarder> _activeForwarders = new();
    // The HTTP relay and the port scan of the no-login screen serve this screen too.
    private NoLoginViewModel _relayViewModel;

    private Proxy _selectedProxy;
    private string _switchProtocolButtonText = "Switch Protocol";
    private bool _isLoading;
    private bool _isAutoChangeIP;
    private bool _isAutoRenewal;
    private bool _isUserPass;
    private bool _isWhitelist;
    private string _proxyInitializationText;
    private int _selectedProxyCount;
    private bool _selectAll;
    private string _username;
    private string _password;

    public ProxyScreenViewModel(ProxyType proxyType)
    {
        _proxyType = proxyType;
        // This is only a starting value: UpdateProxyTypeProperties later replaces it with what the
        // detail replies report.
        isIPv6 = proxyType == ProxyType.DatacenterIPv6;
        _proxyTypeName = proxyType.ToString();
        SelectedDomain = DomainManager.GetDefaultDomain();
        SecondGridData = new ObservableCollection<Proxy>();
        SecondGridData.CollectionChanged += SecondGridData_CollectionChanged;
        LocationOptions = new ObservableCollection<string>();

        SwitchProtocolCommand = new RelayCommand<object>(async _ => await SwitchProtocol(), CanSwitchProtocol);
        ChangeIpCommand = new RelayCommand<object>(ExecuteChangeIp, CanExecuteChangeIp);
        SaveSettingsCommand = new RelayCommand<object>(async _ => await SaveSettings(), CanSaveSettings);
        ToggleAutoChangeIpCommand = new RelayCommand<object>(async _ => await ToggleAutoChangeIp(), CanToggleAutoChangeIp);
        ToggleAutoRenewCommand = new RelayCommand<object>(async _ => await ToggleAutoRenew(), CanToggleAutoRenew);
        OpenRenewCommand = new RelayCommand<object>(_ => OpenRenewTab(), CanUpdateProxy);
        OpenNoteCommand = new RelayCommand<object>(_ => OpenNoteWindow(), CanUpdateProxy);
        OpenSettingCommand = new RelayCommand<object>(_ => OpenSettingProxy(), CanUpdateProxy);
        GoBackCommand = new RelayCommand<object>(_ => GoBack());
        RefreshCommand = new RelayCommand<object>(_ => LoadProxies());
        UsingForwardingCommand = new RelayCommand<object>(ExecuteUsingForwarding);
        AutoChangeProxyCommand = new RelayCommand<object>(_ => ShowAutoChangeProxyWindow());
        // Row commands run on the row they are given (the context menu gives the selected one).
        Predicate<Proxy> isRow = proxy => proxy != null;
        // Row commands take the Proxy as their parameter instead of reading SelectedProxy, and
        // they are disabled for a null parameter.
        CheckProxyCommand = new RelayCommand<Proxy>(async proxy => await CheckProxy(proxy), isRow);
        RandomPortCommand = new RelayCommand<Proxy>(RandomPort, isRow);
        ChoicePortCommand = new RelayCommand<Proxy>(ChoicePort, isRow);
        ForwardPortCommand = new RelayCommand<Proxy>(async proxy => await ForwardPortProxyAsync(proxy), isRow);
        AssignToApplicationCommand = new RelayCommand<Proxy>(AssignToApplication, isRow);
        AssignToBrowserProfileCommand = new RelayCommand<Proxy>(AssignToBrowserProfile, isRow);
        ForwardToLDPlayerCommand = new RelayCommand<Proxy>(ForwardProxyToLDPlayer, isRow);
        SetupProxyForwardingCommand = new RelayCommand<Proxy>(SetupProxyForwarding, isRow);
        RemoveAppMappingCommand = new RelayCommand<string>(RemoveAppMapping);
        RemoveBrowserMappingCommand = new RelayCommand<string>(RemoveBrowserMapping);
        LaunchSavedBrowserCommand = new RelayCommand<string>(LaunchBrowserWithSavedProxyAsync);

        // An AllProxy view model only serves to turn a mode off: it loads nothing.
        if (proxyType == ProxyType.AllProxy)
            return;
        // The mapping dictionaries are static and shared by all view models, so each non-AllProxy
        // construction replaces the in-memory maps with the file's contents and rebuilds both
        // display collections.
        LoadMappingsFromFile();
        // The handler reaches the instance through recipient instead of capturing this, so the
        // registration does not keep a cached view model alive. Every registered instance reloads
        // on each message, including messages this instance sends itself.
        WeakReferenceMessenger.Default.Register<ProxyUpdatedMessage>(this, (recipient, message) => ((ProxyScreenViewModel)recipient).LoadProxies());
        LoadProxies();
    }

    public ICommand SwitchProtocolCommand { get; }
    public ICommand ChangeIpCommand { get; }
    public ICommand SaveSettingsCommand { get; }
    public ICommand ToggleAutoChangeIpCommand { get; }
    public ICommand ToggleAutoRenewCommand { get; }
    public ICommand OpenRenewCommand { get; }
    public ICommand OpenNoteCommand { get; }
    public ICommand OpenSettingCommand { get; }
    public ICommand GoBackCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand UsingForwardingCommand { get; }
    public ICommand AutoChangeProxyCommand { get; }
    public ICommand CheckProxyCommand { get; }
    public ICommand RandomPortCommand { get; }
    public ICommand ChoicePortCommand { get; }
    public ICommand ForwardPortCommand { get; }
    public ICommand AssignToApplicationCommand { get; }
    public ICommand AssignToBrowserProfileCommand { get; }
    public ICommand ForwardToLDPlayerCommand { get; }
    public ICommand SetupProxyForwardingCommand { get; }
    public ICommand RemoveAppMappingCommand { get; }
    public ICommand RemoveBrowserMappingCommand { get; }
    public ICommand LaunchSavedBrowserCommand { get; }

    public ProxyType ProxyType => _proxyType;

    public DomainProfile SelectedDomain { get; set; }

    public ObservableCollection<Proxy> SecondGridData { get; }

    /// <summary>
    /// Proxies is the same collection as SecondGridData, so raising a change for Proxies only makes
    /// bindings re-read that one collection.
    /// </summary>
    public ObservableCollection<Proxy> Proxies => SecondGridData;

    public Proxy SelectedProxy
    {
        get => _selectedProxy;
        set
        {
            // With a null value the lifted comparisons and null checks all yield false, so
            // clearing the selection turns off every toggle.
            _selectedProxy = value;
            // The toggles and the settings dialog show the state of the selected proxy.
            IsAutoChangeIP = value?.SetTimeAutoChangeIP > 0;
            IsAutoRenewal = value?.AutoRenew == true;
            IsUserPass = !string.IsNullOrEmpty(value?.Username);
            IsWhitelist = value?.WhiteListIp?.Count > 0;
            UpdateSwitchProtocolButtonText();
            OnPropertyChanged(nameof(SelectedProxy));
            OnPropertyChanged(nameof(WhiteListText));
        }
    }

    /// <summary>
    /// The selected proxy's whitelist as the settings dialog edits it: IPs separated by commas.
    /// </summary>
    public string WhiteListText
    {
        // For example, a whitelist of two IPs "a" and "b" reads as "a,b", and a missing proxy or
        // list reads as an empty string.
        get => string.Join(",", SelectedProxy?.WhiteListIp ?? new List<string>());
        set
        {
            if (SelectedProxy != null)
                SelectedProxy.WhiteListIp = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
    }

    public string SwitchProtocolButtonText
    {
        get => _switchProtocolButtonText;
        set { _switchProtocolButtonText = value; OnPropertyChanged(nameof(SwitchProtocolButtonText)); }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); }
    }

    public bool IsAutoChangeIP
    {
        get => _isAutoChangeIP;
        set { _isAutoChangeIP = value; OnPropertyChanged(nameof(IsAutoChangeIP)); }
    }

    public bool IsAutoRenewal
    {
        get => _isAutoRenewal;
        set { _isAutoRenewal = value; OnPropertyChanged(nameof(IsAutoRenewal)); }
    }

    public bool IsUserPass
    {
        get => _isUserPass;
        set { _isUserPass = value; OnPropertyChanged(nameof(IsUserPass)); }
    }

    public bool IsWhitelist
    {
        get => _isWhitelist;
        set { _isWhitelist = value; OnPropertyChanged(nameof(IsWhitelist)); }
    }

    public string ProxyInitializationText
    {
        get => _proxyInitializationText;
        set { _proxyInitializationText = value; OnPropertyChanged(nameof(ProxyInitializationText)); }
    }

    public int SelectedProxyCount
    {
        get => _selectedProxyCount;
        set { _selectedProxyCount = value; OnPropertyChanged(nameof(SelectedProxyCount)); }
    }

    public bool SelectAll
    {
        get => _selectAll;
        set { _selectAll = value; OnPropertyChanged(nameof(SelectAll)); }
    }

    public List<int> AvailablePorts { get; set; } = new();

    /// <summary>
    /// Screen-level credentials, used when a proxy to forward has none of its own.
    /// </summary>
    public string Username
    {
        get => _username;
        set { _username = value; OnPropertyChanged(nameof(Username)); }
    }

    public string Password
    {
        get => _password;
        set { _password = value; OnPropertyChanged(nameof(Password)); }
    }

    public ObservableCollection<AppProxyMapping> AppProxyMappingsDisplay => _appProxyMappingsDisplay;

    public ObservableCollection<BrowserProfileMapping> BrowserProfileMappingsDisplay => _browserProfileMappingsDisplay;

    /// <summary>
    /// A proxy's actions go to the actions endpoint of its own product (its Type, e.g.
    /// datacenter-private-ipv4).
    /// </summary>
    protected override string ActionsUrl(string uId)
    {
        // A uId that is not in the list falls back to the selected proxy, so the URL's type
        // segment comes from that proxy instead.
        var proxy = SecondGridData.FirstOrDefault(p => p.UId == uId) ?? SelectedProxy;
        return $"{SelectedDomain.ApiBaseUrl}/proxy/{proxy?.Type}/actions";
    }

    /// <summary>
    /// The detail replies tell which product the proxy belongs to; the IPv6-only protocol switch
    /// follows it.
    /// </summary>
    private void UpdateProxyTypeProperties(List<ProxyType> found)
    {
        // A reply list without DatacenterIPv6 clears the flag, even for a view model constructed
        // for the IPv6 type.
        isIPv6 = found.Contains(ProxyType.DatacenterIPv6);
        OnPropertyChanged(nameof(ProxyType));
    }

    private List<int> FindAvailablePorts()
    {
        // The relay view model is created lazily on first use. The same instance later handles the
        // relayed HTTP clients in StartProxyForwardingAsync.
        return (_relayViewModel ??= new NoLoginViewModel()).FindAvailablePorts();
    }

    /// <summary>
    /// IPv6 proxies are reached through their internal address, as the checks do.
    /// </summary>
    private string GetAppropriateIpAddress(Proxy proxy)
    {
        // IpVersion is compared as a string, so only exactly "6" selects InternalIp.
        return proxy.IpVersion == "6" ? proxy.InternalIp : proxy.Ip;
    }

    /// <summary>
    /// Serves localPort on every address (LDPlayer reaches it at the PC's LAN address) as a proxy
    /// that relays to the proxy with its credentials: an HTTP proxy through the no-login screen's
    /// relay, a SOCKS5-only proxy through Socks5ProxyForwarder, which answers HTTP and SOCKS5. The port is then kept for the session and saved.
    /// </summary>
    public async Task StartProxyForwardingAsync(Proxy proxy, int localPort, string caller, string? browserProfileKey = null)
    {
        if (proxy == null) return;

        try
        {
            string ipAddress = GetAppropriateIpAddress(proxy);
            // An empty PortHttp marks a SOCKS5-only proxy. int.Parse throws on an empty or
            // non-numeric port, and that error ends up in the catch below.
            bool isSocks5 = string.IsNullOrEmpty(proxy.PortHttp);
            int proxyPort = int.Parse(isSocks5 ? proxy.PortSocks5 : proxy.PortHttp);
            // The key is the upstream host and port, such as the proxy's IP followed by ":8080",
            // not the local port. Two local ports forwarded to one upstream therefore share a key.
            string proxyKey = $"{ipAddress}:{proxyPort}";

            if (isSocks5)
            {
                var forwarder = new Socks5ProxyForwarder(ipAddress, proxyPort, proxy.Username, proxy.Password);
                // The new forwarder is started before the old one is stopped. If StartAsync
                // throws, for example on a taken port, the existing forward keeps running.
                await forwarder.StartAsync(localPort);
                if (_activeForwarders.TryGetValue(proxyKey, out var oldForwarder))
                    oldForwarder.Stop();
                _activeForwarders[proxyKey] = forwarder;
            }
            else
            {
                // IPAddress.Any binds every interface. Start throws a SocketException when the
                // port is already taken, before any existing listener is touched.
                var listener = new TcpListener(IPAddress.Any, localPort);
                listener.Start();
                if (_activeListeners.TryGetValue(proxyKey, out var oldListener))
                    oldListener.Stop();
                _activeListeners[proxyKey] = listener;
                var relay = _relayViewModel ??= new NoLoginViewModel();
                // The credentials are copied into locals, so the accept loop keeps the values from
                // forwarding time even if the proxy is edited later.
                string username = proxy.Username, password = proxy.Password;
                // The accept loop runs in the background until the listener is stopped. Stopping
                // it makes AcceptTcpClientAsync fail, which ends the loop through the catch.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        while (true)
                        {
                            var client = await listener.AcceptTcpClientAsync();
                            // Each client is handled without being awaited, so connections are
                            // relayed concurrently.
                            _ = relay.HandleClientAsync(client, ipAddress, proxyPort, username, password);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error in listener loop: " + ex.Message);
                    }
                });
            }

            // The proxy is marked only after the listener or forwarder is running, so a failure
            // above leaves it unchanged.
            proxy.ForwardPort = localPort.ToString();
            proxy.IsUsed = true;
            // Both saves are awaited in order. A failure in either one also goes through the
            // rethrow below, after ForwardPort and IsUsed have already been set.
            await SaveProxyTemporaryConfiguration(proxy, localPort, browserProfileKey);
            await SaveProxyConfiguration(proxy, localPort, browserProfileKey);

            // Only the exact, case-sensitive caller value "AssignTo" skips the success message.
            if (caller != "AssignTo")
                MessageBox.Show($"Thành công forwarded tới 127.0.0.1:{localPort}");
        }
        catch (Exception ex)
        {
            // Rethrown, so callers leave the proxy unmarked and show the error.
            throw new Exception("Port để foward đã tồn tại : " + ex.Message);
        }
    }

    private void SaveMappingsToFile()
    {
        // WriteAllText does not create folders, so the directory is created first. Both maps are
        // rewritten together, and IO errors propagate to the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(MappingsPath));
        File.WriteAllText(MappingsPath, JsonConvert.SerializeObject(new
        {
            AppMappings = _appProxyMappings,
            BrowserMappings = _browserProfileProxyMappings
        }));
    }

    private void LoadMappingsFromFile()
    {
        try
        {
            if (File.Exists(MappingsPath))
            {
                // Parsing happens before either map is cleared, so a file that fails to parse is
                // logged and leaves the in-memory maps as they were. A missing section yields an
                // empty map.
                var saved = JObject.Parse(File.ReadAllText(MappingsPath));
                _appProxyMappings.Clear();
                foreach (var mapping in saved["AppMappings"]?.ToObject<Dictionary<string, string>>() ?? new())
                    _appProxyMappings[mapping.Key] = mapping.Value;
                _browserProfileProxyMappings.Clear();
                foreach (var mapping in saved["BrowserMappings"]?.ToObject<Dictionary<string, string>>() ?? new())
                    _browserProfileProxyMappings[mapping.Key] = mapping.Value;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error loading proxy mappings: " + ex.Message);
        }
        // The display collections are rebuilt even when the file is missing or loading fails.
        UpdateAppMappingsDisplay();
        UpdateBrowserMappingsDisplay();
    }

    /// <summary>
    /// Stops the whole-PC (TUN) mode through the helper named after the selected domain, and puts
    /// the proxy it carried back to its port-only or free state.
    /// </summary>
    public async Task<bool> DisableForwardSystemAsync()
    {
        // The current proxy is captured before the stop, because ProxyManager's reference is
        // cleared below and the proxy still needs to be reset.
        var currentProxy = ProxyManager.CurrentSystemProxy;

        // The helper's path is the application folder plus the selected domain's name plus ".exe".
        var fakePcClient = new ZingFakePcClient(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SelectedDomain.Name + ".exe"));
        var progressWindow = new ProgressWindow("Đang tắt Fake All PC (TUN)...");
        progressWindow.Show();
        bool success = false;
        try
        {
            // The finally block closes the progress window even if StopAsync throws. In that case
            // the exception propagates and the state reset below is skipped.
            success = await fakePcClient.StopAsync(true);
        }
        finally
        {
            progressWindow.Close();
        }

        if (currentProxy != null)
        {
            // For example, ForwardPort "50123" gives "Only Port" with IsUsed true, while null, ""
            // or "N/A" gives "Free" with IsUsed false. This happens whether or not the stop
            // succeeded.
            currentProxy.State = !string.IsNullOrEmpty(currentProxy.ForwardPort) && currentProxy.ForwardPort != "N/A"
                ? "Only Port" : "Free";
            currentProxy.IsUsed = currentProxy.State == "Only Port";
        }
        // The system proxy is cleared even when StopAsync returned false; the caller learns about
        // the failure only from the return value.
        ProxyManager.CurrentSystemProxy = null;

        OnPropertyChanged(nameof(Proxies));
        // The broadcast makes every registered list screen reload, this one included.
        WeakReferenceMessenger.Default.Send(new ProxyUpdatedMessage());
        return success;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the caller's name when none is passed, though the setters in this
    /// class pass nameof explicitly.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
