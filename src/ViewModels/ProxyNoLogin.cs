/*
 * Represents one bindable proxy row. Most setters raise PropertyChanged so the grid updates. The
 * Proxy setter also copies its value into ResourceId and Ip, and the IsSelected setter raises a
 * static SelectionChanged event for list-level select-all logic. Newtonsoft attributes map the
 * private _state field and the Type and UId properties to JSON names.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using ObsaVan.Models;

namespace ObsaVan.ViewModels
{
    public class ProxyNoLogin : INotifyPropertyChanged, IProxy
    {
        private bool _isSelected = false;
        private string _proxy;
        private string _port;
        private string _protocol;
        private string _ping;
        private string _forwardProxy;
        private bool _isPingChecked;
        private bool _isSystemProxyEnabled;
        private string _resourceId;
        private string _ip;
        private bool _isCurrentProxy;
        private string _forwardPort;

        /// <summary>
        /// JsonProperty on a private field makes Newtonsoft.Json read and write it under the name
        /// "state".
        /// </summary>
        [JsonProperty("state")]
        private string _state;
        private bool _isUsed = false;

        public string ResourceId
        {
            get { return _resourceId; }
            set
            {
                _resourceId = value;
                OnPropertyChanged(nameof(ResourceId));
            }
        }
        public string Ip
        {
            get { return _ip; }
            set
            {
                _ip = value;
                OnPropertyChanged(nameof(Ip));
            }
        }
        public bool IsCurrentProxy
        {
            get { return _isCurrentProxy; }
            set
            {
                _isCurrentProxy = value;
                OnPropertyChanged(nameof(IsCurrentProxy));
            }
        }
        /// <summary>
        /// RealIp and the auto-properties below raise no PropertyChanged, so changing them after
        /// binding does not refresh the view.
        /// </summary>
        public string RealIp { get; set; }
        [JsonProperty("type")]
        public string? Type { get; set; }
        public bool IsSystemProxyEnabled
        {
            get { return _isSystemProxyEnabled; }
            set
            {
                _isSystemProxyEnabled = value;
                OnPropertyChanged(nameof(IsSystemProxyEnabled));
            }
        }
        public bool IsPingChecked
        {
            get { return _isPingChecked; }
            set
            {
                _isPingChecked = value;
                OnPropertyChanged(nameof(IsPingChecked));
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                // The event fires on every set, even when the value is unchanged, and reaches
                // subscribers registered from any instance.
                SelectionChanged?.Invoke();
            }
        }

        public string Proxy
        {
            get => _proxy;
            set
            {
                _proxy = value;
                OnPropertyChanged(nameof(Proxy));

                // Setting Proxy overwrites ResourceId and Ip with the same value. Set Proxy first
                // if either of them should end up different.
                ResourceId = value;
                Ip = value;
            }
        }

        public string ForwardPort
        {
            get => _forwardPort;
            set
            {
                // Unlike the other setters, this one raises PropertyChanged only when the value
                // actually changes.
                if (_forwardPort != value)
                {
                    _forwardPort = value;
                    OnPropertyChanged(nameof(ForwardPort));
                }
            }
        }

        public string State
        {
            get => _state;
            set
            {
                _state = value;
                OnPropertyChanged(nameof(State));
            }
        }

        public bool IsUsed
        {
            get => _isUsed;
            set
            {
                _isUsed = value;
                OnPropertyChanged(nameof(IsUsed));
            }
        }

        public string FlagUrl
        {
            get
            {
                // A null or empty code falls back to the default asset.
                if (string.IsNullOrEmpty(CountryCode))
                {
                    return "/Assets/default_flag.png";
                }
                return $"pack://application:,,,/flags/{CountryCode}.svg";
            }
        }

        public string CountryCode { get; set; }
        public string Port { get; set; }
        public string Protocol { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Port "8080" and Protocol "HTTP" give "8080/HTTP". A null part concatenates as empty, so
        /// a null Port gives "/HTTP".
        /// </summary>
        public string PortProtocol { get => Port + "/" + Protocol; }

        public string Ping
        {
            get => _ping;
            set
            {
                _ping = value;
                OnPropertyChanged(nameof(Ping));
            }
        }

        public string ForwardProxy
        {
            get => _forwardProxy;
            set
            {
                _forwardProxy = value;
                OnPropertyChanged(nameof(ForwardProxy));
            }
        }

        [JsonProperty("uId")]
        public string UId { get; set; } = Guid.NewGuid().ToString();

        public static event Action SelectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
