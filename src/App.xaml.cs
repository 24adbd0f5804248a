using System.Windows;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;

namespace ObsaVan
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AppCenter.Start("placeholder", typeof(Analytics));
        }
    }
}
