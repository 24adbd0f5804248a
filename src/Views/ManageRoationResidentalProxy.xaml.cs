/*
 * Lists rotating residential proxies and rebuilds the credential list shown for the chosen row.
 * The selection handler sets the view model's SelectedProxy and parses its credentials. It then
 * lets ProxyConfigurationService restore saved temporary settings into a copy of that list. On the
 * UI dispatcher, it replaces CredentialsList with the restored entries and overlays the states
 * kept in _forwardedProxyStates, judged against ProxyManager's current system proxy credential.
 * IsLoading stays raised for the whole sequence and is lowered in finally; failures are reported
 * in a message box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObsaVan.Models;
using static ObsaVan.Models.ManageRoationResidentalProxyModel;
using ObsaVan.Services;
using ObsaVan.ViewModels;
using Clipboard = System.Windows.Clipboard;
using DataGrid = System.Windows.Controls.DataGrid;
using TextBlock = System.Windows.Controls.TextBlock;
using UserControl = System.Windows.Controls.UserControl;

namespace ObsaVan.Views
{
    public partial class ManageRoationResidentalProxy : UserControl
    {
        public ManageRoationResidentalProxy(ManageRoationResidentalProxyViewModel viewModel)
        {
            InitializeComponent();
            // The view model comes from the caller instead of being created here, so this control
            // starts from whatever state the caller built.
            DataContext = viewModel;
        }

        /// <summary>
        /// Only a selection that is a ProxyItem starts the rebuild; clearing the selection leaves
        /// the current credentials shown.
        /// </summary>
        private async void DataGrid_SelectionChangedAsync(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is ManageRoationResidentalProxyViewModel viewModel && sender is DataGrid dataGrid)
            {
                if (dataGrid.SelectedItem is ProxyItem selectedProxy)
                {
                    try
                    {
                        // Set loading state
                        viewModel.IsLoading = true;

                        viewModel.SelectedProxy = selectedProxy;
                        // ParseCredentials must fill CredentialsList before it is copied on the
                        // next step, because the copy is what saved configurations are restored
                        // into.
                        viewModel.ParseCredentials(selectedProxy);

                        // Load saved temporary configurations
                        var tempCredentialsList = viewModel.CredentialsList.ToList();
                        // ToList copies the list but not its items, so the service receives the
                        // same credential objects that are added back below.
                        await ProxyConfigurationService.Instance.LoadSavedProxyTemporaryConfigurations(tempCredentialsList);

                        // Cập nhật UI trên thread chính
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            // Clearing and re-adding happen in one dispatcher call, so the bound
                            // collection is only changed on the UI thread.
                            viewModel.CredentialsList.Clear();

                            // Add restored configurations
                            foreach (var restoredCred in tempCredentialsList)
                            {
                                // Nếu có forward port, set state là "Only Port" và IsUsed = true
                                if (!string.IsNullOrEmpty(restoredCred.ForwardPort) && restoredCred.ForwardPort != "N/A")
                                {
                                    // The default state comes from the port alone: for example,
                                    // ForwardPort "8080" gives "Only Port" with IsUsed true, while
                                    // null, empty or "N/A" gives "Free" with IsUsed false.
                                    restoredCred.State = "Only Port";
                                    restoredCred.IsUsed = true;
                                }
                                else
                                {
                                    restoredCred.State = "Free";
                                    restoredCred.IsUsed = false;
                                }

                                viewModel.CredentialsList.Add(restoredCred);
                            }
                        });

                        // Kiểm tra trong danh sách forward cũng như system hiện tại
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            // A copy is enumerated because UpdateForwardedProxyState below may
                            // change _forwardedProxyStates, and changing a Dictionary while
                            // enumerating it throws. Keys are FullCredential strings.
                            var forwardedProxiesCopy = new Dictionary<string, (string SelectedOption, string FinalState)>(viewModel._forwardedProxyStates);

                            foreach (var forwardedProxy in forwardedProxiesCopy)
                            {
                                // An entry counts as live only when its key equals the full
                                // credential of the system's current proxy; with no system proxy,
                                // every entry is treated as not forwarded.
                                var isCurrentlyForwarded = ProxyManager.CurrentSystemProxyCredential != null &&
                                                           ProxyManager.CurrentSystemProxyCredential.FullCredential == forwardedProxy.Key;

                                // Saved entries whose credential is absent from the rebuilt list
                                // are skipped.
                                var proxyToUpdate = viewModel.CredentialsList.FirstOrDefault(p => p.FullCredential == forwardedProxy.Key);
                                if (proxyToUpdate != null)
                                {
                                    // There are three cases. An "ALL PC" entry that is not the
                                    // live system proxy gets a display state recomputed from its
                                    // port. Any other row with a null ForwardPort is reset to
                                    // Free, even if it is the live one. All remaining rows,
                                    // including those with an empty or "N/A" port, show their
                                    // saved SelectedOption.
                                    if (!isCurrentlyForwarded && forwardedProxy.Value.SelectedOption == "ALL PC")
                                    {
                                        // Proxy was forwarded but we don't want to force it now
                                        // Just update the state display without changing actual forward
                                        string stateToDisplay = forwardedProxy.Value.FinalState;

                                        // If FinalState was "All PC" or empty, check the appropriate state based on port
                                        if (stateToDisplay == "ALL PC" || string.IsNullOrEmpty(stateToDisplay))
                                        {
                                            // Check if this proxy has forward port to determine proper state
                                            if (!string.IsNullOrEmpty(proxyToUpdate.ForwardPort) && proxyToUpdate.ForwardPort != "N/A")
                                            {
                                                // Worked case: SelectedOption "ALL PC" with
                                                // FinalState "ALL PC" and ForwardPort "8080"
                                                // displays "Only Port", and with ForwardPort "N/A"
                                                // it displays "Free". Any FinalState other than "ALL
                                                // PC" or empty is shown unchanged.
                                                stateToDisplay = "Only Port";
                                            }
                                            else
                                            {
                                                stateToDisplay = "Free";
                                            }
                                        }

                                        proxyToUpdate.State = stateToDisplay;
                                        // IsUsed follows the displayed state, so every state
                                        // except "Free" counts as in use.
                                        proxyToUpdate.IsUsed = (stateToDisplay != "Free");

                                        // Update the forwarded state to reflect current proper state instead of forcing "All PC"
                                        viewModel.UpdateForwardedProxyState(forwardedProxy.Key, stateToDisplay, "Free");
                                    }
                                    else if (proxyToUpdate.ForwardPort == null)
                                    {
                                        // Reset state when no forwarding is applied
                                        proxyToUpdate.State = "Free";
                                        proxyToUpdate.IsUsed = false;
                                    }
                                    else
                                    {
                                        // Keep the saved forwarding option
                                        proxyToUpdate.State = forwardedProxy.Value.SelectedOption;
                                        // For example, a saved option of "Only Port" shows "Only
                                        // Port" with IsUsed true, while "Free" shows "Free" with
                                        // IsUsed false.
                                        proxyToUpdate.IsUsed = (forwardedProxy.Value.SelectedOption != "Free");
                                    }
                                }
                            }
                        });

                        // Chủ động thông báo cho UI cập nhật
                        viewModel.NotifyCredentialsChanged();
                    }
                    catch (Exception ex)
                    {
                        // Failures in parsing, restoring or the dispatcher work all end here; the
                        // list is left as far as the work had got before the exception.
                        MessageBox.Show($"An error occurred: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        // Runs on success and on failure, so the loading indicator is always
                        // turned off once the handler finishes.
                        viewModel.IsLoading = false;
                    }
                }
            }
        }

        private void ForwardProxy_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBlock textBlock && !string.IsNullOrEmpty(textBlock.Text))
            {
                Clipboard.SetText(textBlock.Text);
                MessageBox.Show("Copied thành công", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                // Stops the press from bubbling to the data grid row underneath.
                e.Handled = true;
            }
        }
    }
}
