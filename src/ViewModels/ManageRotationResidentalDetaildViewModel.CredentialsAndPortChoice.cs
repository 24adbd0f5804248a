/*
 * Loads the proxy credential list for the rotating residential detail screen, lets the user pick a
 * local port to forward a proxy to, and runs a TCP accept loop. LoadProxyCredentialsAsync
 * snapshots CredentialsList and passes the copy to ProxyConfigurationService. It then rebuilds the
 * observable collection on the UI thread, with states derived from each ForwardPort, and saves
 * login info to disk in the background. The port picker's search box shows placeholder text that
 * the focus handlers insert and remove, and the filter treats that placeholder as an empty search.
 * A port click starts forwarding off the UI thread, then mirrors the result into CredentialsList,
 * the shared view model's ProxyList and its forwarded-state map before notifying other screens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Path = System.IO.Path;
using ObsaVan.Services;
using ObsaVan.Models;
using Microsoft.AppCenter.Analytics;
using CommunityToolkit.Mvvm.Messaging;
using static ObsaVan.Models.ManageRoationResidentalProxyModel;

namespace ObsaVan.ViewModels
{
    public partial class ManageRotationResidentalDetaildViewModel : INotifyPropertyChanged, IProxyViewModel
    {
        private async Task LoadProxyCredentialsAsync(List<string> infoLoginCredentials, string uId)
        {
            try
            {
                // The rebuild below replaces or clears CredentialsList before looping, so
                // iterating CredentialsList itself there would find it empty; the copy keeps the
                // entries, and a null CredentialsList gives an empty copy.
                List<ProxyCredential> credentialsList = new List<ProxyCredential>();
                if (CredentialsList != null)
                {
                    foreach (var proxy in CredentialsList)
                    {
                        credentialsList.Add(proxy); // Copy toàn bộ proxy credentials
                    }
                }

                // The service receives the copy before the UI rebuild, and whatever the list holds
                // after this await is what gets displayed.
                await ProxyConfigurationService.Instance.LoadSavedProxyTemporaryConfigurations(credentialsList);
                // Collection changes go through the dispatcher because the observable collection
                // is bound to the UI.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Always clear the collection first to ensure clean state
                    if (CredentialsList?.Count > 0 || CredentialsList == null)
                    {
                        // A non-empty or null collection gets a new instance, while an empty
                        // existing one is only cleared, so the loop below always starts from zero
                        // entries.
                        CredentialsList = new System.Collections.ObjectModel.ObservableCollection<ProxyCredential>();
                    }
                    else
                    {
                        CredentialsList.Clear();
                    }
                    
                    // State comes only from ForwardPort: "8080" gives "Only Port" with IsUsed
                    // true, while null, "" or "N/A" gives "Free" with IsUsed false;
                    // RestoreProxyStates runs only after every entry is added.
                    foreach (var cred in credentialsList)
                    {
                        // SET INITIAL STATE BASED ON FORWARD PORT HISTORY
                        if (!string.IsNullOrEmpty(cred.ForwardPort) && cred.ForwardPort != "N/A")
                        {
                            cred.State = "Only Port"; // Has port history → Show as "Only Port"
                            cred.IsUsed = true;       // Mark as used for "Only Port"
                        }
                        else
                        {
                            cred.State = "Free"; // No port history → Show as "Free"
                            cred.IsUsed = false; // Not used initially
                        }
                        
                        CredentialsList.Add(cred);
                    }
                    
                    // Restore proxy states after loading
                    RestoreProxyStates();
                    
                    // Both CredentialsList and Proxies are raised because the collection instance
                    // may have been replaced above.
                    OnPropertyChanged(nameof(CredentialsList));
                    OnPropertyChanged(nameof(Proxies));
                
                    // LƯU INFOLOGIN XUỐNG LOCAL
                    _ = Task.Run(async () =>
                {
                    try
                    {
                        // The save is fire-and-forget so disk I/O does not hold the UI thread; a
                        // null or empty list writes nothing, and any failure in directory
                        // creation, serialization or writing is swallowed silently.
                        if (infoLoginCredentials?.Any() == true)
                        {
                            string dir = Path.Combine(
                                Environment.GetFolderPath(
                                    Environment.SpecialFolder.LocalApplicationData),
                                "FenmeZo");
                            Directory.CreateDirectory(dir);

                            // One file per uId, for example uId "42" gives infologin_42.json under
                            // LocalApplicationData\FenmeZo; a later save for the same uId
                            // overwrites it.
                            string path = Path.Combine(dir, $"infologin_{uId}.json");
                            string json = JsonConvert.SerializeObject(
                                              infoLoginCredentials,
                                              Formatting.Indented);
                            await File.WriteAllTextAsync(path, json);
                        }
                    }
                    catch (Exception)
                    {
                    }
                   });
                });
            }
            catch (Exception ex)
            {
                // Errors from the copy, the service call or the dispatcher work end here as a
                // message box; the background save never reports here.
                MessageBox.Show("Lỗi khi tải danh sách proxy: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Removes the placeholder only when the box still shows it exactly, so anything the user
        /// typed is kept.
        /// </summary>
        private void ProxyPortSearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            var searchBox = sender as TextBox;
            if (searchBox != null && searchBox.Text == "Tìm kiếm port...")
            {
                searchBox.Text = "";
            }
        }

        /// <summary>
        /// Restores the placeholder when focus leaves an empty box; a box holding only spaces keeps
        /// them.
        /// </summary>
        private void ProxyPortSearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var searchBox = sender as TextBox;
            if (searchBox != null && string.IsNullOrEmpty(searchBox.Text))
            {
                searchBox.Text = "Tìm kiếm port...";
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch on each call. A port matches when its decimal digits
        /// contain the lowercased search text, so "80" keeps 80, 1080 and 8080, while the
        /// placeholder or an empty box keeps every port; order follows availablePorts.
        /// </summary>
        private void ProxyPortSearchBox_TextChanged(TextBox searchBox, ListBox listBox, List<int> availablePorts)
        {
            listBox.Items.Clear();
            string searchText = searchBox.Text.ToLower();
            var filteredPorts = availablePorts
                .Where(port => port.ToString().Contains(searchText) ||
                               searchText == "Tìm kiếm port...".ToLower() ||
                               string.IsNullOrEmpty(searchText))
                .ToList();

            foreach (int port in filteredPorts)
            {
                // Items must stay ints because OnProxyPortItemClick casts SelectedItem straight
                // back to int.
                listBox.Items.Add(port); // Add int directly, no "Port: " prefix
            }
        }

        /// <summary>
        /// As an async void handler its caller awaits nothing, so errors inside the try surface
        /// only as the message box below; a click with nothing selected does nothing.
        /// </summary>
        private async void OnProxyPortItemClick(object sender, RoutedEventArgs e, ProxyCredential proxy, ListBox listBox, Window portSelectionWindow)
        {
            if (listBox.SelectedItem != null)
            {
                int selectedPort = (int)listBox.SelectedItem;
                try
                {
                    string status = "";

                    // Background: Run forwarding operation to capture real error messages
                    await Task.Run(async () =>
                    {
                         // If forwarding throws, the state updates below are skipped, the outer
                         // catch shows the error and the selection window stays open.
                         await GetSharedViewModel().StartProxyForwardingAsync(proxy, selectedPort, status);
                        // Update all proxy sources on background thread
                        proxy.ForwardPort = selectedPort.ToString();
                        proxy.State = "Only Port";
                        proxy.IsUsed = true;

                        // The shared map, keyed by FullCredential, records the tuple ("Only Port",
                        // "Free") for this proxy.
                        GetSharedViewModel()._forwardedProxyStates[proxy.FullCredential] = ("Only Port", "Free");
                    });

                    // UI-bound collections are touched only inside UIAsync, after the background
                    // work has finished.
                    await UIAsync(async () =>
                    {
                        // Matching is by FullCredential rather than reference; a proxy missing
                        // from CredentialsList is added, while one missing from the shared
                        // ProxyList is not.
                        var existingProxy = CredentialsList.FirstOrDefault(p => p.FullCredential == proxy.FullCredential);
                        if (existingProxy != null)
                        {
                            existingProxy.ForwardPort = proxy.ForwardPort;
                            existingProxy.State = "Only Port";
                            existingProxy.IsUsed = true;
                        }
                        else
                        {
                            CredentialsList.Add(proxy);
                        }

                        // Update ProxyList in the shared rotating list view model as well
                        var existingProxyInList = GetSharedViewModel().ProxyList.FirstOrDefault(p => p.FullCredential == proxy.FullCredential);
                        if (existingProxyInList != null)
                        {
                            existingProxyInList.ForwardPort = proxy.ForwardPort;
                            existingProxyInList.State = "Only Port";
                            existingProxyInList.IsUsed = true;
                        }
                        
                        // Update UI immediately
                        OnPropertyChanged(nameof(Proxies));

                        // Notify the proxy list screens about proxy changes for immediate port availability update
                        WeakReferenceMessenger.Default.Send(new ProxyScreenViewModel.ProxyUpdatedMessage());

                        // Analytics tracking for port selection
                        var analyticsService = new AnalyticsService();
                        string clientId = AnalyticsService.GetClientId();
                        try
                        {
                             // The same event goes out twice, to AnalyticsService with object
                             // values and to App Center with string values; a failure in either is
                             // ignored so the port choice still completes.
                             var analyticsParams = new Dictionary<string, object>
                             {
                                 { "event_category", "Choose a specific port to forward" },
                                 { "event_label", "ChoicePort" },
                                 { "proxy_id", proxy?.UId ?? "unknown" },
                                 { "selected_port", selectedPort },
                                 { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                             };
                            await analyticsService.SendEventAsync(clientId, "Forward_port_specific", analyticsParams);

                            var parameters = new Dictionary<string, string>
                            {
                                { "event_category", "Choose a specific port to forward" },
                                { "event_label", "ChoicePort" },
                                { "proxy_id", proxy?.UId ?? "unknown" },
                                { "selected_port", selectedPort.ToString() },
                                { "user_id", AnalyticsService.GetUserId() ?? "unknown" }
                            };
                            Analytics.TrackEvent("Forward_port_specific", parameters);
                        }
                        catch (Exception)
                        {
                        }
                    });

                    // Reached only when forwarding and the UI update succeed, so the window closes
                    // only on success.
                    portSelectionWindow.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Lỗi sự kiện chọn port: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Loops without exit until AcceptTcpClientAsync throws, and that exception then reaches
        /// the caller.
        /// </summary>
        private async Task AcceptClientsAsync(TcpListener listener, string ipAddress, int proxyPort, string username, string password)
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                // HandleClientAsync is not awaited, so the loop goes back to accepting while each
                // client is served, and every client gets the same target address and credentials.
                GetSharedViewModel().HandleClientAsync(client, ipAddress, proxyPort, username, password);
            }
        }
    }
}
