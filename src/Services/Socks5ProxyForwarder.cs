using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ObsaVan.Services
{
    /// <summary>
    /// Local proxy on every address that relays every request through an upstream SOCKS5 proxy with
    /// username/password authentication. It answers HTTP proxy requests (CONNECT or absolute URI;
    /// NoLogin advertises the port through HTTP_PROXY and _curlrc) and SOCKS5 clients without
    /// authentication (the proxy list hands the port to apps and browsers as socks5://).
    /// </summary>
    public class Socks5ProxyForwarder
    {
        private readonly string _host;
        private readonly int _port;
        private readonly string _username;
        private readonly string _password;
        private TcpListener _listener;

        // The fifth argument (NoLogin passes false) is accepted and has no use.
        public Socks5ProxyForwarder(string host, int port, string username, string password, bool unused = false)
        {
            _host = host;
            _port = port;
            _username = username;
            _password = password;
        }

        /// <summary>
        /// Binds localPort on every address (throws if the port is taken) and serves clients in the
        /// background until Stop.
        /// </summary>
        public Task StartAsync(int localPort)
        {
            var listener = new TcpListener(IPAddress.Any, localPort);
            listener.Start();
            _listener = listener;
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var client = await listener.AcceptTcpClientAsync();
                        _ = HandleClientAsync(client);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error in listener loop: " + ex.Message);
                }
            });
            return Task.CompletedTask;
        }

        public void Stop()
        {
            _listener?.Stop();
        }

        private async Task HandleClientAsync(TcpClient localClient)
        {
            using (localClient)
            using (TcpClient proxyClient = new TcpClient())
            {
                try
                {
                    await proxyClient.ConnectAsync(_host, _port);

                    var proxyStream = proxyClient.GetStream();
                    var localStream = localClient.GetStream();

                    // A SOCKS5 client opens with its version, 5; an HTTP request with a letter.
                    var first = new byte[1];
                    if (await localClient.Client.ReceiveAsync(first, SocketFlags.Peek) == 0) return;
                    if (first[0] == 0x05)
                    {
                        // Its greeting is answered with "no authentication"; its CONNECT request and
                        // the upstream's reply then pass through the relay below.
                        byte[] greeting = new byte[255];
                        await localStream.ReadExactlyAsync(greeting, 0, 2);
                        await localStream.ReadExactlyAsync(greeting, 0, greeting[1]);
                        await Socks5AuthenticateAsync(proxyStream, _username, _password);
                        await localStream.WriteAsync(new byte[] { 0x05, 0x00 }, 0, 2);
                    }
                    else
                    {
                        await Socks5HandshakeAsync(proxyStream, localStream, _username, _password);
                    }

                    // Forward data in both directions
                    await Task.WhenAll(localStream.CopyToAsync(proxyStream), proxyStream.CopyToAsync(localStream));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error in HandleClientAsync: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Authenticates to the upstream SOCKS5 proxy, reads the client's first HTTP proxy request,
        /// opens the tunnel to its target and then either answers the CONNECT or passes the request on.
        /// Moved here from NoLoginViewModel.HandleClientAsync, which calls it.
        /// </summary>
        internal static async Task Socks5HandshakeAsync(NetworkStream proxyStream, NetworkStream localStream, string username, string password)
        {
            await Socks5AuthenticateAsync(proxyStream, username, password);

            // Read initial request
            byte[] buffer = new byte[8192];
            int bytesRead = await localStream.ReadAsync(buffer, 0, buffer.Length);
            string originalRequest = Encoding.ASCII.GetString(buffer, 0, bytesRead);

            // Determine target host/port from request
            string targetHost = "example.com";
            int targetPort = 80;

            if (originalRequest.StartsWith("CONNECT"))
            {
                var hostPort = originalRequest.Split(' ')[1].Split(':');
                targetHost = hostPort[0];
                targetPort = int.Parse(hostPort[1]);
            }
            else // For HTTP requests
            {
                var hostHeader = originalRequest.Split(new[] { "\r\n" }, StringSplitOptions.None);
                foreach (var line in hostHeader)
                {
                    if (line.StartsWith("Host:"))
                    {
                        var hostPort = line.Substring(5).Trim().Split(':');
                        targetHost = hostPort[0];
                        targetPort = hostPort.Length > 1 ? int.Parse(hostPort[1]) : 80;
                        break;
                    }
                }
            }

            // Send connect request to SOCKS5 proxy
            var hostBytes = Encoding.ASCII.GetBytes(targetHost);
            byte[] request = new byte[7 + hostBytes.Length]; // SOCKS5 + host + port
            request[0] = 0x05; // SOCKS version
            request[1] = 0x01; // CONNECT command
            request[2] = 0x00; // Reserved
            request[3] = 0x03; // Domain name type
            request[4] = (byte)hostBytes.Length;
            Buffer.BlockCopy(hostBytes, 0, request, 5, hostBytes.Length);
            request[5 + hostBytes.Length] = (byte)(targetPort >> 8);
            request[6 + hostBytes.Length] = (byte)(targetPort & 0xFF);

            await proxyStream.WriteAsync(request, 0, request.Length);

            // Read response
            byte[] response = new byte[10];
            int read = await proxyStream.ReadAsync(response, 0, response.Length);

            if (read < 4 || response[0] != 0x05 || response[1] != 0x00)
            {
                throw new Exception("SOCKS5 connection failed");
            }

            // Send response to client
            if (originalRequest.StartsWith("CONNECT"))
            {
                string connectResponse = "HTTP/1.1 200 Connection Established\r\nConnection: close\r\n\r\n";
                byte[] responseBytes = Encoding.ASCII.GetBytes(connectResponse);
                await localStream.WriteAsync(responseBytes, 0, responseBytes.Length);
            }
            else
            {
                // Forward original request to target
                await proxyStream.WriteAsync(buffer, 0, bytesRead);
            }
        }

        // The upstream's method choice (username/password only) and that step.
        private static async Task Socks5AuthenticateAsync(NetworkStream proxyStream, string username, string password)
        {
            // SOCKS5 proxy handshake
            byte[] handshake = new byte[] { 0x05, 0x01, 0x02 }; // SOCKS5, 1 method, username/password auth
            await proxyStream.WriteAsync(handshake, 0, handshake.Length);

            byte[] response = new byte[2];
            if (await proxyStream.ReadAsync(response, 0, 2) != 2 ||
                response[0] != 0x05 || response[1] != 0x02)
            {
                throw new Exception("SOCKS5 handshake failed");
            }

            // Send authentication
            var usernameBytes = Encoding.ASCII.GetBytes(username);
            var passwordBytes = Encoding.ASCII.GetBytes(password);

            byte[] auth = new byte[3 + usernameBytes.Length + passwordBytes.Length];
            auth[0] = 0x01; // Version
            auth[1] = (byte)usernameBytes.Length;
            Buffer.BlockCopy(usernameBytes, 0, auth, 2, usernameBytes.Length);
            auth[2 + usernameBytes.Length] = (byte)passwordBytes.Length;
            Buffer.BlockCopy(passwordBytes, 0, auth, 3 + usernameBytes.Length, passwordBytes.Length);

            await proxyStream.WriteAsync(auth, 0, auth.Length);

            response = new byte[2];
            if (await proxyStream.ReadAsync(response, 0, 2) != 2 ||
                response[0] != 0x01 || response[1] != 0x00)
            {
                throw new Exception("SOCKS5 authentication failed");
            }
        }
    }
}
