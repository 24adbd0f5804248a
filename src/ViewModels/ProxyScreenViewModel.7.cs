using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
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
    private readonly string typee;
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
        isIPv6 = proxyType == ProxyType.DatacenterIPv6;
        typee = proxyType.ToString();
        SelectedDomain = (Application.Current?.Windows.OfType<MainScreen>().FirstOrDefault()?.DataContext as MainScreenViewModel)?.SelectedDomain
                         ?? DomainManager.GetDefaultDomain();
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
        CheckProxyCommand = new RelayCommand<Proxy>(async proxy => await CheckProxy(proxy));
        RandomPortCommand = new RelayCommand<Proxy>(RandomPort);
        ChoicePortCommand = new RelayCommand<Proxy>(ChoicePort);
        ForwardPortCommand = new RelayCommand<Proxy>(async proxy => await ForwardPortProxyAsync(proxy));
        AssignToApplicationCommand = new RelayCommand<Proxy>(AssignToApplication);
        AssignToBrowserProfileCommand = new RelayCommand<Proxy>(AssignToBrowserProfile);
        ForwardToLDPlayerCommand = new RelayCommand<Proxy>(ForwardProxyToLDPlayer);
        SetupProxyForwardingCommand = new RelayCommand<Proxy>(SetupProxyForwarding);
        RemoveAppMappingCommand = new RelayCommand<string>(RemoveAppMapping);
        RemoveBrowserMappingCommand = new RelayCommand<string>(RemoveBrowserMapping);
        LaunchSavedBrowserCommand = new RelayCommand<string>(LaunchBrowserWithSavedProxyAsync);

        // An AllProxy view model only serves to turn a mode off: it loads nothing.
        if (proxyType == ProxyType.AllProxy)
            return;
        LoadMappingsFromFile();
        WeakReferenceMessenger.Default.Register<ProxyUpdatedMessage>(this, (recipient, message) => LoadProxies());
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

    public ObservableCollection<Proxy> Proxies => SecondGridData;

    public Proxy SelectedProxy
    {
        get => _selectedProxy;
        set
        {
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
        var proxy = SecondGridData.FirstOrDefault(p => p.UId == uId) ?? SelectedProxy;
        return $"{SelectedDomain.ApiBaseUrl}/proxy/{proxy?.Type}/actions";
    }

    /// <summary>
    /// The detail replies tell which product the proxy belongs to; the IPv6-only protocol switch
    /// follows it.
    /// </summary>
    private void UpdateProxyTypeProperties(List<ProxyType> found)
    {
        isIPv6 = found.Contains(ProxyType.DatacenterIPv6);
        OnPropertyChanged(nameof(ProxyType));
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
