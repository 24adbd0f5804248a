/*
 * Dialog for configuring proxy rotation on a list of selected proxies, through an
 * AutoChangeProxyViewModel. The two constructors differ in which parent view model they pass, with
 * the other left null. They also differ in the final flag: false for Proxy items, true for
 * ProxyNoLogin items. After binding, the window limits the rotation interval box to whole numbers
 * no greater than 60, for both typing and pasting. Closing while any configuration is rotating
 * asks the user to either stop them all or keep the window open.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObsaVan.Models;
using ObsaVan.ViewModels;

namespace ObsaVan.Views
{
    public partial class AutoChangeProxyWindow : Window
    {
        private AutoChangeProxyViewModel _viewModel;

        public AutoChangeProxyWindow(ProxyScreenViewModel parentViewModel,
            System.Collections.Generic.List<Proxy> selectedProxies)
        {
            InitializeComponent();

            // Sử dụng selectedProxies thay vì parentViewModel.SelectedProxies
            _viewModel = new AutoChangeProxyViewModel(parentViewModel, null, selectedProxies.Cast<IProxy>().ToList(),
                false);
            DataContext = _viewModel;

            // Khởi tạo các phần tử UI mà không truyền Snackbar
            InitializeWindow();
        }

        public AutoChangeProxyWindow(NoLoginViewModel noLoginViewModel,
            System.Collections.Generic.List<ProxyNoLogin> selectedProxies)
        {
            InitializeComponent();

            // Sử dụng selectedProxies
            _viewModel =
                new AutoChangeProxyViewModel(null, noLoginViewModel, selectedProxies.Cast<IProxy>().ToList(), true);
            DataContext = _viewModel;

            // Khởi tạo các phần tử UI
            InitializeWindow();
        }

        /// <summary>
        /// If no element named RotationIntervalTextBox exists, the interval box gets neither the
        /// typing filter nor the paste filter.
        /// </summary>
        private void InitializeWindow()
        {
            // Thiết lập sự kiện cho RotationIntervalTextBox
            var rotationIntervalTextBox = FindName("RotationIntervalTextBox") as TextBox;
            if (rotationIntervalTextBox != null)
            {
                rotationIntervalTextBox.PreviewTextInput += RotationIntervalTextBox_PreviewTextInput;
                DataObject.AddPastingHandler(rotationIntervalTextBox, OnPasteHandler);
            }

            // Đăng ký sự kiện đóng cửa sổ
            Closing += (s, e) =>
            {
                if (DialogResult != true)
                {
                    // Answering No falls to the else branch, which cancels the close. When nothing
                    // is rotating, no prompt appears and the window simply closes.
                    if (_viewModel.Configurations.Any(c => c.IsRotating) && MessageBox.Show(
                            "Một số proxy vẫn đang chạy. Dừng tất cả và đóng lại?",
                            "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        foreach (var cfg in _viewModel.Configurations.Where(c => c.IsRotating))
                        {
                            // The command is run with no parameter, so each rotating configuration
                            // is first made CurrentConfig.
                            _viewModel.CurrentConfig = cfg;
                            if (_viewModel.StopRotationCommand.CanExecute(null))
                                _viewModel.StopRotationCommand.Execute(null);
                        }
                    }
                    else if (_viewModel.Configurations.Any(c => c.IsRotating))
                    {
                        e.Cancel = true;
                    }
                }
            };
        }

        /// <summary>
        /// Checks the text the box would hold after this keystroke. Non-digits are rejected
        /// outright, then a digit is blocked if it pushes the value above 60. Example: with "6" in
        /// the box, typing "5" gives 65 and is blocked, while typing "0" gives 60 and is allowed.
        /// Unlike the paste check, zero is not rejected here.
        /// </summary>
        private void RotationIntervalTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!char.IsDigit(e.Text, 0))
            {
                e.Handled = true;
                return;
            }

            var box = sender as TextBox;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(box.Text);
            int pos = box.CaretIndex;

            // A selection is replaced by the typed character, so it is removed and the insertion
            // point moves to where it started.
            if (box.SelectionLength > 0)
            {
                sb.Remove(box.SelectionStart, box.SelectionLength);
                pos = box.SelectionStart;
            }

            sb.Insert(pos, e.Text);

            if (int.TryParse(sb.ToString(), out int val) && val > 60)
                e.Handled = true;
        }

        /// <summary>
        /// A paste is accepted only when the text the box would then hold, the paste replacing any
        /// selection, parses as an integer from 1 to 60. So pasting "5" after "9" (95) is blocked.
        /// </summary>
        private void OnPasteHandler(object sender, DataObjectPastingEventArgs e)
        {
            // Paste data that has no string form is let through unchecked.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                var box = (TextBox)sender;
                var newText = box.Text.Remove(box.SelectionStart, box.SelectionLength).Insert(box.SelectionStart, (string)e.DataObject.GetData(typeof(string)));
                if (int.TryParse(newText, out int minutes))
                {
                    if (minutes < 1 || minutes > 60)
                        e.CancelCommand();
                }
                else
                {
                    // Pasted text that is not an integer at all, such as "ab", is also refused.
                    e.CancelCommand();
                }
            }
        }
    }
}
