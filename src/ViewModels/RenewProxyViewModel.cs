using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObsaVan.Commands;
using ObsaVan.Enum;
using ObsaVan.Models;
using ObsaVan.Views;

namespace ObsaVan.ViewModels
{
    /// <summary>
    /// The renew dialog of one proxy: the chosen period is bought through the actions endpoint of
    /// the proxy's product, which charges the balance.
    /// </summary>
    public class RenewProxyViewModel : INotifyPropertyChanged
    {
        private string _selectedPeriod = "monthly";

        public RenewProxyViewModel(Proxy proxy, ProxyType proxyType)
        {
            Proxy = proxy;
            RenewCommand = new RelayCommand<object>(async _ => await RenewAsync());
        }

        public event Action RequestClose;

        public Proxy Proxy { get; }

        public Dictionary<string, string> Periods { get; } = new()
        {
            { "daily", "1 ngày" },
            { "weekly", "1 tuần" },
            { "monthly", "1 tháng" }
        };

        public string SelectedPeriod
        {
            get => _selectedPeriod;
            set { _selectedPeriod = value; OnPropertyChanged(nameof(SelectedPeriod)); }
        }

        public ICommand RenewCommand { get; }

        private async Task RenewAsync()
        {
            var mainViewModel = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault()?.DataContext as MainScreenViewModel;
            if (string.IsNullOrEmpty(mainViewModel?.AccessToken))
            {
                MessageBox.Show("Không tìm thấy token xác thực.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                using var client = new HttpClient();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", mainViewModel.AccessToken);
                var body = new { action = "renew", uId = Proxy.UId, period = SelectedPeriod };
                var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                var response = await client.PostAsync($"{mainViewModel.SelectedDomain.ApiBaseUrl}/proxy/{Proxy.Type}/actions", content);
                var reply = JObject.Parse(await response.Content.ReadAsStringAsync());
                if (reply["status"]?.ToString() == "success")
                {
                    MessageBox.Show(reply["message"]?.ToString() ?? "Gia hạn thành công!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                    await mainViewModel.LoadUserDataAsync();
                    RequestClose?.Invoke();
                }
                else
                {
                    MessageBox.Show(reply["message"]?.ToString() ?? "Gia hạn thất bại!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi gia hạn: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
