/*
 * Starts microsocks as a SOCKS5 server with a user and password, plus a loopback origin that
 * echoes the first line it receives. Socks5ProxyForwarder is then driven through it by an
 * absolute-URI HTTP client, a CONNECT client, a plain SOCKS5 client, and a forwarder given the
 * wrong password. The constructor launches microsocks on a port from FreePort, starts the origin's
 * accept loop and polls until microsocks accepts; Dispose stops both. Each test starts its own
 * forwarder on a fresh local port and stops it at the end. The last test drives ZingFakePcClient
 * against a helper beside the test assembly and checks the state file it leaves.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ObsaVan.Services;
using Xunit;

namespace ObsaVan.Tests;

// The local HTTP-to-SOCKS5 forwarder (run against microsocks with a user and password, all on
// loopback) and the client of the whole-PC helper (run against stubs/FakePcHelper).
public sealed class ForwarderTests : IDisposable
{
    /// <summary>
    /// Credentials given to microsocks, and to the forwarder in every test but the wrong-password
    /// one.
    /// </summary>
    private const string User = "obsa";
    private const string Pass = "s3cret";
    /// <summary>
    /// Bounds the wait for microsocks to listen and each ReadUntilAsync call.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

    private readonly Process _socks;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own port and its own
    /// microsocks.
    /// </summary>
    private readonly int _socksPort = FreePort();
    /// <summary>
    /// Port 0 lets the OS choose, and OriginPort reads the chosen port after Start.
    /// </summary>
    private readonly TcpListener _origin = new TcpListener(IPAddress.Loopback, 0);

    public ForwarderTests()
    {
        // microsocks: apt-get install -y microsocks (.ci/run does it).
        var psi = new ProcessStartInfo("microsocks") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each token as a separate argument, so the password needs no quoting.
        foreach (var a in new[] { "-i", "127.0.0.1", "-p", _socksPort.ToString(), "-u", User, "-P", Pass }) psi.ArgumentList.Add(a);
        _socks = Process.Start(psi);

        // Origin: answers the first bytes it gets with an HTTP response that quotes their first line.
        _origin.Start();
        // The accept loop runs on its own, and each connection gets its own task, so an open
        // tunnel does not block the next accept.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var c = await _origin.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (c)
                    {
                        var s = c.GetStream();
                        var buf = new byte[4096];
                        // A single read, so the origin answers whatever arrived first: the request
                        // line in the HTTP tests, or PING through a tunnel.
                        int n = await s.ReadAsync(buf);
                        var body = "origin got: " + Encoding.ASCII.GetString(buf, 0, n).Split("\r\n")[0];
                        await s.WriteAsync(Encoding.ASCII.GetBytes(
                            $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
                    }
                });
            }
        });

        // Wait until microsocks listens.
        var until = DateTime.UtcNow + Limit;
        // Retries every 50 ms; once the deadline passes, the exception filter is false and the
        // SocketException escapes from the constructor, failing the test.
        while (true)
        {
            try { using var probe = new TcpClient(); probe.Connect(IPAddress.Loopback, _socksPort); break; }
            catch (SocketException) when (DateTime.UtcNow < until) { Thread.Sleep(50); }
        }
    }

    public void Dispose()
    {
        _origin.Stop();
        // Kill throws InvalidOperationException when the process has already exited, and that case
        // is ignored.
        try { _socks.Kill(); } catch (InvalidOperationException) { }
        _socks.Dispose();
    }

    private int OriginPort => ((IPEndPoint)_origin.LocalEndpoint).Port;

    /// <summary>
    /// Binds to port 0 and stops at once, returning a port the OS had just treated as free.
    /// </summary>
    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Points the forwarder at the shared microsocks with the fixed user and the given password,
    /// and listens on a fresh port.
    /// </summary>
    private async Task<(Socks5ProxyForwarder, int)> StartForwarderAsync(string password)
    {
        int localPort = FreePort();
        var forwarder = new Socks5ProxyForwarder("127.0.0.1", _socksPort, User, password);
        await forwarder.StartAsync(localPort);
        return (forwarder, localPort);
    }

    // Reads until `expected` has arrived or the peer closes; returns what arrived.
    private static async Task<string> ReadUntilAsync(NetworkStream stream, string expected)
    {
        using var cts = new CancellationTokenSource(Limit);
        var text = new StringBuilder();
        var buf = new byte[4096];
        // An IOException, such as a reset by the peer, ends reading and returns the text that
        // arrived so far.
        try
        {
            int n;
            // Stops once the expected text is in what has arrived, or when a read returns 0
            // because the peer closed.
            while (!text.ToString().Contains(expected) && (n = await stream.ReadAsync(buf, cts.Token)) > 0)
                text.Append(Encoding.ASCII.GetString(buf, 0, n));
        }
        catch (IOException) { }
        return text.ToString();
    }

    /// <summary>
    /// Returns the stream with the request already written, so callers only read the reply.
    /// </summary>
    private static async Task<NetworkStream> SendAsync(int localPort, string request)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, localPort);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
        return stream;
    }

    [Fact]
    public async Task Forwarder_relays_an_absolute_uri_request_through_socks5_and_stops()
    {
        var (forwarder, localPort) = await StartForwarderAsync(Pass);
        // Absolute-URI form, as a client sends it to an HTTP proxy; the origin quotes the line it
        // received, so the test sees that the full URL reached it.
        var url = $"http://127.0.0.1:{OriginPort}/hello";
        using (var stream = await SendAsync(localPort, $"GET {url} HTTP/1.1\r\nHost: 127.0.0.1:{OriginPort}\r\n\r\n"))
        {
            var reply = await ReadUntilAsync(stream, "origin got:");
            Assert.StartsWith("HTTP/1.1 200 OK", reply);
            Assert.Contains($"origin got: GET {url} HTTP/1.1", reply);
        }

        forwarder.Stop();
        // After Stop nothing listens on localPort, so the connection attempt must fail.
        await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, localPort));
    }

    [Fact]
    public async Task Forwarder_opens_a_connect_tunnel_through_socks5()
    {
        var (forwarder, localPort) = await StartForwarderAsync(Pass);
        try
        {
            using var stream = await SendAsync(localPort, $"CONNECT 127.0.0.1:{OriginPort} HTTP/1.1\r\nHost: 127.0.0.1:{OriginPort}\r\n\r\n");
            // The tunnel reply ends at the blank line, and the bytes after it come from the
            // origin.
            var established = await ReadUntilAsync(stream, "\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 200 Connection Established", established);

            // Raw bytes sent through the open tunnel reach the origin, which quotes the line back.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("PING\r\n"));
            Assert.Contains("origin got: PING", await ReadUntilAsync(stream, "origin got:"));
        }
        finally { forwarder.Stop(); }
    }

    // The proxy list hands the same port to apps and browsers as socks5://.
    [Fact]
    public async Task Forwarder_serves_a_socks5_client_without_authentication()
    {
        var (forwarder, localPort) = await StartForwarderAsync(Pass);
        try
        {
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, localPort);
            using var stream = client.GetStream();
            var reply = new byte[10];
            // SOCKS5 greeting: version 5, one method, method 0 (no authentication); the forwarder
            // must choose method 0 even though it authenticates upstream.
            await stream.WriteAsync(new byte[] { 5, 1, 0 });
            await stream.ReadExactlyAsync(reply, 0, 2);
            Assert.Equal(new byte[] { 5, 0 }, reply[..2]);

            await stream.WriteAsync(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(OriginPort >> 8), (byte)OriginPort });
            // The reply carrying an IPv4 bound address is 10 bytes long, and a second byte of 0
            // means success.
            await stream.ReadExactlyAsync(reply, 0, 10);
            Assert.Equal(new byte[] { 5, 0 }, reply[..2]);

            await stream.WriteAsync(Encoding.ASCII.GetBytes("PING\r\n"));
            Assert.Contains("origin got: PING", await ReadUntilAsync(stream, "origin got:"));
        }
        finally { forwarder.Stop(); }
    }

    [Fact]
    public async Task Forwarder_with_a_wrong_password_closes_the_request_unanswered()
    {
        // The forwarder's password differs from microsocks's, so the upstream login fails.
        var (forwarder, localPort) = await StartForwarderAsync("wrong");
        try
        {
            using var stream = await SendAsync(localPort, $"GET http://127.0.0.1:{OriginPort}/ HTTP/1.1\r\nHost: 127.0.0.1:{OriginPort}\r\n\r\n");
            // An empty string means the connection closed before any byte came back, so no HTTP
            // error reply is sent.
            Assert.Equal("", await ReadUntilAsync(stream, "origin got:"));
        }
        finally { forwarder.Stop(); }
    }

    [Fact]
    public async Task Client_starts_and_stops_the_helper_and_reports_refusals()
    {
        // The helper sits beside the test assembly and has the .exe suffix only on Windows.
        var helper = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ObsaVanLocal.exe" : "ObsaVanLocal");
        var state = Path.Combine(AppContext.BaseDirectory, "FakePcHelper.state");
        // Removes a state file left by an earlier run, so the checks below start with no tunnel
        // running.
        File.Delete(state);
        var client = new ZingFakePcClient(helper);

        // The credential string carries extra colons, and only its host:port part is checked in
        // the state file.
        Assert.True(await client.StartAsync("http", "127.0.0.1:8080:user:pa:ss", enableDashboard: true));
        Assert.Contains("proxy=127.0.0.1:8080", File.ReadAllText(state));
        // A second tunnel is refused unless the running one may be killed.
        Assert.False(await client.StartAsync("http", "127.0.0.1:8081"));
        // killTun lets the client replace the running tunnel.
        Assert.True(await client.StartAsync("socks5", "127.0.0.1:8081", killTun: true));
        Assert.True(await client.StopAsync(true));
        // A successful stop removes the state file.
        Assert.False(File.Exists(state));
        // Nothing left to stop: the callers then show "(fallback)".
        Assert.False(await client.StopAsync(killTun: true));
        // A helper path that does not exist gives false instead of an exception.
        Assert.False(await new ZingFakePcClient(Path.Combine(AppContext.BaseDirectory, "missing.exe")).StopAsync(true));
    }
}
