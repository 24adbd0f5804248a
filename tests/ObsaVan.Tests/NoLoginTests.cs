using System.Net;
using System.Net.Sockets;
using System.Text;
using ObsaVan.Services;
using Xunit;

namespace ObsaVan.Tests
{
    // NoLoginViewModel.CheckProxyPing pings a row through ProxyChecker.CheckProxyPingAsync,
    // giving the row's port as the HTTP port or as the SOCKS5 port by its protocol; -1 shows "N/A".
    // curl (on PATH) asks a loopback HTTP proxy that answers 200 by itself, so nothing leaves the machine.
    [Collection("curl")]
    public class NoLoginTests
    {
        [Fact]
        public async Task Ping_tries_the_port_only_as_the_row_protocol()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var serving = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    using var client = await listener.AcceptTcpClientAsync(cts.Token);
                    var stream = client.GetStream();
                    await stream.ReadAsync(new byte[4096], cts.Token);
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), cts.Token);
                }
            });
            var checker = new ProxyChecker();

            try
            {
                // A SOCKS5 row whose port holds an HTTP proxy is not alive; an HTTP row on it is.
                Assert.Equal(-1, await checker.CheckProxyPingAsync("127.0.0.1", null, port, "user", "pass"));
                Assert.InRange(await checker.CheckProxyPingAsync("127.0.0.1", port, null, "user", "pass"), 0, 10_000);
            }
            finally
            {
                cts.Cancel();
                listener.Stop();
            }
        }
    }
}
