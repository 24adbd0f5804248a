using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace ObsaVan.Services
{
    /// <summary>
    /// Drives the whole-PC (TUN) helper program, "&lt;AppBase&gt;\&lt;SelectedDomain.Name&gt;.exe", which routes the
    /// whole PC through a proxy. Command line:
    ///   start --proto &lt;http|socks5&gt; --proxy &lt;ip:port[:user:pass]&gt; [--kill-tun] [--dashboard]
    ///   stop [--kill-tun]
    /// The helper exits with 0 when it has done so; any other exit code, or a missing helper, is a
    /// failure (false).
    /// </summary>
    public class ZingFakePcClient
    {
        private readonly string _exePath;

        public ZingFakePcClient(string exePath)
        {
            _exePath = exePath;
        }

        public Task<bool> StartAsync(string protocol, string proxySpec, bool killTun = false, bool enableDashboard = false)
        {
            var args = new List<string> { "start", "--proto", protocol, "--proxy", proxySpec };
            if (killTun) args.Add("--kill-tun");
            if (enableDashboard) args.Add("--dashboard");
            return RunAsync(args);
        }

        public Task<bool> StopAsync(bool killTun)
        {
            var args = new List<string> { "stop" };
            if (killTun) args.Add("--kill-tun");
            return RunAsync(args);
        }

        private async Task<bool> RunAsync(List<string> args)
        {
            if (!File.Exists(_exePath)) return false;

            var psi = new ProcessStartInfo(_exePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in args) psi.ArgumentList.Add(arg);

            using var process = Process.Start(psi);
            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        }
    }
}
