using System.Windows.Controls;
using ObsaVan.ViewModels;

namespace ObsaVan.Views
{
    /// <summary>
    /// Makes new login credentials for the package of the detail page it was opened from.
    /// </summary>
    public partial class Changelogininformation : UserControl
    {
        public Changelogininformation()
        {
            InitializeComponent();
            DataContext = new ChangelogininformationViewModel();
        }
    }
}
