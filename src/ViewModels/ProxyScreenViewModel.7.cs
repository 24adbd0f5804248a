using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using ObsaVan.Commands;
using ObsaVan.Models;
using ObsaVan.Views;

namespace ObsaVan.ViewModels;

public partial class ProxyScreenViewModel : BaseChangeIpProxy, INotifyPropertyChanged, IProxyViewModel
{
}
