/*
 * Code-behind for a proxy list view that uses its ProxyScreenViewModel as DataContext and handles
 * the grid's UI-only behaviour. On load it shows or hides four named columns according to the view
 * model's ProxyType. Other handlers copy a clicked proxy text to the clipboard, open a note dialog
 * for the selected proxy and refresh its cell, slow down mouse-wheel scrolling, and push a
 * select-all checkbox state into every row of SecondGridData.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObsaVan.ViewModels;
using ObsaVan.Enum;

namespace ObsaVan.Views
{
    public partial class ProxyScreen : UserControl
    {
        public ProxyScreen(ProxyScreenViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Set column visibility after ProxyType is set
            Loaded += (sender, e) =>
            {
                // Runs on every Loaded event, so the column layout follows the ProxyType the view
                // model holds at that moment rather than at construction.
                SetColumnVisibility(viewModel.ProxyType);
            };
        }

        private void SetColumnVisibility(ProxyType proxyType)
        {
            // Keys are trimmed column headers; the first value of each pair applies to
            // DatacenterVietNam, DatacenterProxyXoay and USA, the second to every other type.
            var columnSettings = new System.Collections.Generic.Dictionary<string, (Visibility ViettelVisibility, Visibility OtherVisibility)>
    {
        { "ID", (Visibility.Visible, Visibility.Hidden) },         // Hiển thị cho Viettel, Ẩn cho khác
        { "Real IP", (Visibility.Visible, Visibility.Hidden) },    // Hiển thị cho Viettel, Ẩn cho khác
        { "Forward Port", (Visibility.Hidden, Visibility.Visible) },// Ẩn cho Viettel, Hiển thị cho khác
        { "Country", (Visibility.Hidden, Visibility.Visible) }      // Ẩn cho Viettel, Hiển thị cho khác
    };

            bool isViettelType = proxyType == ProxyType.DatacenterVietNam || proxyType == ProxyType.DatacenterProxyXoay || proxyType  == ProxyType.USA;

            foreach (var column in ProxyDataGrid.Columns)
            {
                var header = column.Header?.ToString()?.Trim();
                // Columns with an empty header, or one that is not among the four keys, keep their
                // visibility. For example, a USA list shows ID and Real IP and hides Forward Port
                // and Country.
                if (!string.IsNullOrEmpty(header) && columnSettings.TryGetValue(header, out var settings))
                {
                    column.Visibility = isViettelType ? settings.ViettelVisibility : settings.OtherVisibility;
                }
            }
        }

        private void ForwardPortWith_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            SidePanel.Visibility = Visibility.Visible;
        }

        // Copy Proxy
        private void ForwardProxy_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBlock textBlock && !string.IsNullOrEmpty(textBlock.Text))
            {
                Clipboard.SetText(textBlock.Text);
                MessageBox.Show("Copied thành công", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                // The event is marked handled only after a successful copy, which keeps it from
                // bubbling to parent handlers; a click on an empty TextBlock passes on.
                e.Handled = true;
            }
        }

        private void NoteTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ProxyScreenViewModel proxyScreenViewModel)
            {
                if (proxyScreenViewModel.SelectedProxy == null)
                {
                    MessageBox.Show("Vui lòng chọn một proxy để ghi chú.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                NoteProxy dialog = new NoteProxy(proxyScreenViewModel.SelectedProxy, proxyScreenViewModel.ProxyType);
                dialog.Owner = Window.GetWindow(this);
                // ShowDialog blocks until the note dialog closes, so the refresh below sees the
                // edited note.
                dialog.ShowDialog();

                // Refresh the binding to reflect the updated Note
                if (sender is TextBlock textBlock)
                {
                    var bindingExpression = textBlock.GetBindingExpression(TextBlock.TextProperty);
                    // UpdateTarget makes the clicked TextBlock re-read its bound value from the
                    // source.
                    bindingExpression?.UpdateTarget();
                }

                e.Handled = true;
            }
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // Delta is positive when the wheel turns away from the user. Integer division by
                // three scrolls a third of it, so a delta of 120 moves the offset up by 40.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - (e.Delta / 3));
                e.Handled = true;
            }
        }
    
        private void SelectAll_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox) 
            {
                // Unchecked and indeterminate both count as false.
                bool isChecked = checkBox.IsChecked == true;

                if (DataContext is ProxyScreenViewModel viewModel && viewModel.SecondGridData != null)
                {
                    foreach (var proxy in viewModel.SecondGridData)
                    {
                        proxy.IsSelected = isChecked;
                    }
               
                    viewModel.SelectAll = isChecked;
                }
            }
        }
    }
}
