/*
 * Drives a proxy list screen. It fetches the user's proxies for one proxy type from the selected
 * domain's API, merges them into SecondGridData, and offers commands that act on SelectedProxy:
 * switching protocol, changing IP, toggling auto IP change and auto-renew, saving settings, and
 * opening the note, renew and settings windows. Each request takes its bearer token from the open
 * MainScreen window's view model through GetAuthToken, and outcomes are reported through message
 * boxes. IsLoading, IsBusy and ControlsEnabled gate commands and controls while requests run. A
 * 401 from a list endpoint closes the loaded windows and shows the login window, at most once per
 * load.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObsaVan.Enum;
using ObsaVan.Models;
using ObsaVan.Views;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace ObsaVan.ViewModels
{
    public partial class ProxyScreenViewModel : BaseChangeIpProxy, INotifyPropertyChanged, IProxyViewModel
    {
        /// <summary>
        /// Sets the label from the ports of the selected proxy, and the HTTP port wins, so a proxy
        /// with both ports shows "Switch to SOCKS5". With no selection, or with neither port set,
        /// the neutral label is used. Call this after SelectedProxy's ports change, as
        /// SwitchProtocol does, or the label goes stale.
        /// </summary>
        private void UpdateSwitchProtocolButtonText()
        {
            if(SelectedProxy == null)
            {
                SwitchProtocolButtonText = "Switch Protocol";
            }
            else if(!string.IsNullOrEmpty(SelectedProxy.PortHttp))
            {
                SwitchProtocolButtonText = "Switch to SOCKS5";
            }
            else
            {
                if(!string.IsNullOrEmpty(SelectedProxy.PortSocks5))
                {
                    SwitchProtocolButtonText = "Switch to HTTP";
                }
                else
                {
                    SwitchProtocolButtonText = "Switch Protocol";
                }
            }
        }
        /// <summary>
        /// Puts placeholder text in both fields and clears both checked flags. It then runs the
        /// ping check and the real-IP check together and sets the flags only after both finish. A
        /// null proxy returns with nothing changed. If either check throws, Task.WhenAll rethrows
        /// and both flags stay false.
        /// </summary>
        private async Task CheckProxy(Proxy proxy)
        {
            if(proxy == null)
                return;
            proxy.Ping = "Checking...";
            proxy.RealIp = "Checking...";
            proxy.IsPingChecked = false;
            proxy.IsRealIpChecked = false;
            // Both tasks start before anything is awaited, so the ping and real-IP requests
            // overlap instead of running one after the other.
            var pingTask = CheckProxyPing(proxy, _proxyTypeName);
            var realIpTask = CheckRealIp(proxy);
            await Task.WhenAll(new[]
            {
                pingTask, realIpTask
            });
            proxy.IsPingChecked = true;
            proxy.IsRealIpChecked = true;
        }
        /// <summary>
        /// Enabled only for a selected proxy on an IPv6 screen while nothing is loading. Because
        /// SwitchProtocol sets IsLoading for its whole request, this also blocks a second switch
        /// while one is running.
        /// </summary>
        private bool CanSwitchProtocol(object parameter)
        {
            if(SelectedProxy == null || !isIPv6 || IsLoading)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Asks the API to flip the selected proxy to the other protocol, then copies the returned
        /// proxy fields onto the existing SelectedProxy instance. The same checks as
        /// CanSwitchProtocol are repeated here, except IsLoading, so a direct call is still
        /// guarded.
        /// </summary>
        private async Task SwitchProtocol()
        {
            if(SelectedProxy == null || !isIPv6)
                return;
            IsLoading = true;
            try
            {
                // A proxy with an HTTP port is moved to socks5, and any other proxy, including one
                // with no port at all, is moved to http.
                string newProtocol
                    = !string.IsNullOrEmpty(SelectedProxy.PortHttp) ? "socks5" : "http";
                // Serialized with a camel-case policy, which leaves these already lower-first
                // names as they are, for example {"uId":"abc","protocol":"socks5"}.
                var requestBody = new
                {
                    uId = SelectedProxy.UId, protocol = newProtocol
                };
                var jsonContent
                    = new StringContent(
                        System.Text.Json.JsonSerializer.Serialize(requestBody, new JsonSerializerOptions
                        {
                            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                        }),
                        Encoding.UTF8,
                        "application/json");
                // The token goes onto the shared client's default headers and is removed in the
                // finally block, so later calls on _httpClient do not carry it. With no token the
                // request is sent without an Authorization header.
                string token = GetAuthToken();
                if(!string.IsNullOrEmpty(token))
                {
                    _httpClient.DefaultRequestHeaders.Authorization
                        = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                }

                HttpResponseMessage response
                    = await _httpClient.PostAsync(SelectedDomain.ApiBaseUrl + "/proxy/change-protocol",
                        jsonContent);
                if(response.IsSuccessStatusCode)
                {
                    var apiResponse
                        = await response.Content.ReadFromJsonAsync<ChangeProtocolResponse>();

                    // Only a "success" status applies the result. A null body from
                    // ReadFromJsonAsync goes to the failure branch with an empty status appended
                    // to the message.
                    if(apiResponse?.Status == "success")
                    {
                        // The fields are copied into the existing object instead of replacing it,
                        // so the row in the grid and SelectedProxy stay the same instance. The
                        // button label is refreshed afterwards because the ports have just
                        // changed.
                        var newProxy = apiResponse.Proxy;
                        SelectedProxy.Ip = newProxy.Ip;
                        SelectedProxy.PortHttp = newProxy.PortHttp;
                        SelectedProxy.PortSocks5 = newProxy.PortSocks5;
                        SelectedProxy.Username = newProxy.Username;
                        SelectedProxy.Password = newProxy.Password;
                        SelectedProxy.Note = newProxy.Note;
                        SelectedProxy.AutoRenew = newProxy.AutoRenew;
                        OnPropertyChanged(nameof(SelectedProxy));
                        UpdateSwitchProtocolButtonText();
                        MessageBox.Show("Chuyển đổi giao thức thành công!", "Thành công",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("Chuyển đổi giao thức thất bại: " + apiResponse?.Status,
                            "Thất bại", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    // Any non-success HTTP status gets one generic message box with no title, and
                    // the response body is not read.
                    MessageBox.Show("Lỗi proxy vui lòng thử lại hoặc liên hệ chăm sóc khách hàng ! ");
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show("Đã xảy ra lỗi: " + ex.Message, "Lỗi", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, on failure and on exception, so the loading flag and the shared
                // header are always reset.
                IsLoading = false;
                _httpClient.DefaultRequestHeaders.Authorization = null;
            }
        }
        /// <summary>
        /// Needs only a selection. CanChangeIp below also requires a non-empty UId.
        /// </summary>
        private bool CanExecuteChangeIp(object parameter)
        {
            return SelectedProxy != null;
        }

        /// <summary>
        /// Raises the change on every set, even when the value is the same.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        public bool ControlsEnabled
        {
            get
            {
                return _controlsEnabled;
            }
            set
            {
                _controlsEnabled = value;
                OnPropertyChanged(nameof(ControlsEnabled));
            }
        }

        /// <summary>
        /// async void command handler, so every exception is caught here. The IsBusy check drops
        /// repeat clicks while a change is still awaiting. After a successful change the real IP is
        /// checked again, and SecondGridData is re-announced on the dispatcher so the grid reads
        /// the updated row.
        /// </summary>
        private async void ExecuteChangeIp(object parameter)
        {
            if(IsBusy)
                return;
            try
            {
                IsBusy = true;
                ControlsEnabled = false;
                bool success = await ChangeIp(SelectedProxy, SelectedLocation, true);
                if(success && SelectedProxy != null)
                {
                    await CheckRealIp(SelectedProxy);
                }

                // Raising a change for the collection property itself makes the grid binding
                // re-read it. RealIp was updated on an item, not added to the collection, so the
                // collection raises nothing on its own.
                await Application.Current.Dispatcher.InvokeAsync(() => OnPropertyChanged(nameof(SecondGridData)));
            }
            catch(Exception ex)
            {
                // On error the row shows "Error" with its checked flag set, so it stops showing a
                // check in progress.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if(SelectedProxy != null)
                    {
                        SelectedProxy.RealIp = "Error";
                        SelectedProxy.IsRealIpChecked = true;
                        OnPropertyChanged(nameof(SecondGridData));
                    }
                });
            }
            finally
            {
                // Restores the busy state and controls on every path, including the exception
                // path.
                IsBusy = false;
                ControlsEnabled = true;
            }
        }

        /// <summary>
        /// Needs at least one app or browser-profile mapping; otherwise it shows a message and
        /// returns. The popup opens before analytics are sent and is not modal, so it appears
        /// whether or not the analytics calls work. Any analytics failure is swallowed by the empty
        /// catch.
        /// </summary>
        private async void ExecuteUsingForwarding(object parameter)
        {
            if(AppProxyMappingsDisplay.Count == 0 && BrowserProfileMappingsDisplay.Count == 0)
            {
                MessageBox.Show("Không có cấu hình proxy nào đang được thiết lập!");
                return;
            }

            ShowProxyPopup();

            // The client and user ids are read from static members of AnalyticsService, while the
            // event is sent through the new instance.
            var analyticsService = new AnalyticsService();
            string clientId = AnalyticsService.GetClientId();
            string userId = AnalyticsService.GetUserId();

            try
            {
                // The same five properties are sent twice: as object values to AnalyticsService,
                // and as strings to App Center's TrackEvent, which takes a string dictionary, so
                // the counts are converted with ToString.
                var eventProperties = new Dictionary<string, object>
                {
                    {
                        "event_category", "Proxy Forwarding"
                    },
                    {
                        "event_label", "ExecuteUsingForwarding_Activated"
                    },
                    {
                        "proxy_mappings_count", AppProxyMappingsDisplay.Count
                    },
                    {
                        "browser_profile_mappings_count", BrowserProfileMappingsDisplay.Count
                    },
                    {
                        "user_id", userId
                    }
                };
                await analyticsService.SendEventAsync(clientId, "Using_Forwarding", eventProperties);
                var appCenterProperties = new Dictionary<string, string>
                {
                    {
                        "event_category", "Proxy Forwarding"
                    },
                    {
                        "event_label", "ExecuteUsingForwarding_Activated"
                    },
                    {
                        "proxy_mappings_count", AppProxyMappingsDisplay.Count.ToString()
                    },
                    {
                        "browser_profile_mappings_count", BrowserProfileMappingsDisplay.Count.ToString()
                    },
                    {
                        "user_id", userId
                    }
                };
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Using_Forwarding", appCenterProperties);
            }
            catch(Exception) { }
        }

        /// <summary>
        /// These Can* checks require a selected proxy with a non-empty UId, because each matching
        /// request identifies the proxy by UId.
        /// </summary>
        private bool CanChangeIp(object param)
        {
            return SelectedProxy != null && !string.IsNullOrEmpty(SelectedProxy.UId);
        }

        private bool CanSaveSettings(object param)
        {
            return SelectedProxy != null && !string.IsNullOrEmpty(SelectedProxy.UId);
        }

        /// <summary>
        /// UpdateProxyInfo shows its own error boxes, so only the success message is shown here.
        /// </summary>
        private async Task SaveSettings()
        {
            if(SelectedProxy == null)
            {
                MessageBox.Show("Vui lòng chọn một proxy để lưu cài đặt.", "Lỗi", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            var success = await UpdateProxyInfo();
            if(success)
            {
                MessageBox.Show("Cập nhật cài đặt proxy thành công!", "Thông báo", MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        private bool CanToggleAutoChangeIp(object param)
        {
            return SelectedProxy != null && !string.IsNullOrEmpty(SelectedProxy.UId);
        }

        /// <summary>
        /// Reads IsAutoChangeIP as the state wanted and sends it to the server together with an
        /// interval in seconds. If the server call fails, the flag is inverted back so the toggle
        /// matches the state that did not change.
        /// </summary>
        private async Task ToggleAutoChangeIp()
        {
            if(SelectedProxy == null)
            {
                MessageBox.Show("Vui lòng chọn một proxy để bật/tắt tự động đổi IP.");
                IsAutoChangeIP = false;
                OnPropertyChanged(nameof(IsAutoChangeIP));
                return;
            }

            int time;
            if(IsAutoChangeIP)
            {
                // A stored interval of 0 or less falls back to 240. For example, stored 0 sends
                // 240, stored 600 sends 600, and stored 2000 fails the range check below and turns
                // the toggle back off.
                time = SelectedProxy.SetTimeAutoChangeIP > 0 ? SelectedProxy.SetTimeAutoChangeIP : 240;
                if(time < 0 || time > 1800)
                {
                    MessageBox.Show("Thời gian phải từ 0 đến 1800 giây.", "Lỗi", MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    IsAutoChangeIP = false;
                    OnPropertyChanged(nameof(IsAutoChangeIP));
                    return;
                }
            }
            else
            {
                // Turning the feature off sends 0 and also clears the stored interval, so enabling
                // it again starts from the 240 default.
                time = 0;
                SelectedProxy.SetTimeAutoChangeIP = 0;
                OnPropertyChanged(nameof(SelectedProxy));
            }

            bool success = await SetAutoChangeIP(SelectedProxy.UId, time, SelectedProxy);
            if(!success)
            {
                IsAutoChangeIP = !IsAutoChangeIP;
                OnPropertyChanged(nameof(IsAutoChangeIP));
            }
        }
        /// <summary>
        /// Opens a non-modal window bound to this view model, so the caller carries on at once.
        /// Every call opens a new window.
        /// </summary>
        public void ShowProxyPopup()
        {
            var popupWindow = new Window { Title = "Active Proxy", Width = 1300, Height = 400 };
            popupWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            popupWindow.Content = new ProxyPopupUserControl(this);
            popupWindow.Show();
        }

        /// <summary>
        /// Replaces the MainScreen's ProxyPages content with a ProxyScreen for this screen's proxy
        /// type. It reuses the view model cached under the enum name, so the loaded state is kept;
        /// otherwise it creates one and caches it. It does nothing when no MainScreen window is
        /// open.
        /// </summary>
        private void GoBack()
        {
            var mainWindow = Application.Current.Windows.OfType<Views.MainScreen>().FirstOrDefault();
            if(mainWindow != null)
            {
                mainWindow.ProxyPages.Children.Clear();

                string viewModelKey = _proxyType.ToString();
                if(_cachedViewModels.TryGetValue(viewModelKey, out var cachedViewModel))
                {
                    var proxyScreen = new Views.ProxyScreen(cachedViewModel);
                    proxyScreen.DataContext = cachedViewModel;
                    mainWindow.ProxyPages.Children.Add(proxyScreen);
                }
                else
                {
                    var proxyScreenViewModel = new ProxyScreenViewModel(_proxyType);
                    _cachedViewModels[viewModelKey] = proxyScreenViewModel;
                    var proxyScreen = new Views.ProxyScreen(proxyScreenViewModel);
                    proxyScreen.DataContext = proxyScreenViewModel;
                    mainWindow.ProxyPages.Children.Add(proxyScreen);
                }
            }
        }

        private bool CanToggleAutoRenew(object param)
        {
            return SelectedProxy != null && !string.IsNullOrEmpty(SelectedProxy.UId);
        }

        /// <summary>
        /// Sends IsAutoRenewal as the state wanted. The local AutoRenew is updated only when the
        /// call reports success; on failure it keeps its previous value.
        /// </summary>
        private async Task ToggleAutoRenew()
        {
            if(SelectedProxy == null)
            {
                MessageBox.Show("Vui lòng chọn một proxy để bật/tắt tự động gia hạn.");
                return;
            }

            bool success = await ToggleAutoRenewAsync(SelectedProxy.UId, IsAutoRenewal, true);
            if(success)
            {
                SelectedProxy.AutoRenew = IsAutoRenewal;
                OnPropertyChanged(nameof(SelectedProxy));
            }
        }
        private bool CanUpdateProxy(object param)
        {
            return SelectedProxy != null && !string.IsNullOrEmpty(SelectedProxy.UId);
        }

        /// <summary>
        /// Opens a modal renew window whose view model is built from the selected proxy and this
        /// screen's proxy type. ShowDialog blocks until the window closes.
        /// </summary>
        private void OpenRenewTab()
        {
            if(SelectedProxy == null)
            {
                MessageBox.Show("Vui lòng chọn một proxy để gia hạn.");
                return;
            }

            var proxyType = _proxyType;
            var renewProxyWindow
                = new RenewProxy { DataContext = new RenewProxyViewModel(SelectedProxy, proxyType) };
            renewProxyWindow.ShowDialog();
        }

        /// <summary>
        /// Opens a modal note window, set up in the same way as the renew window.
        /// </summary>
        private void OpenNoteWindow()
        {
            if(SelectedProxy == null)
            {
                MessageBox.Show("Vui lòng chọn một proxy để ghi chú.");
                return;
            }

            var proxyType = _proxyType;
            var noteProxyWindow
                = new NoteProxy { DataContext = new NoteProxyViewModel(SelectedProxy, proxyType) };
            noteProxyWindow.ShowDialog();
        }

        /// <summary>
        /// Posts the selected proxy's auth, whitelist and auto IP change settings to the
        /// type-specific actions endpoint. It returns true only when the response status is
        /// "success". Every failure path, including exceptions, shows an error box through
        /// ShowErrorAndReturnFalse and returns false.
        /// </summary>
        public async Task<bool> UpdateProxyInfo()
        {

            if(SelectedProxy == null)
            {
                return ShowErrorAndReturnFalse("Không có proxy nào được chọn.");
            }

            string token = GetAuthToken();
            if(string.IsNullOrEmpty(token))
            {
                return ShowErrorAndReturnFalse("Không tìm thấy token xác thực.");
            }

            // Same interval rule as ToggleAutoChangeIP. When enabled, a stored 0 gives 240 and a
            // stored 300 gives 300; when disabled, the value is 0.
            int time
                = IsAutoChangeIP ? (SelectedProxy.SetTimeAutoChangeIP > 0) ? SelectedProxy.SetTimeAutoChangeIP :
                240 : 0;
            if(time < 0 || time > 1800)
            {
                return ShowErrorAndReturnFalse("Thời gian phải từ 0 đến 1800 giây.");
            }

            var requestBody = new
            {
                uId = SelectedProxy.UId, actionType = "settings",
                data =
                    new
                    {
                        userPass = IsUserPass ? $"{SelectedProxy.Username}:{SelectedProxy.Password}" : "",
                        whiteList =
                            IsWhitelist ? string.Join(",", SelectedProxy.WhiteListIp ?? new List<string>())
                            : ""
                    },
                changeIP = new
                {
                    autoChangeIP = IsAutoChangeIP, setTimeAutoChangeIP = time
                }
            };
            // Only three proxy types have an actions endpoint here. IPv4, IPv6, static residential
            // and AllProxy are rejected before any request is sent.
            if(!new Dictionary<ProxyType, string>()
            {
                {
                    ProxyType.DatacenterVietNam,
                    SelectedDomain.ApiBaseUrl + "/proxy/dan-cu-viet-nam/actions"
                },
                {
                    ProxyType.DatacenterProxyXoay,
                    SelectedDomain.ApiBaseUrl + "/proxy/rotating-datacenter/actions"
                },
                {
                    ProxyType.USA,
                    SelectedDomain.ApiBaseUrl + "/proxy/backconnect-residential/actions"
                },
            }.TryGetValue(_proxyType, out var updateUrl))
            {
                return ShowErrorAndReturnFalse("Loại proxy không hỗ trợ cập nhật.");
            }

            try
            {
                // The token is set on this request message rather than on the client's default
                // headers, so the shared _httpClient is left unchanged.
                using var request = CreateHttpRequest(updateUrl, token, requestBody);
                var response = await _httpClient.SendAsync(request);
                string responseString = await response.Content.ReadAsStringAsync();

                Console.WriteLine("UpdateProxyInfo Response: " + response.StatusCode);

                // The body is parsed whatever the HTTP status, so a JSON error response can
                // surface its own "message". A body that is not JSON throws and is reported
                // through the catch below.
                var responseObject = JObject.Parse(responseString);
                if(responseObject["status"]?.ToString() == "success")
                {
                    // Fills in only the credentials and whitelist that are null locally; see
                    // UpdateSelectedProxy.
                    UpdateSelectedProxy(responseObject["info"]);
                    // The interval fields are applied only when the response includes
                    // proxy.setTimeAutoChangeIP.
                    if(responseObject["proxy"]?["setTimeAutoChangeIP"] != null)
                    {
                        SelectedProxy.SetTimeAutoChangeIP
                            = responseObject["proxy"]["setTimeAutoChangeIP"].ToObject<int>();
                        SelectedProxy.TimeChangeAllowInSeconds
                            = responseObject["proxy"]["timeChangeAllowInSeconds"].ToObject<int>();
                        // With auto change off, the local interval is forced to 0 whatever the
                        // server returned, matching the 0 that was sent.
                        if(!IsAutoChangeIP)
                        {
                            SelectedProxy.SetTimeAutoChangeIP = 0;
                        }

                        OnPropertyChanged(nameof(SelectedProxy));
                        OnPropertyChanged(nameof(IsAutoChangeIP));
                    }

                    return true;
                }

                string errorMessage = responseObject["message"]?.ToString()
                                      ?? "Hệ thống gặp sự cố khi cập nhật proxy. Bạn hãy thử lại trong giây lát hoặc liên hệ CSKH nếu cần hỗ trợ nhanh.";
                return ShowErrorAndReturnFalse(errorMessage);
            }
            catch(Exception ex)
            {
                return ShowErrorAndReturnFalse("Lỗi khi cập nhật Proxy: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a POST request with the bearer header and a UTF-8 JSON body serialized by
        /// Newtonsoft.Json, which uses the anonymous object's property names as written.
        /// </summary>
        private HttpRequestMessage CreateHttpRequest(string url, string token, object body)
        {
            return new HttpRequestMessage(HttpMethod.Post, url)
            {
                Headers =
                {
                    {
                        "Authorization", $"Bearer {token}"
                    }
                },
                Content
                    = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8,
                        "application/json")
            };
        }


        /// <summary>
        /// Returns false so callers can report and exit in one statement, `return
        /// ShowErrorAndReturnFalse(...)`. The message is padded with blank lines inside the box.
        /// </summary>
        private bool ShowErrorAndReturnFalse(string message)
        {
            MessageBox.Show($"\n{message}\n", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// The ??= operators keep any value already set locally and fill only fields that are null.
        /// For example, a local Username "a" stays "a" even if the server sends "b". This runs on
        /// the dispatcher because it raises a change for a bound property.
        /// </summary>
        private void UpdateSelectedProxy(JToken info)
        {
            if(info == null)
                return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                SelectedProxy.Username ??= info["username"]?.ToString();
                SelectedProxy.Password ??= info["password"]?.ToString();
                SelectedProxy.WhiteListIp ??= info["whiteListIp"]?.ToObject<List<string>>();
                OnPropertyChanged(nameof(SelectedProxy));
            });
        }

        /// <summary>
        /// Chooses the screen heading from the proxy type, and any unlisted type shows "Unknown".
        /// </summary>
        private void UpdateProxyInitializationText()
        {
            ProxyInitializationText = _proxyType switch
            {
                ProxyType.DatacenterIPv4 => "Datacenter IPv4",
                ProxyType.DatacenterIPv6 => "Datacenter IPv6",
                ProxyType.DatacenterVietNam => "DANH SÁCH PROXIES DÂN CƯ VIỆT NAM ĐANG HOẠT ĐỘNG",
                ProxyType.DatacenterDanCuTinh => "DANH SÁCH PROXIES DÂN CƯ IP TĨNH ĐANG HOẠT ĐỘNG\r\n",
                ProxyType.DatacenterProxyXoay => "DANH SÁCH PROXIES XOAY DATACENTER ĐANG HOẠT ĐỘNG\r\n",
                ProxyType.AllProxy => "Tất cả Proxy",
                ProxyType.USA => "DANH SÁCH PROXIES XOAY DÂN CƯ USA ĐANG HOẠT ĐỘNG ",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Takes the first open MainScreen window and reads AccessToken from its
        /// MainScreenViewModel. It returns null when there is no such window or the data context is
        /// of another type, and callers treat null or empty as missing.
        /// </summary>
        private string? GetAuthToken()
        {
            var mainWindow = Application.Current.Windows.OfType<MainScreen>().FirstOrDefault();
            return (mainWindow?.DataContext as MainScreenViewModel)?.AccessToken;
        }

        /// <summary>
        /// Opens the settings window modally and passes this view model to it.
        /// </summary>
        private async void OpenSettingProxy()
        {
            if(SelectedProxy == null)
            {
                MessageBox.Show("Vui lòng chọn một proxy trước khi cài đặt.");
                return;
            }

            var settingProxyWindow = new SettingProxy(this);
            settingProxyWindow.ShowDialog();
        }
        /// <summary>
        /// Uses its own HttpClient with the bearer token, disposed when the method ends. For
        /// AllProxy it queries all five detail endpoints in parallel and keeps the types whose GET
        /// succeeded, since GetStringAsync throws on a non-success status; the success message is
        /// shown even if none succeeded. For a single type, the response is only logged by length,
        /// and that type is passed on if the call succeeded. USA has no detail endpoint, so it is
        /// rejected.
        /// </summary>
        public async Task LoadProxyDetail(string uId, ProxyType proxyType)
        {
            if(string.IsNullOrEmpty(uId))
            {
                MessageBox.Show("UId không hợp lệ.");
                return;
            }

            string token = GetAuthToken();
            if(string.IsNullOrEmpty(token))
            {
                MessageBox.Show("Không tìm thấy token xác thực.");
                return;
            }

            var detailEndpoints = new Dictionary<ProxyType, string>
            {
                {
                    ProxyType.DatacenterVietNam,
                    $"{SelectedDomain.ApiBaseUrl}/proxy/dan-cu-viet-nam/detail/{uId}"
                },
                {
                    ProxyType.DatacenterProxyXoay,
                    $"{SelectedDomain.ApiBaseUrl}/proxy/rotating-datacenter/detail/{uId}"
                },
                {
                    ProxyType.DatacenterDanCuTinh,
                    $"{SelectedDomain.ApiBaseUrl}/proxy/dan-cu-ip-tinh/detail/{uId}"
                },
                {
                    ProxyType.DatacenterIPv4,
                    $"{SelectedDomain.ApiBaseUrl}/proxy/datacenter-private-ipv4/detail/{uId}"
                },
                {
                    ProxyType.DatacenterIPv6,
                    $"{SelectedDomain.ApiBaseUrl}/proxy/datacenter-private-ipv6/detail/{uId}"
                }
            };

            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization
                = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            if(proxyType == ProxyType.AllProxy)
            {
                // ConcurrentBag is used because Parallel.ForEachAsync can run the callbacks at the
                // same time.
                var foundTypes = new ConcurrentBag<ProxyType>();
                await Parallel.ForEachAsync(detailEndpoints,
                    async (kvp, _) =>
                    {
                        try
                        {
                            var response = await client.GetStringAsync(kvp.Value);
                            Console.WriteLine($"Response từ {kvp.Key}: {response.Length}");
                            foundTypes.Add(kvp.Key);
                        }
                        catch(Exception ex)
                        {
                            Console.WriteLine($"Lỗi khi gọi {kvp.Value}: {ex.Message}");
                        }
                    });

                UpdateProxyTypeProperties(foundTypes.ToList());
                MessageBox.Show("Tải chi tiết proxy thành công.");
            }
            else
            {
                if(!detailEndpoints.TryGetValue(proxyType, out var url))
                {
                    MessageBox.Show("Loại proxy không hỗ trợ chi tiết.");
                    return;
                }

                try
                {
                    var response = await client.GetStringAsync(url);
                    Console.WriteLine($"Response: {response.Length}");
                    UpdateProxyTypeProperties(new List<ProxyType>
                    {
                        proxyType
                    });
                }
                catch(Exception ex)
                {
                    MessageBox.Show($"Lỗi khi tải chi tiết proxy: {ex.Message}");
                }
            }
        }

        public ObservableCollection<string> LocationOptions
        {
            get => _locationOptions;
            set
            {
                _locationOptions = value;
                OnPropertyChanged(nameof(LocationOptions));
            }
        }

        public string SelectedLocation
        {
            get => _selectedLocation;
            set
            {
                _selectedLocation = value;
                OnPropertyChanged(nameof(SelectedLocation));
            }
        }
        /// <summary>
        /// Chooses the running and expiring list endpoints for the proxy type and fetches them in
        /// parallel. The results are merged by UId, so a proxy listed by two endpoints appears
        /// once. It then prunes saved configs, rebuilds SecondGridData on the dispatcher, refreshes
        /// the heading and loads saved temporary configurations. Types with no endpoints, such as
        /// AllProxy, send no requests, and the grid ends up empty.
        /// </summary>
        internal async void LoadProxies()
        {
            IsLoading = true;
            var tempProxies = new Dictionary<string, Proxy>();
            var semaphore = new SemaphoreSlim(2);
            // The flag, checked under its lock, makes sure RedirectToLogin runs at most once, even
            // when several parallel requests get a 401.
            bool hasUnauthorizedOccurred = false;
            var unauthorizedLock = new object();
            var proxyUrls = _proxyType switch
            {
                ProxyType.DatacenterIPv4 => new[]
                {
                    SelectedDomain.ApiBaseUrl + "/proxy/datacenter-private-ipv4/running",
                    SelectedDomain.ApiBaseUrl + "/proxy/datacenter-private-ipv4/expiring",
                    SelectedDomain.ApiBaseUrl + "/proxy/datacenter-highspeed-ipv4/running",
                    SelectedDomain.ApiBaseUrl + "/proxy/datacenter-highspeed-ipv4/expiring"
                },
                ProxyType.DatacenterIPv6 => new[]
                {
                    SelectedDomain.ApiBaseUrl + "/proxy/datacenter-private-ipv6/running",
                    SelectedDomain.ApiBaseUrl + "/proxy/datacenter-private-ipv6/expiring"
                },
                ProxyType.DatacenterVietNam => new[]
                {
                    SelectedDomain.ApiBaseUrl + "/proxy/dan-cu-viet-nam/running",
                    SelectedDomain.ApiBaseUrl + "/proxy/dan-cu-viet-nam/expiring"
                },
                ProxyType.DatacenterDanCuTinh => new[]
                {
                    SelectedDomain.ApiBaseUrl + "/proxy/dan-cu-ip-tinh/running",
                    SelectedDomain.ApiBaseUrl + "/proxy/dan-cu-ip-tinh/expiring"
                },
                ProxyType.DatacenterProxyXoay => new[]
                {
                    SelectedDomain.ApiBaseUrl + "/proxy/rotating-datacenter/running",
                    SelectedDomain.ApiBaseUrl + "/proxy/rotating-datacenter/expiring"
                },
                ProxyType.USA => new[]
                {
                    SelectedDomain.ApiBaseUrl + "/proxy/backconnect-residential/running",
                    SelectedDomain.ApiBaseUrl + "/proxy/backconnect-residential/expiring"
                },
                _ => Array.Empty<string>()
            };

            var client = new HttpClient();
            try
            {
                string accessToken = GetAuthToken();
                // Without a token it returns early and clears IsLoading, leaving the grid and
                // saved configs untouched.
                if(string.IsNullOrEmpty(accessToken))
                {
                    Console.WriteLine("Authentication token is missing.");
                    IsLoading = false;
                    return;
                }

                client.DefaultRequestHeaders.Add("Authorization", $"Bearer {accessToken}");

                var tasks = proxyUrls.Select(async url =>
                {
                    try
                    {
                        var response = await client.GetAsync(url);
                        Console.WriteLine($"API {url} Response Status: {response.StatusCode}");

                        // A failed status drops only this endpoint's results. Only 401 triggers
                        // the login redirect; other statuses are silently skipped.
                        if(!response.IsSuccessStatusCode)
                        {
                            if(response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                lock(unauthorizedLock)
                                {
                                    if(!hasUnauthorizedOccurred)
                                    {
                                        hasUnauthorizedOccurred = true;
                                        RedirectToLogin();
                                    }
                                }
                            }
                            return;
                        }

                        var responseContent = await response.Content.ReadAsStringAsync();
                        // Each type deserializes into its own response model and takes the proxy
                        // list and meta from it. A null deserialization gives (null, null), and
                        // the check below then skips the endpoint.
                        var (proxies, meta) = _proxyType switch
                        {
                            ProxyType.DatacenterIPv4 =>
                                (JsonConvert.DeserializeObject<ProxyResponse<DatacenterIPv4Proxies>>(
                                    responseContent)?.Data.Proxies,
                                    JsonConvert.DeserializeObject<ProxyResponse<DatacenterIPv4Proxies>>(
                                        responseContent)?.Data.Meta),
                            ProxyType.DatacenterIPv6 =>
                                (JsonConvert.DeserializeObject<ProxyResponse<DatacenterIPv6Proxies>>(
                                    responseContent)?.Data.Proxies,
                                    JsonConvert.DeserializeObject<ProxyResponse<DatacenterIPv6Proxies>>(
                                        responseContent)?.Data.Meta),
                            ProxyType.DatacenterVietNam =>
                                (JsonConvert.DeserializeObject<ProxyResponse<DanCuVietNamProxies>>(
                                    responseContent)?.Data.Proxies,
                                    JsonConvert.DeserializeObject<ProxyResponse<DanCuVietNamProxies>>(
                                        responseContent)?.Data.Meta),
                            ProxyType.DatacenterDanCuTinh =>
                                (JsonConvert.DeserializeObject<ProxyResponse<DanCuIpTinhProxies>>(responseContent)
                                 ?.Data.Proxies,
                                    JsonConvert.DeserializeObject<ProxyResponse<DanCuIpTinhProxies>>(
                                        responseContent)?.Data.Meta),
                            ProxyType.DatacenterProxyXoay =>
                                (JsonConvert.DeserializeObject<ProxyResponse<RotatingProxies>>(
                                    responseContent)?.Data.Proxies,
                                    JsonConvert.DeserializeObject<ProxyResponse<RotatingProxies>>(
                                        responseContent)?.Data.Meta),
                            ProxyType.USA =>
                                (JsonConvert.DeserializeObject<ProxyResponse<BackConnectResidentialProxies>>(
                                    responseContent)?.Data.Proxies,
                                    JsonConvert.DeserializeObject<ProxyResponse<BackConnectResidentialProxies>>(
                                        responseContent)?.Data.Meta),
                            _ => (null, null)
                        };

                        if(proxies == null || meta == null)
                        {
                            Console.WriteLine($"Không thể parse dữ liệu từ {url}");
                            return;
                        }

                        // The request tasks can finish at the same time and Dictionary is not
                        // thread-safe, so writes are serialized here.
                        lock(tempProxies)
                        {
                            foreach(var proxy in proxies)
                            {
                                // Each proxy is wrapped in a Proxy that shares this screen's
                                // mapping collections. A UId seen again overwrites the earlier
                                // entry, so the endpoint processed last wins.
                                var proxyViewModel = new Proxy(proxy)
                                {
                                    AppProxyMappingsDisplay = AppProxyMappingsDisplay,
                                    BrowserProfileMappingsDisplay = BrowserProfileMappingsDisplay
                                };
                                tempProxies[proxy.UId] = proxyViewModel;
                            }
                        }
                    }
                    catch(HttpRequestException httpEx)
                    {
                        Console.WriteLine($"HTTP Error fetching proxies from {url}: {httpEx.Message}");
                    }
                    catch(JsonReaderException jsonEx)
                    {
                        Console.WriteLine($"JSON Error fetching proxies from {url}: {jsonEx.Message}");
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine($"General Error fetching proxies from {url}: {ex.Message}");
                    }
                });

                // Each task catches its own exceptions, so one failing endpoint does not stop the
                // others or fault WhenAll.
                await Task.WhenAll(tasks);
            }
            finally
            {
                client?.Dispose();
            }

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The keys are copied with ToList first, because removing from the dictionary
                // while enumerating it directly would throw. Any saved config whose UId was not
                // returned by this load is dropped.
                foreach(var key in ProxyConfigManager.ProxyConfigs.Keys.ToList())
                {
                    if(!tempProxies.ContainsKey(key))
                    {
                        ProxyConfigManager.ProxyConfigs.Remove(key);
                        Console.WriteLine(
                            $"Removed expired proxy configuration from ProxyConfigManager: {key}");
                    }
                }

                // Cleared and refilled on the dispatcher because the collection is bound to the
                // UI.
                SecondGridData.Clear();
                foreach(var kvp in tempProxies)
                {
                    SecondGridData.Add(kvp.Value);
                }
            });

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                OnPropertyChanged(nameof(ProxyType));
                UpdateProxyInitializationText();
            });
            await LoadSavedProxyTemporaryConfigurations();

            IsLoading = false;
        }

        /// <summary>
        /// Runs the redirect directly when already on the UI thread, or marshals it there with a
        /// synchronous Invoke. Exceptions are swallowed, so a failed redirect does not break the
        /// load that called it.
        /// </summary>
        private void RedirectToLogin()
        {
            try
            {
                if(Application.Current.Dispatcher.CheckAccess())
                {
                    PerformRedirectToLogin();
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(PerformRedirectToLogin);
                }
            }
            catch(Exception ex)
            {
            }
        }

        /// <summary>
        /// The login window is created first so it can be excluded from the close loop. Every other
        /// loaded window is closed from a ToList snapshot, since closing a window changes
        /// Application.Windows. The login window is then shown and made the application's
        /// MainWindow.
        /// </summary>
        private void PerformRedirectToLogin()
        {
            try
            {
                var loginWindow = new Login();
                foreach(var window in Application.Current.Windows.Cast<Window>()
                                                   .Where(w => w != loginWindow && w.IsLoaded).ToList())
                {
                    window.Close();
                }

                loginWindow.Show();
                Application.Current.MainWindow = loginWindow;
            }
            catch(Exception ex)
            {
            }
        }
    }
}
