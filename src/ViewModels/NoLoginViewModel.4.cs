using System.ComponentModel;

namespace ObsaVan.ViewModels
{
    public partial class NoLoginViewModel : INotifyPropertyChanged
    {
    }
}
