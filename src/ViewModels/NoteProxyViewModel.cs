/*
 * Edits and saves the note attached to one proxy from a note dialog, and sends the change to a
 * remote API. The constructor copies the proxy's current note into NoteText and picks the default
 * domain. SaveNoteAsync builds the endpoint from the proxy type and selected domain, gets a bearer
 * token from the main window's view model, and posts the note as JSON. Only after the server
 * reports success is the new note written back to the proxy and the dialog closed.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ObsaVan.Commands;
using ObsaVan.Enum;
using ObsaVan.Models;
using ObsaVan.Views;

namespace ObsaVan.ViewModels
{
    /// <summary>
    /// View model bound to the NoteProxy window, exposing the editable note, domain choice and the
    /// save and close commands.
    /// </summary>
    public class NoteProxyViewModel : INotifyPropertyChanged
    {
        private Proxy _selectedProxy;
        private string _noteText;
        private DomainProfile _selectedDomain;
        public ProxyType ProxyType { get; set; }

        public Proxy SelectedProxy
        {
            get => _selectedProxy;
            set
            {
                // Raises PropertyChanged only on an actual change, whereas SelectedDomain raises
                // it on every assignment.
                if (_selectedProxy != value)
                {
                    _selectedProxy = value;
                    OnPropertyChanged(nameof(SelectedProxy));
                }
            }
        }

        // Danh sách tên miền để chọn
        public ObservableCollection<DomainProfile> AvailableDomains { get; }

        // Tên miền được chọn
        public DomainProfile SelectedDomain
        {
            get => _selectedDomain;
            set
            {
                _selectedDomain = value;
                OnPropertyChanged(nameof(SelectedDomain));
            }
        }

        public string NoteText
        {
            get => _noteText;
            set
            {
                if (_noteText != value)
                {
                    _noteText = value;
                    OnPropertyChanged(nameof(NoteText));
                }
            }
        }

        public ICommand SaveNoteCommand { get; }
        public ICommand CloseCommand { get; }

        /// <summary>
        /// One client is reused for every save, so its default headers are reset before each
        /// request.
        /// </summary>
        private readonly HttpClient _httpClient = new();

        public NoteProxyViewModel(Proxy proxy, ProxyType proxyType)
        {
            // A null proxy is rejected here; the note text starts as a copy, so typing does not
            // touch the proxy until a save succeeds.
            SelectedProxy = proxy ?? throw new ArgumentNullException(nameof(proxy));
            ProxyType = proxyType;
            NoteText = proxy.Note;

            // Khởi tạo danh sách tên miền
            AvailableDomains = new ObservableCollection<DomainProfile>(DomainManager.Domains);
            // SaveNoteAsync reads SelectedDomain.ApiBaseUrl outside its try block, so a domain
            // must be selected before saving.
            SelectedDomain = DomainManager.GetDefaultDomain();

            // Khởi tạo commands
            SaveNoteCommand = new RelayCommand<object>(async _ => await SaveNoteAsync());
            // Close does nothing else, so unsaved edits are discarded and the proxy keeps its old
            // note.
            CloseCommand = new RelayCommand<object>(_ => CloseWindow());
        }

        private void CloseWindow()
        {
            // Closes the first open NoteProxy window found, not necessarily the one bound to this
            // instance.
            var currentWindow = Application.Current.Windows.OfType<NoteProxy>().FirstOrDefault();
            currentWindow?.Close();
        }

        public async Task SaveNoteAsync()
        {
            // Kiểm tra proxy có hợp lệ
            if (SelectedProxy == null || string.IsNullOrEmpty(SelectedProxy.UId))
            {
                MessageBox.Show("Không thể lưu, proxy không hợp lệ hoặc thiếu UId.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Lấy URL API dựa vào ProxyType
            var proxyTypeApiUrls = new Dictionary<ProxyType, string>
            {
                { ProxyType.DatacenterVietNam, SelectedDomain.ApiBaseUrl + "/proxy/dan-cu-viet-nam/actions" },
                { ProxyType.DatacenterProxyXoay, SelectedDomain.ApiBaseUrl + "/proxy/rotating-datacenter/actions" },
                { ProxyType.DatacenterDanCuTinh, SelectedDomain.ApiBaseUrl + "/proxy/write-note" },
                { ProxyType.DatacenterIPv6, SelectedDomain.ApiBaseUrl + "/proxy/write-note" },
                { ProxyType.DatacenterIPv4, SelectedDomain.ApiBaseUrl + "/proxy/write-note" },
                { ProxyType.USA, SelectedDomain.ApiBaseUrl + "/proxy/write-note" }
            };
            // For example, DatacenterIPv4 maps to ApiBaseUrl plus /proxy/write-note; a type
            // missing from the table shows an error and sends nothing.
            if (!proxyTypeApiUrls.TryGetValue(ProxyType, out var apiUrlAction))
            {
                MessageBox.Show("Loại proxy không hợp lệ!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Lấy token
            var token = GetAuthToken();
            // An empty token stops the save before any request is made.
            if (string.IsNullOrEmpty(token))
            {
                MessageBox.Show("Không tìm thấy token xác thực.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Tạo payload (dùng anonymous object)
            var payload = new
            {
                uid = SelectedProxy.UId,
                action = "note",
                arg = NoteText ?? ""
            };

            try
            {
                // Default headers carry the current token and Accept type for this request,
                // replacing whatever the previous save set.
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                _httpClient.DefaultRequestHeaders.Accept.Clear();
                _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(apiUrlAction, content);
                var responseBody = await response.Content.ReadAsStringAsync();

                // The body is parsed as dynamic JSON, so a missing status field simply fails the
                // comparison below.
                dynamic responseData = JsonConvert.DeserializeObject<dynamic>(responseBody);
                // Success needs both a 2xx status and a status field equal to success; otherwise
                // the proxy note stays unchanged and the window stays open.
                if (response.IsSuccessStatusCode && responseData.status == "success")
                {
                    // Cập nhật ghi chú vào object
                    SelectedProxy.Note = NoteText;

                    // Đóng cửa sổ nếu thành công
                    CloseWindow();
                }
                else
                {
                    MessageBox.Show("Lưu ghi chú thất bại!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Network errors and unparseable response bodies land here and only show a
                // message.
                MessageBox.Show("Lỗi khi gửi yêu cầu: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string GetAuthToken()
        {
            var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
            // Returns null when the main window is not open or its DataContext is not a
            // MainScreenViewModel.
            return (mainWindow?.DataContext as MainScreenViewModel)?.AccessToken;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // Raised with the given property name so WPF bindings refresh.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
