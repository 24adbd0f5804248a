/*
 * Shows the detail view of one rotating residential proxy item by wrapping it in a new
 * ManageRotationResidentalDetaildViewModel; every handler forwards user actions to that view
 * model. On load, credentials are reparsed from the view model's Proxy and reloaded only when
 * NeedCredentialsReload is set. After that, a ViewLoadedMessage naming this view is broadcast
 * through WeakReferenceMessenger. The other handlers copy a clicked text to the clipboard, open or
 * close the edit popup for a credential row, and refresh the city list when a country is picked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using ObsaVan.Models;
using ObsaVan.ViewModels;
using static ObsaVan.Models.ManageRoationResidentalProxyModel;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;

namespace ObsaVan.Views
{
    public partial class ManageRoationResidentalDetaild : UserControl
    {
        public ManageRoationResidentalDetaild(ManageRoationResidentalProxyModel.ProxyItem selectedItem)
        {
            InitializeComponent();

            DataContext = new ManageRotationResidentalDetaildViewModel(selectedItem);

            // The reload waits for Loaded instead of running in the constructor; Loaded can fire
            // each time the control re-enters the visual tree, which is why a flag guards it.
            this.Loaded += ManageRoationResidentalDetaild_Loaded;
        }

        private void ManageRoationResidentalDetaild_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is ManageRotationResidentalDetaildViewModel viewModel && viewModel.NeedCredentialsReload)
                {
                    // The flag is cleared before parsing, so later Loaded events do not repeat the
                    // reload even if parsing throws; it runs again only if something sets the flag
                    // back to true.
                    viewModel.NeedCredentialsReload = false;
                    viewModel.ParseCredentials(viewModel.Proxy);
                    viewModel.LoadProxyCredentials();
                }

                // The message is sent whether or not a reload happened. An exception from the
                // reload skips the send, because both steps share the empty catch.
                WeakReferenceMessenger.Default.Send(new ManageRotationResidentalDetaildViewModel.ViewLoadedMessage
                {
                    ViewName = "ManageRoationResidentalDetaild"
                });
            }
            catch (Exception )
            {
            }
        }
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                // Closes the dropdown as soon as a choice is made, so the list does not stay open
                // after selection.
                comboBox.IsDropDownOpen = false;
            }
        }
        private void ForwardProxy_Click(object sender, MouseButtonEventArgs e)
        {
            // Null or empty text is ignored and the event is left unhandled.
            if (sender is TextBlock textBlock && !string.IsNullOrEmpty(textBlock.Text))
            {
                Clipboard.SetText(textBlock.Text);
                MessageBox.Show("Copied thành công", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                // Marking the event handled stops the mouse press from bubbling up to parent
                // elements.
                e.Handled = true;
            }
        }

        private void ProxyDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Uses the grid's current selection, so a double click anywhere in the grid opens the
            // popup for whichever ProxyCredential row is already selected.
            if (sender is DataGrid dataGrid && dataGrid.SelectedItem is ProxyCredential selectedItem)
            {
                if (DataContext is ManageRotationResidentalDetaildViewModel viewModel)
                {
                    viewModel.ShowEditProxyPopup(selectedItem);
                }
            }
        }

        /// <summary>
        /// e.Source equals the overlay only when the press lands on the overlay itself; presses
        /// inside the popup content report a child element as the source and leave the popup open.
        /// </summary>
        private void PopupOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Close popup if click on overlay (not on popup content)
            if (e.Source == sender)
            {
                if (DataContext is ManageRotationResidentalDetaildViewModel viewModel)
                {
                    viewModel.CloseEditPopup();
                }
            }
        }

        private void ClosePopup_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ManageRotationResidentalDetaildViewModel viewModel)
            {
                viewModel.CloseEditPopup();
            }
        }
 
        private void CountryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Cập nhật danh sách City khi chọn Country
            if (DataContext is ManageRotationResidentalDetaildViewModel viewModel)
            {
                var comboBox = sender as ComboBox;
                // When the selection is cleared, SelectedItem is null and the update is skipped,
                // so the previous city list stays.
                if (comboBox?.SelectedItem is ManageRoationResidentalProxyModel.CountryInfo selectedCountry)
                {
                    viewModel.UpdateAvailableCities(selectedCountry);
                }
            }
        }
    }
}
