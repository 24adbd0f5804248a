/*
 * Tests ProxyChecker's HTTP and SOCKS5 checks, which run curl, against servers on loopback.
 * OneShotProxy accepts one connection, collects the request head up to the blank line, answers
 * with the given status line and returns the head as a task, so a test can inspect the
 * Proxy-Authorization header curl sent. ClosedPort gives a port with no listener for the failure
 * case. The culture tests switch to vi-VN and restore the culture in finally. The SOCKS5 test also
 * sets CURL_HOME and starts microsocks, and undoes both at the end.
 */
using System.Diagnostics;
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
    // One collection with NoLoginTests: the SOCKS5 case points every curl of the process at a .curlrc while it runs.
    [Collection("curl")]
    public class ProxyCheckerTests
    {
        /// <summary>Answers one proxied request with the given status line and hands back the request head.</summary>
        private static (int port, Task<string> request) OneShotProxy(string status)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The task's result is the request head, so a caller can await it after the check
            // returns.
            var request = Task.Run(async () =>
            {
                try
                {
                    // Bounds both the accept and the reads, so an unused listener gives up after
                    // 10 seconds instead of waiting forever.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    using var client = await listener.AcceptTcpClientAsync(cts.Token);
                    var stream = client.GetStream();
                    var head = new StringBuilder();
                    var buffer = new byte[4096];
                    // Reads until the blank line that ends the headers; any body is not read.
                    while (!head.ToString().Contains("\r\n\r\n"))
                    {
                        int read = await stream.ReadAsync(buffer, cts.Token);
                        // A closed connection ends the loop with whatever part of the head
                        // arrived.
                        if (read == 0) break;
                        head.Append(Encoding.ASCII.GetString(buffer, 0, read));
                    }
                    // Content-Length 2 matches the two-byte body "ok", and Connection: close lets
                    // curl finish without reusing the socket.
                    var reply = Encoding.ASCII.GetBytes(status + "\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
                    await stream.WriteAsync(reply, cts.Token);
                    return head.ToString();
                }
                finally
                {
                    // Stopping in finally frees the port even when the accept times out.
                    listener.Stop();
                }
            });
            return (port, request);
        }

        /// <summary>
        /// The listener is stopped at once, so a connection to this port is refused.
        /// </summary>
        private static int ClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Theory]
        [InlineData("pass")]
        [InlineData("p@ss:w/rd")]
        public async Task Http_check_succeeds_through_a_loopback_proxy_and_passes_the_credentials(string password)
        {
            var (port, request) = OneShotProxy("HTTP/1.1 200 OK");

            var (success, ping) = await new ProxyChecker().CheckHttpProxyWithCmdAsync("127.0.0.1", port, "user", password);

            Assert.True(success);
            Assert.InRange(ping, 0, 10_000);
            var head = await request.WaitAsync(TimeSpan.FromSeconds(10));
            // curl sends user:password as Basic credentials; the p@ss:w/rd case shows that @, :
            // and / in the password arrive intact.
            Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:" + password)), head);
        }

        [Fact]
        public async Task Http_check_fails_on_a_closed_port_and_on_a_refusing_proxy()
        {
            var checker = new ProxyChecker();
            // A refused connection reports (false, -1) instead of throwing.
            Assert.Equal((false, -1L), await checker.CheckHttpProxyWithCmdAsync("127.0.0.1", ClosedPort(), "user", "pass"));

            var (port, request) = OneShotProxy("HTTP/1.1 407 Proxy Authentication Required");
            // A 407 status also counts as a failure.
            Assert.Equal((false, -1L), await checker.CheckHttpProxyWithCmdAsync("127.0.0.1", port, "user", "wrong"));
            // Awaiting the task makes sure the proxy got the request and released its listener.
            await request.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task Http_check_reads_curl_time_in_seconds_whatever_the_user_culture()
        {
            // curl always prints time_total with a dot; on a Vietnamese system "." is the group separator.
            var culture = CultureInfo.CurrentCulture;
            // In vi-VN a dot separates thousands, so reading curl's seconds with the current
            // culture would misread them; the ping must still land within 0 to 10 000 ms.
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

        [Theory]
        [InlineData("s3cret")]
        [InlineData("p@ss:w/rd")]
        public async Task Socks5_check_passes_the_credentials_and_reads_curl_time_whatever_the_user_culture(string password)
        {
            // microsocks (as in ForwarderTests) with a user and password; a .curlrc sends curl's www.google.com:80 to a
            // loopback origin, since nothing resolves that name here.
            int socksPort = ClosedPort();
            // Same microsocks launch as ForwarderTests, but with the password under test.
            var psi = new ProcessStartInfo("microsocks") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { "-i", "127.0.0.1", "-p", socksPort.ToString(), "-u", "obsa", "-P", password }) psi.ArgumentList.Add(a);
            using var socks = Process.Start(psi);
            var (originPort, request) = OneShotProxy("HTTP/1.1 200 OK");
            var curlHome = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(curlHome, ".curlrc"), $"connect-to = www.google.com:80:127.0.0.1:{originPort}\n");
            var culture = CultureInfo.CurrentCulture;
            // Set on the test process; a curl started by ProxyChecker inherits it and reads the
            // .curlrc from that folder.
            Environment.SetEnvironmentVariable("CURL_HOME", curlHome);
            CultureInfo.CurrentCulture = new CultureInfo("vi-VN");
            try
            {
                // Polls every 50 ms until microsocks accepts; after 10 seconds the filter fails
                // and the SocketException ends the test.
                for (var until = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(50))
                    try { using var probe = new TcpClient(); probe.Connect(IPAddress.Loopback, socksPort); break; }
                    catch (SocketException) when (DateTime.UtcNow < until) { }

                var (success, ping) = await new ProxyChecker().CheckSocks5ProxyWithCmdAsync("127.0.0.1", socksPort, "obsa", password);

                Assert.True(success);
                Assert.InRange(ping, 0, 10_000);
                // The origin receives an origin-form request line, which shows the request came
                // through the SOCKS5 tunnel and not as an HTTP proxy request.
                Assert.StartsWith("GET / HTTP/1.1", await request.WaitAsync(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                // Restores the culture and CURL_HOME before killing microsocks and deleting the
                // temp folder, so later tests see neither change.
                CultureInfo.CurrentCulture = culture;
                Environment.SetEnvironmentVariable("CURL_HOME", null);
                socks.Kill();
                Directory.Delete(curlHome, true);
            }
        }
    }
}
