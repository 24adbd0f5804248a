/*
 * Holds the state and commands behind a proxy list screen. The constructor loads the saved rows,
 * subscribes to selection and collection changes, and binds each command to its handler. Every
 * bindable property raises PropertyChanged so the view refreshes. Local forwarders and listeners
 * are kept in string-keyed dictionaries, and OnApplicationExit stops them all and then saves the
 * list. The select-all flag is recomputed whenever any row's selection changes, through the static
 * ProxyNoLogin.SelectionChanged event, and whenever rows are added or removed.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Input;
using ObsaVan.Commands;
using ObsaVan.Models;
using ObsaVan.Services;

namespace ObsaVan.ViewModels
{
    public partial class NoLoginViewModel : INotifyPropertyChanged
    {
        // Range that FindAvailablePorts probes for a local forward port.
        private const int MinPort = 50000;
        private const int MaxPort = 65000;

        private readonly ProxyChecker _proxyChecker = new ProxyChecker();
        // Keyed by "ip:port" of the upstream proxy (StartProxyForwardingAsync).
        private readonly Dictionary<string, Socks5ProxyForwarder> _activeForwarders = new Dictionary<string, Socks5ProxyForwarder>();
        private readonly Dictionary<string, TcpListener> _activeListeners = new Dictionary<string, TcpListener>();
        private readonly Dictionary<string, string> _appProxyMappings = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _browserProfileProxyMappings = new Dictionary<string, string>();
        private readonly Dictionary<string, ProxyForwardConfig> _savedProxyConfigurations = new Dictionary<string, ProxyForwardConfig>();
        private readonly Dictionary<string, (string ForwardState, string SystemState)> _forwardedProxyStates = new Dictionary<string, (string ForwardState, string SystemState)>();
        /// <summary>
        /// The initial and maximum counts are both 1, so the semaphore admits only one holder at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _forwardSystemLock = new SemaphoreSlim(1, 1);
        private bool isUsingSocks5;
        private Window _currentWindow;

        private string _proxyListText;
        private int _selectedTabIndex;
        private bool _isProcessing;
        private string _progressMessage;
        private bool _removeDuplicates;
        private bool _isAllSelected;
        private bool _isSystemProxyEnabled;
        private bool _isLoggedIn;

        /// <summary>
        /// Loads the saved list and nothing else, so it stays cheap: other view models build one
        /// only to turn the whole-PC mode off.
        /// </summary>
        public NoLoginViewModel()
        {
            // ProxyItems is assigned before CollectionChanged is subscribed, because the
            // subscription needs an existing collection.
            ProxyItems = ProxySessionManager.Instance.LoadProxyListFromSession();
            // SelectionChanged is static, so a selection change on any ProxyNoLogin instance
            // triggers this recompute.
            ProxyNoLogin.SelectionChanged += UpdateSelectAllState;
            ProxyItems.CollectionChanged += ProxyItems_CollectionChanged;
            SelectedDomain = DomainManager.GetDefaultDomain();

            ImportCommand = new RelayCommand<object>(_ => ImportProxy());
            CheckPingCommand = new RelayCommand<ProxyNoLogin>(async proxy => await CheckProxyPing(proxy));
            DeleteCommand = new RelayCommand<ProxyNoLogin>(DeleteProxy);
            DeleteSelectedCommand = new RelayCommand<object>(_ => DeleteSelectedProxy());
            ExportCommand = new RelayCommand<object>(_ => ExportSelectedProxy());
            RandomPortCommand = new RelayCommand<ProxyNoLogin>(RandomPort);
            ChoicePortCommand = new RelayCommand<ProxyNoLogin>(ChoicePort);
            ForwardSystemCommand = new RelayCommand<ProxyNoLogin>(ForwardSystemConnection);
            DisableForwardSystemCommand = new RelayCommand<object>(_ => DisableForwardSystem("button"));
            ClearSystemProxyCommand = new RelayCommand<object>(_ => ClearSystemProxy());
            SelectAllCommand = new RelayCommand<object>(_ => SelectAll());

            // Syncs the select-all box with the rows just loaded, since loading raises no change
            // events on this view model.
            UpdateSelectAllState();
        }

        public ObservableCollection<ProxyNoLogin> ProxyItems { get; }
        public List<int> AvailablePorts { get; } = new List<int>();
        public DomainProfile SelectedDomain { get; set; }

        public string ProxyListText
        {
            get => _proxyListText;
            set { _proxyListText = value; OnPropertyChanged(nameof(ProxyListText)); }
        }

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set { _selectedTabIndex = value; OnPropertyChanged(nameof(SelectedTabIndex)); }
        }

        public bool IsProcessing
        {
            get => _isProcessing;
            set { _isProcessing = value; OnPropertyChanged(nameof(IsProcessing)); }
        }

        public string ProgressMessage
        {
            get => _progressMessage;
            set { _progressMessage = value; OnPropertyChanged(nameof(ProgressMessage)); }
        }

        public bool RemoveDuplicates
        {
            get => _removeDuplicates;
            set { _removeDuplicates = value; OnPropertyChanged(nameof(RemoveDuplicates)); }
        }

        public bool IsAllSelected
        {
            get => _isAllSelected;
            set { _isAllSelected = value; OnPropertyChanged(nameof(IsAllSelected)); }
        }

        public bool IsSystemProxyEnabled
        {
            get => _isSystemProxyEnabled;
            set { _isSystemProxyEnabled = value; OnPropertyChanged(nameof(IsSystemProxyEnabled)); }
        }

        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            set { _isLoggedIn = value; OnPropertyChanged(nameof(IsLoggedIn)); }
        }

        public ICommand ImportCommand { get; }
        public ICommand CheckPingCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand DeleteSelectedCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand RandomPortCommand { get; }
        public ICommand ChoicePortCommand { get; }
        public ICommand ForwardSystemCommand { get; }
        public ICommand DisableForwardSystemCommand { get; }
        public ICommand ClearSystemProxyCommand { get; }
        public ICommand SelectAllCommand { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Pings through the proxy on the row's own protocol and writes "NNN ms", or "N/A" when it
        /// does not answer.
        /// </summary>
        private async Task CheckProxyPing(ProxyNoLogin proxy)
        {
            if (proxy == null) return;

            // These are set before the await, so the row shows "Checking..." while the check runs.
            proxy.Ping = "Checking...";
            proxy.IsPingChecked = true;
            bool socks5 = string.Equals(proxy.Protocol, "SOCKS5", StringComparison.OrdinalIgnoreCase);
            // The row's one Port goes into the third argument when Protocol equals "SOCKS5" in any
            // letter case, and into the second otherwise, with the unused slot null. For example,
            // "socks5" with port "1080" gives (ip, null, "1080", user, pass). Any other protocol,
            // including null, uses the second slot.
            long ping = await _proxyChecker.CheckProxyPingAsync(proxy.Proxy, socks5 ? null : proxy.Port, socks5 ? proxy.Port : null, proxy.Username, proxy.Password);
            // A result of -1 means no answer and shows "N/A". Any other value, for example 120,
            // shows "120 ms".
            proxy.Ping = ping != -1 ? $"{ping} ms" : "N/A";
        }

        private void SaveProxyListToSession()
        {
            ProxySessionManager.Instance.SaveProxyListToSession(ProxyItems);
        }

        private void UpdateSelectAllState()
        {
            // An empty list gives false. With 3 rows and 2 selected, All fails and the box
            // unchecks.
            IsAllSelected = ProxyItems.Count > 0 && ProxyItems.All(p => p.IsSelected);
        }

        private void ProxyItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateSelectAllState();
        }

        // The select-all check box has already written its new state to IsAllSelected.
        private void SelectAll()
        {
            // The value is copied before the loop because each IsSelected set raises
            // SelectionChanged, which rewrites IsAllSelected. Selecting the first of three
            // unselected rows would reset it to false mid-loop.
            bool select = IsAllSelected;
            foreach (var proxy in ProxyItems)
            {
                proxy.IsSelected = select;
            }
            // Recomputes after the loop. On an empty list this turns the box back off even if it
            // was just checked.
            UpdateSelectAllState();
        }

        // The reverse of StartProxyForwardingAsync's AvailablePorts.Remove.
        public void ReleasePort(int port)
        {
            // The Contains check keeps each port listed at most once. A released port is added at
            // the end, so the list is not kept sorted.
            if (!AvailablePorts.Contains(port))
            {
                AvailablePorts.Add(port);
            }
            // List<int> raises no change events of its own, so bindings are told to re-read
            // AvailablePorts here.
            OnPropertyChanged(nameof(AvailablePorts));
        }

        /// <summary>
        /// Stops every local forwarder and listener and saves the list.
        /// </summary>
        public void OnApplicationExit()
        {
            foreach (var forwarder in _activeForwarders.Values)
            {
                // Values may be null, hence the null-conditional Stop.
                forwarder?.Stop();
            }
            foreach (var listener in _activeListeners.Values)
            {
                listener?.Stop();
            }
            // Clearing happens only after both loops, because changing a dictionary while
            // enumerating it throws.
            _activeForwarders.Clear();
            _activeListeners.Clear();
            // Saving comes last, once all forwarding has been stopped.
            SaveProxyListToSession();
        }
    }
}
