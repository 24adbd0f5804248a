/*
 * Reads export choices from radio buttons and a ping text box. Export parses the threshold and
 * turns the checked tags of the filter and format panels into ExportOptions. It then sets
 * DialogResult, which closes the window and ends ShowDialog with true.
 */
using System.Windows;
using System.Windows.Controls;
using ObsaVan.Models;

namespace ObsaVan.Views
{
    /// <summary>
    /// Asks which of the selected proxies to export and in which line shape.
    /// </summary>
    public partial class ExportProxyPopup : Window
    {
        public bool IsConfirmed { get; private set; }
        public ExportOptions SelectedOptions { get; private set; }

        public ExportProxyPopup()
        {
            InitializeComponent();
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // On a non-numeric threshold the dialog stays open after the warning, with nothing
            // set.
            if (!int.TryParse(PingThresholdBox.Text, out int pingThreshold))
            {
                MessageBox.Show("Ngưỡng ping phải là số!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Each cast unboxes a checked button's Tag, so those Tags must hold the enum values
            // themselves.
            SelectedOptions = new ExportOptions
            {
                FilterOption = (ExportFilterOption)CheckedTag(FilterPanel),
                FormatOption = (ExportFormatOption)CheckedTag(FormatPanel),
                PingThreshold = pingThreshold
            };
            // IsConfirmed is set only here, so it stays false when the window is closed any other
            // way.
            IsConfirmed = true;
            DialogResult = true;
        }

        // The Tag of the checked radio button, looking one panel deep (the ping row).
        private static object CheckedTag(Panel panel)
        {
            // The search is depth-first in child order and returns the first checked button found,
            // nested or not.
            foreach (var child in panel.Children)
            {
                if (child is RadioButton radio && radio.IsChecked == true) return radio.Tag;
                if (child is Panel inner)
                {
                    var tag = CheckedTag(inner);
                    if (tag != null) return tag;
                }
            }
            return null;
        }
    }
}
