/*
 * Tests a proxy at a given host in several ways, and reports success along with a number or an
 * address. Two methods send HttpClient through a WebProxy. It is built from the HTTP port, or from
 * the SOCKS5 port when the HTTP port does not parse as an integer. One of these asks public
 * IP-echo services which address the proxy exits from, and the other times one request to a Google
 * page that answers 204. The curl-based checks start curl as a child process and read timings from
 * its printed output; CheckServerPingAsync does the same with ping. CheckProxyPingAsync runs the
 * curl checks for both ports and prefers the HTTP result. No state is kept between calls, and
 * caught errors are written to the console and returned as a failure result rather than thrown.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ObsaVan.Services
{
    public class ProxyChecker
    {
        /// <summary>
        /// Returns (true, address) for the first endpoint whose trimmed body parses as an IP
        /// address, else (false, null). Only one port is used: httpPort wins when both parse, so
        /// the SOCKS5 port is tried only when httpPort is empty or not a number.
        /// </summary>
        public async Task<(bool, string)> CheckProxyRealIpAsync(string proxyIp, string httpPort, string socks5Port, string username, string password)
        {
            try
            {
                using var handler = new HttpClientHandler();
                var webProxy = new WebProxy();
                bool useProxy = false;

                if (int.TryParse(httpPort, out int httpPortNum))
                {
                    webProxy.Address = new Uri($"http://{proxyIp}:{httpPortNum}");
                    // Credentials are attached only when both username and password are non-empty;
                    // one without the other sends none.
                    if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                        webProxy.Credentials = new NetworkCredential(username, password);
                    handler.Proxy = webProxy;
                    handler.UseProxy = true;
                    useProxy = true;
                }
                else if (int.TryParse(socks5Port, out int socksPortNum))
                {
                    webProxy.Address = new Uri($"socks5://{proxyIp}:{socksPortNum}");
                    if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                        webProxy.Credentials = new NetworkCredential(username, password);
                    handler.Proxy = webProxy;
                    handler.UseProxy = true;
                    useProxy = true;
                }

                // Neither port parsed as an integer, so there is nothing to route through.
                if (!useProxy) return (false, null);

                using var httpClient = new HttpClient(handler);
                // The 5-second limit applies to each request, so four slow endpoints can take
                // about 20 seconds in all.
                httpClient.Timeout = TimeSpan.FromSeconds(5);
                httpClient.DefaultRequestHeaders.Clear();

                string[] endpoints = new string[]
                {
                    "https://ifconfig.me/ip",
                    "https://api.ipify.org",
                    "https://ipinfo.io/ip",
                    "https://checkip.amazonaws.com"
                };

                // Endpoints are tried in order; an exception or a body that is not an address
                // moves on to the next one, while the outer catch covers errors from building the
                // handler or client.
                foreach (var url in endpoints)
                {
                    try
                    {
                        var response = await httpClient.GetStringAsync(url);
                        if (!string.IsNullOrWhiteSpace(response))
                        {
                            var ip = response.Trim();
                            // Parsing rejects bodies that are not an address even when the status
                            // was successful; a body holding an address and a trailing newline
                            // passes after Trim.
                            if (IPAddress.TryParse(ip, out _))
                            {
                                return (true, ip); // success!
                            }
                        }
                    }
                    catch (Exception innerEx)
                    {
                        Console.WriteLine($"Endpoint {url} failed: {innerEx.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Real IP check error: " + ex.Message);
            }

            return (false, null);
        }

        /// <summary>
        /// Returns a latency in milliseconds, or -1. When both ports parse, both curl checks run
        /// one after the other, and the HTTP result wins: HTTP alive at 120 ms and SOCKS5 alive at
        /// 80 ms returns 120.
        /// </summary>
        public async Task<long> CheckProxyPingAsync(string proxyIp, string httpPort, string socks5Port,
                               string username, string password)
        {
            if (string.IsNullOrWhiteSpace(proxyIp))
                return -1;

            long httpPing = -1;
            long socks5Ping = -1;
            bool isHttpAlive = false;
            bool isSocksAlive = false;

            // Check HTTP proxy
            if (int.TryParse(httpPort, out int httpPortNum))
            {
                (isHttpAlive, httpPing) = await CheckHttpProxyWithCmdAsync(proxyIp, httpPortNum, username, password);
            }

            // Check SOCKS5 proxy
            if (int.TryParse(socks5Port, out int socksPortNum))
            {
                (isSocksAlive, socks5Ping) = await CheckSocks5ProxyWithCmdAsync(proxyIp, socksPortNum, username, password);
            }

            // Return the ping of the alive proxy or -1 if both are dead
            if (isHttpAlive) return httpPing;
            if (isSocksAlive) return socks5Ping;

            return -1;
        }

        /// <summary>
        /// Runs curl through the proxy against a plain-HTTP Google page and treats status 200, 301
        /// or 302 as alive. The ping is curl's own time_total when it can be read, else the
        /// stopwatch time around the whole process, which also counts process start-up.
        /// </summary>
        public async Task<(bool success, long ping)> CheckHttpProxyWithCmdAsync(string proxyIp, int port, string username, string password)
        {
            try
            {
                // Credentials are percent-escaped and embedded in the proxy URL passed to curl.
                string proxyUrl = $"http://{Uri.EscapeDataString(username ?? "")}:{Uri.EscapeDataString(password ?? "")}@{proxyIp}:{port}";

                // ArgumentList passes each item as a separate argument, so the proxy URL needs no
                // quoting; an empty user and password still put ":" and "@" before the host.
                var psi = new ProcessStartInfo
                {
                    FileName = "curl",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                // -s silences progress, -o nul keeps the page body off stdout so that only the -w
                // line is read, and --connect-timeout 3 bounds the connect phase only.
                foreach (var arg in new[] { "-s", "-o", "nul", "-w", "Response: %{http_code}, Time: %{time_total}", "--connect-timeout", "3", "-x", proxyUrl, "http://www.google.com" })
                    psi.ArgumentList.Add(arg);

                var sw = Stopwatch.StartNew();
                using var process = Process.Start(psi);

                // Stdout is read to the end before waiting for exit, so a full pipe buffer cannot
                // stall curl.
                string output = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();
                sw.Stop();

                if (output.Contains("Response: 200") || output.Contains("Response: 301") || output.Contains("Response: 302"))
                {
                    // time_total is printed in seconds; "Response: 200, Time: 0.345678" gives
                    // 0.345678 * 1000, truncated to 345. The invariant culture keeps the dot as
                    // the decimal point under any locale.
                    var match = Regex.Match(output, @"Time: (\d+\.\d+)");
                    if (match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double responseTime))
                    {
                        return (true, (long)(responseTime * 1000));
                    }
                    return (true, sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("HTTP proxy check error: " + ex.Message);
            }
            return (false, -1);
        }

        /// <summary>
        /// Same curl probe and result rules as the HTTP check, but with the socks5 scheme, and
        /// credentials are added only when a username is present.
        /// </summary>
        public async Task<(bool success, long ping)> CheckSocks5ProxyWithCmdAsync(string proxyIp, int port, string username, string password)
        {
            try
            {
                // Without a username no auth part is added. With one, the password follows even if
                // it is empty. Both are percent-escaped, as in the HTTP check.
                string auth = string.IsNullOrEmpty(username) ? "" : $"{Uri.EscapeDataString(username)}:{Uri.EscapeDataString(password ?? "")}@";
                string proxyUrl = $"socks5://{auth}{proxyIp}:{port}";

                var psi = new ProcessStartInfo
                {
                    FileName = "curl",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                foreach (var arg in new[] { "-s", "-o", "nul", "-w", "Response: %{http_code}, Time: %{time_total}", "--connect-timeout", "3", "-x", proxyUrl, "http://www.google.com" })
                    psi.ArgumentList.Add(arg);

                var sw = Stopwatch.StartNew();
                using var process = Process.Start(psi);

                string output = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();
                sw.Stop();

                if (output.Contains("Response: 200") || output.Contains("Response: 301") || output.Contains("Response: 302"))
                {
                    var match = Regex.Match(output, @"Time: (\d+\.\d+)");
                    if (match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double responseTime))
                    {
                        return (true, (long)(responseTime * 1000));
                    }
                    return (true, sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SOCKS5 proxy check error: " + ex.Message);
            }
            return (false, -1);
        }

        /// <summary>
        /// Sends one echo request with the ping tool, using the Windows-style -n count and -w
        /// timeout of 3000 ms, and returns the round-trip time in milliseconds.
        /// </summary>
        private async Task<(bool success, long ping)> CheckServerPingAsync(string host)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "ping",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                foreach (var arg in new[] { "-n", "1", "-w", "3000", host ?? "" })
                    psi.ArgumentList.Add(arg);

                using var process = Process.Start(psi);
                string output = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();

                // A reply is recognised by "TTL=" or "time="; "time=23ms" yields 23 and "time<1ms"
                // yields 1. When a reply is seen but no number matches, a fixed 100 is returned.
                if (output.Contains("TTL=") || output.Contains("time="))
                {
                    var match = Regex.Match(output, @"time[=<](\d+)ms");
                    if (match.Success && long.TryParse(match.Groups[1].Value, out long ping))
                    {
                        return (true, ping);
                    }
                    return (true, 100);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ping check error: " + ex.Message);
            }
            return (false, -1);
        }

        /// <summary>
        /// Times one GET through the proxy, with the same port choice and credential rule as
        /// CheckProxyRealIpAsync. Any 2xx status counts as success; another status or an exception
        /// gives (false, -1).
        /// </summary>
        public async Task<(bool success, long latency)> CheckProxyLatencyAsync(
    string proxyIp, string httpPort, string socks5Port, string username, string password)
        {
            try
            {
                using var handler = new HttpClientHandler();
                var webProxy = new WebProxy();
                bool useProxy = false;

                // Configure the WebProxy object
                if (int.TryParse(httpPort, out int httpPortNum))
                {
                    webProxy.Address = new Uri($"http://{proxyIp}:{httpPortNum}");
                    if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                        webProxy.Credentials = new NetworkCredential(username, password);
                    handler.Proxy = webProxy;
                    handler.UseProxy = true;
                    useProxy = true;
                }
                else if (int.TryParse(socks5Port, out int socksPortNum))
                {
                    webProxy.Address = new Uri($"socks5://{proxyIp}:{socksPortNum}");
                    if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                        webProxy.Credentials = new NetworkCredential(username, password);
                    handler.Proxy = webProxy;
                    handler.UseProxy = true;
                    useProxy = true;
                }

                if (!useProxy) return (false, -1);

                using var httpClient = new HttpClient(handler);
                httpClient.Timeout = TimeSpan.FromSeconds(5);

                // Started after client set-up, so only the request round trip is measured.
                var sw = Stopwatch.StartNew();
                try
                {
                    var response = await httpClient.GetAsync("https://www.google.com/generate_204");
                    sw.Stop();
                    if (response.IsSuccessStatusCode)
                    {
                        return (true, sw.ElapsedMilliseconds);
                    }
                }
                catch (Exception ex)
                {
                    // A request that runs past the 5-second timeout ends up here as an exception.
                    Console.WriteLine("Latency check failed: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Proxy latency error: " + ex.Message);
            }
            return (false, -1);
        }

    }
}
