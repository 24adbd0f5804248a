/*
 * Rotates the IPs of a set of proxies, one AutoChangeProxyConfig per proxy, with the Start and
 * Stop commands acting on whichever config is CurrentConfig. Starting checks the minute count and
 * refuses no-login proxies. It then gives that config its own DispatcherTimer, whose ticks call
 * the parent ProxyScreenViewModel.ChangeIp and write a timestamped status. DispatcherTimer ticks
 * run on the UI thread, so the status changes reach bindings without dispatching. Stopping stops
 * and drops the current config's timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ObsaVan.Commands;
using ObsaVan.Models;

namespace ObsaVan.ViewModels
{
    /// <summary>
    /// Rotation of the selected proxies: each configuration changes the IP of its proxy every N
    /// minutes (1 to 60) through the list screen's change-IP call, until it is stopped.
    /// </summary>
    public class AutoChangeProxyViewModel : INotifyPropertyChanged
    {
        private readonly ProxyScreenViewModel _parentViewModel;
        private readonly bool _isNoLogin;
        private AutoChangeProxyConfig _currentConfig;
        private string _rotationInterval = "5";

        public AutoChangeProxyViewModel(ProxyScreenViewModel? parentViewModel, NoLoginViewModel? noLoginViewModel,
            List<IProxy> proxies, bool isNoLogin)
        {
            _parentViewModel = parentViewModel;
            _isNoLogin = isNoLogin;
            // An empty proxy list leaves CurrentConfig null, which keeps both commands disabled.
            Configurations = new ObservableCollection<AutoChangeProxyConfig>(proxies.Select(p => new AutoChangeProxyConfig(p)));
            CurrentConfig = Configurations.FirstOrDefault();
            // Both predicates read IsRotating, so after a start or stop WPF's requery enables the
            // other button.
            StartRotationCommand = new RelayCommand<object>(_ => StartRotation(), _ => CurrentConfig != null && !CurrentConfig.IsRotating);
            StopRotationCommand = new RelayCommand<object>(_ => StopRotation(), _ => CurrentConfig?.IsRotating == true);
        }

        public ObservableCollection<AutoChangeProxyConfig> Configurations { get; }

        public AutoChangeProxyConfig CurrentConfig
        {
            get => _currentConfig;
            set { _currentConfig = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Minutes between two changes, as typed in RotationIntervalTextBox.
        /// </summary>
        public string RotationInterval
        {
            get => _rotationInterval;
            set { _rotationInterval = value; OnPropertyChanged(); }
        }

        public ICommand StartRotationCommand { get; }
        public ICommand StopRotationCommand { get; }

        private void StartRotation()
        {
            // "5" gives 5 minutes; "0", "61", "abc" or an empty box show the error and leave the
            // config untouched.
            if (!int.TryParse(RotationInterval, out int minutes) || minutes < 1 || minutes > 60)
            {
                MessageBox.Show("Thời gian xoay phải từ 1 đến 60 phút.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // This check runs before any timer exists, so nothing is scheduled for imported
            // proxies or when there is no parent screen.
            if (_isNoLogin || _parentViewModel == null)
            {
                MessageBox.Show("Proxy nhập ngoài không đổi IP được qua nhà cung cấp.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var config = CurrentConfig;
            config.IntervalMinutes = minutes;
            // The first change comes one full interval after starting, not at once.
            config.Timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(minutes) };
            // The handler captures this config, not CurrentConfig, so choosing another row later
            // does not redirect its ticks.
            config.Timer.Tick += async (sender, e) => await ChangeIpAsync(config);
            config.Timer.Start();
            config.IsRotating = true;
            config.Status = $"Đổi IP mỗi {minutes} phút";
        }

        private async Task ChangeIpAsync(AutoChangeProxyConfig config)
        {
            // SelectedLocation is read at each tick, so a location chosen on the parent screen
            // after starting applies to the next change.
            bool success = await _parentViewModel.ChangeIp(config.Proxy as Proxy, _parentViewModel.SelectedLocation, false);
            // The success text reads Proxy.Ip after the call returns.
            config.Status = success
                ? $"Đã đổi IP lúc {DateTime.Now:HH:mm:ss}: {config.Proxy.Ip}"
                : $"Đổi IP thất bại lúc {DateTime.Now:HH:mm:ss}";
        }

        private void StopRotation()
        {
            // Only the selected config stops; other rotating configs keep their timers.
            CurrentConfig.Timer?.Stop();
            CurrentConfig.Timer = null;
            CurrentConfig.IsRotating = false;
            CurrentConfig.Status = "Đã dừng";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// The rotation of one proxy.
    /// </summary>
    public class AutoChangeProxyConfig : INotifyPropertyChanged
    {
        private bool _isRotating;
        private string _status = "Chưa chạy";
        private int _intervalMinutes;

        public AutoChangeProxyConfig(IProxy proxy)
        {
            Proxy = proxy;
        }

        public IProxy Proxy { get; }

        /// <summary>
        /// Set by the view model on start and cleared to null on stop.
        /// </summary>
        internal DispatcherTimer Timer { get; set; }

        public bool IsRotating
        {
            get => _isRotating;
            set { _isRotating = value; OnPropertyChanged(); }
        }

        public string Status
        {
            get => _status;
            set { _status = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Recorded on start and left unchanged by stop.
        /// </summary>
        public int IntervalMinutes
        {
            get => _intervalMinutes;
            set { _intervalMinutes = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
