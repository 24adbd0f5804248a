/*
 * Checks that UpdateService reports an update only when the server's version is higher than its
 * own assembly version. CheckAgainst runs a one-request HTTP server on loopback that answers
 * /app/version with a JSON body, and points a DomainProfile at it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ObsaVan.Models;
using ObsaVan.Services;
using Xunit;

namespace ObsaVan.Tests
{
    public class UpdateServiceTests
    {
        /// <summary>
        /// Answers one GET /app/version on loopback with the given version and returns the service's verdict.
        /// </summary>
        private static async Task<UpdateResult> CheckAgainst(string version)
        {
            // Binding port 0 makes the OS pick a free port, which is read and then released so
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var serve = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                Assert.Equal("/app/version", context.Request.Url.AbsolutePath);
                var body = Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"downloadUrl\":\"http://127.0.0.1/setup.exe\"}}");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            });

            var domain = new DomainProfile { ApiBaseUrl = $"http://127.0.0.1:{port}" };
            // The ten-second limit turns a request that never arrives into a failed test instead
            // of a hang.
            var result = await new UpdateService("token", domain).CheckForUpdatesAsync().WaitAsync(TimeSpan.FromSeconds(10));
            // Awaiting the server task surfaces its path assertion and any write error.
            await serve;
            return result;
        }

        [Fact]
        public async Task NewerVersionIsAnUpdateAndTheSameIsNot()
        {
            var own = typeof(UpdateService).Assembly.GetName().Version;

            var newer = await CheckAgainst($"{own.Major}.{own.Minor + 1}.0");
            Assert.True(newer.HasUpdate);
            Assert.Equal("http://127.0.0.1/setup.exe", newer.DownloadUrl);

            // The assembly's own four-part version string must compare as equal and so yield no
            // update.
            Assert.False((await CheckAgainst(own.ToString())).HasUpdate);
        }
    }
}
