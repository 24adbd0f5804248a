using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ObsaVan.Services;
using Xunit;

namespace ObsaVan.Tests
{
    // CheckHttpProxyWithCmdAsync runs curl (it must be on PATH) against http://www.google.com through
    // the proxy; the proxy here is a one-shot loopback listener that answers itself, so nothing leaves
    // the machine.
    public class ProxyCheckerTests
    {
        /// <summary>Answers one proxied request with the given status line and hands back the request head.</summary>
        private static (int port, Task<string> request) OneShotProxy(string status)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var request = Task.Run(async () =>
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    using var client = await listener.AcceptTcpClientAsync(cts.Token);
                    var stream = client.GetStream();
                    var head = new StringBuilder();
                    var buffer = new byte[4096];
                    while (!head.ToString().Contains("\r\n\r\n"))
                    {
                        int read = await stream.ReadAsync(buffer, cts.Token);
                        if (read == 0) break;
                        head.Append(Encoding.ASCII.GetString(buffer, 0, read));
                    }
                    var reply = Encoding.ASCII.GetBytes(status + "\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
                    await stream.WriteAsync(reply, cts.Token);
                    return head.ToString();
                }
                finally
                {
                    listener.Stop();
                }
            });
            return (port, request);
        }

        private static int ClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task Http_check_succeeds_through_a_loopback_proxy_and_passes_the_credentials()
        {
            var (port, request) = OneShotProxy("HTTP/1.1 200 OK");

            var (success, ping) = await new ProxyChecker().CheckHttpProxyWithCmdAsync("127.0.0.1", port, "user", "pass");

            Assert.True(success);
            Assert.InRange(ping, 0, 10_000);
            var head = await request.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:pass")), head);
        }

        [Fact]
        public async Task Http_check_fails_on_a_closed_port_and_on_a_refusing_proxy()
        {
            var checker = new ProxyChecker();
            Assert.Equal((false, -1L), await checker.CheckHttpProxyWithCmdAsync("127.0.0.1", ClosedPort(), "user", "pass"));

            var (port, request) = OneShotProxy("HTTP/1.1 407 Proxy Authentication Required");
            Assert.Equal((false, -1L), await checker.CheckHttpProxyWithCmdAsync("127.0.0.1", port, "user", "wrong"));
            await request.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task Http_check_reads_curl_time_in_seconds_whatever_the_user_culture()
        {
            // curl always prints time_total with a dot; on a Vietnamese system "." is the group separator.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("vi-VN");
            try
            {
                var (port, request) = OneShotProxy("HTTP/1.1 200 OK");
                var (success, ping) = await new ProxyChecker().CheckHttpProxyWithCmdAsync("127.0.0.1", port, "user", "pass");
                await request.WaitAsync(TimeSpan.FromSeconds(10));

                Assert.True(success);
                Assert.InRange(ping, 0, 10_000);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
