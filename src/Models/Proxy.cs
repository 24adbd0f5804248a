/*
 * Holds one proxy row as a bindable object that Newtonsoft.Json fills from a list reply and that
 * the screens and shared dialogs edit in place. Each property setter stores its backing field and
 * raises PropertyChanged with the property's own name. It does so on every assignment, even when
 * the value is unchanged, so bound cells refresh. The copy constructor builds a separate row from
 * another through the same setters, and the two mapping collections stay outside JSON.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace ObsaVan.Models
{
    /// <summary>
    /// One proxy of the account, as the vendor API lists it and the proxy screen shows it.
    /// </summary>
    public class Proxy : INotifyPropertyChanged, IProxy
    {
        /// <summary>
        /// Backing fields are written only through the setters below, including from the copy
        /// constructor, so no change bypasses PropertyChanged.
        /// </summary>
        private string _uId;
        private string _ip;
        private string _internalIp;
        private string _ipVersion;
        private string _portHttp;
        private string _portSocks5;
        private string _username;
        private string _password;
        private string _note;
        private bool _autoRenew;
        private string _ping;
        private string _realIp;
        private bool _isPingChecked;
        private bool _isRealIpChecked;
        private string _forwardPort;
        private string _state;
        private bool _isUsed;
        private bool _isSelected;
        private string _resourceId;
        private string _type;
        private string _country;
        private int _setTimeAutoChangeIP;
        private int _timeChangeAllowInSeconds;
        private List<string> _whiteListIp;

        /// <summary>
        /// The public parameterless constructor is what Newtonsoft.Json uses to create rows before
        /// assigning each JSON property through its setter.
        /// </summary>
        public Proxy()
        {
        }

        /// <summary>
        /// Copies every listed field of another row.
        /// </summary>
        public Proxy(Proxy source)
        {
            // Assignments go through the setters, but nothing can have subscribed to
            // PropertyChanged yet, so no handler fires during the copy.
            UId = source.UId;
            Ip = source.Ip;
            InternalIp = source.InternalIp;
            IpVersion = source.IpVersion;
            PortHttp = source.PortHttp;
            PortSocks5 = source.PortSocks5;
            Username = source.Username;
            Password = source.Password;
            Note = source.Note;
            AutoRenew = source.AutoRenew;
            // Ping, RealIp and their checked flags are copied too, so an earlier check result
            // shows on the copy.
            Ping = source.Ping;
            RealIp = source.RealIp;
            IsPingChecked = source.IsPingChecked;
            IsRealIpChecked = source.IsRealIpChecked;
            ForwardPort = source.ForwardPort;
            State = source.State;
            IsUsed = source.IsUsed;
            IsSelected = source.IsSelected;
            ResourceId = source.ResourceId;
            Type = source.Type;
            Country = source.Country;
            SetTimeAutoChangeIP = source.SetTimeAutoChangeIP;
            TimeChangeAllowInSeconds = source.TimeChangeAllowInSeconds;
            // Only the list reference is assigned, so both rows share one whitelist; adding to it
            // through either row shows on both and raises no PropertyChanged.
            WhiteListIp = source.WhiteListIp;
        }

        /// <summary>
        /// UId is the key under which ProxyConfigManager.ProxyConfigs keeps this proxy's forward
        /// configuration.
        /// </summary>
        public string UId
        {
            get => _uId;
            set { _uId = value; OnPropertyChanged(); }
        }

        public string Ip
        {
            get => _ip;
            set { _ip = value; OnPropertyChanged(); }
        }

        public string InternalIp
        {
            get => _internalIp;
            set { _internalIp = value; OnPropertyChanged(); }
        }

        public string IpVersion
        {
            get => _ipVersion;
            set { _ipVersion = value; OnPropertyChanged(); }
        }

        public string PortHttp
        {
            get => _portHttp;
            set { _portHttp = value; OnPropertyChanged(); }
        }

        public string PortSocks5
        {
            get => _portSocks5;
            set { _portSocks5 = value; OnPropertyChanged(); }
        }

        public string Username
        {
            get => _username;
            set { _username = value; OnPropertyChanged(); }
        }

        public string Password
        {
            get => _password;
            set { _password = value; OnPropertyChanged(); }
        }

        public string Note
        {
            get => _note;
            set { _note = value; OnPropertyChanged(); }
        }

        public bool AutoRenew
        {
            get => _autoRenew;
            set { _autoRenew = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Ping and RealIp are text, and IProxy exposes them with setters, so the shared dialogs
        /// write check results straight into the row.
        /// </summary>
        public string Ping
        {
            get => _ping;
            set { _ping = value; OnPropertyChanged(); }
        }

        public string RealIp
        {
            get => _realIp;
            set { _realIp = value; OnPropertyChanged(); }
        }

        public bool IsPingChecked
        {
            get => _isPingChecked;
            set { _isPingChecked = value; OnPropertyChanged(); }
        }

        public bool IsRealIpChecked
        {
            get => _isRealIpChecked;
            set { _isRealIpChecked = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// ForwardPort, like the two port fields above, is held as a string, so any numeric use
        /// must parse it.
        /// </summary>
        public string ForwardPort
        {
            get => _forwardPort;
            set { _forwardPort = value; OnPropertyChanged(); }
        }

        public string State
        {
            get => _state;
            set { _state = value; OnPropertyChanged(); }
        }

        public bool IsUsed
        {
            get => _isUsed;
            set { _isUsed = value; OnPropertyChanged(); }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(); }
        }

        public string ResourceId
        {
            get => _resourceId;
            set { _resourceId = value; OnPropertyChanged(); }
        }

        public string Type
        {
            get => _type;
            set { _type = value; OnPropertyChanged(); }
        }

        public string Country
        {
            get => _country;
            set { _country = value; OnPropertyChanged(); }
        }

        public int SetTimeAutoChangeIP
        {
            get => _setTimeAutoChangeIP;
            set { _setTimeAutoChangeIP = value; OnPropertyChanged(); }
        }

        public int TimeChangeAllowInSeconds
        {
            get => _timeChangeAllowInSeconds;
            set { _timeChangeAllowInSeconds = value; OnPropertyChanged(); }
        }

        public List<string> WhiteListIp
        {
            get => _whiteListIp;
            set { _whiteListIp = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Newtonsoft.Json neither reads nor writes the two mapping collections, so on rows from a
        /// reply they stay null until code assigns them; as plain auto-properties, replacing one
        /// raises no PropertyChanged.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<AppProxyMapping> AppProxyMappingsDisplay { get; set; }

        [JsonIgnore]
        public ObservableCollection<BrowserProfileMapping> BrowserProfileMappingsDisplay { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling setter's property name, e.g. "Ip" when Ip is set.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
