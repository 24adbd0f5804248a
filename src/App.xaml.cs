using System.Windows;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using ObsaVan.ViewModels;

namespace ObsaVan
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AppCenter.Start("placeholder", typeof(Analytics));
            new Views.Login().Show();

            // The copy restarted elevated with "--method DisableForwardSystem" turns the whole-PC mode
            // off; one restarted for "ForwardSystem" starts as usual and the user turns it on again.
            int method = Array.IndexOf(e.Args, "--method");
            if (method >= 0 && method + 1 < e.Args.Length && e.Args[method + 1] == "DisableForwardSystem")
            {
                await new ManageRoationResidentalProxyViewModel().DisableForwardSystemAsync();
            }
        }
    }
}
