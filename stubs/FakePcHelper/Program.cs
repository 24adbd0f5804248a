// Plain stand-in for the whole-PC (TUN) helper program "<SelectedDomain.Name>.exe" that
// ObsaVan.Services.ZingFakePcClient runs. The real program routes the whole PC through a proxy over a
// TUN device; this one touches no network. It checks its command line, records the state in
// "FakePcHelper.state" beside itself and answers with its exit code (0 = done):
//   start --proto <http|socks5> --proxy <ip:port[:user:pass]> [--kill-tun] [--dashboard]
//   stop [--kill-tun]
// Exit codes: 0 done, 1 bad command line, 2 a tunnel is already on (start without --kill-tun),
// 3 no tunnel is on (stop).
using System;
using System.IO;

var statePath = Path.Combine(AppContext.BaseDirectory, "FakePcHelper.state");
string command = args.Length > 0 ? args[0] : null;
string proto = null, proxy = null;
bool killTun = false, dashboard = false;

for (int i = 1; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--proto" when i + 1 < args.Length: proto = args[++i]; break;
        case "--proxy" when i + 1 < args.Length: proxy = args[++i]; break;
        case "--kill-tun": killTun = true; break;
        case "--dashboard" when command == "start": dashboard = true; break;
        default: return Fail(1, $"unknown argument: {args[i]}");
    }
}

if (command == "start")
{
    if (proto != "http" && proto != "socks5") return Fail(1, "--proto must be http or socks5");
    // ip:port or ip:port:user:pass (the password may hold ':').
    var parts = (proxy ?? "").Split(':', 4);
    if ((parts.Length != 2 && parts.Length != 4) || parts[0].Length == 0
        || !int.TryParse(parts[1], out var port) || port < 1 || port > 65535)
        return Fail(1, "--proxy must be ip:port or ip:port:user:pass");
    if (File.Exists(statePath) && !killTun) return Fail(2, "a tunnel is already on");

    // The credentials are not written down.
    File.WriteAllText(statePath, $"proto={proto}\nproxy={parts[0]}:{port}\ndashboard={dashboard}\n");
    Console.WriteLine($"started {proto} {parts[0]}:{port}");
    return 0;
}

if (command == "stop")
{
    if (proto != null || proxy != null) return Fail(1, "stop takes only --kill-tun");
    if (!File.Exists(statePath)) return Fail(3, "no tunnel is on");
    File.Delete(statePath);
    Console.WriteLine("stopped");
    return 0;
}

return Fail(1, "usage: start --proto <http|socks5> --proxy <ip:port[:user:pass]> [--kill-tun] [--dashboard] | stop [--kill-tun]");

static int Fail(int code, string message)
{
    Console.Error.WriteLine(message);
    return code;
}
