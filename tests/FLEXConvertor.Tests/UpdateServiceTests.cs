/*
 * Runs UpdateService against an HttpListener on the loopback address that serves byte arrays keyed
 * by URL path. The update and installer URLs are saved into the settings of a temporary home. The
 * constructor starts the server, and Dispose closes it and restores HOME, so each test gets its
 * own server and home. A test sets what is served by writing into _served before it calls the
 * service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FLEXConvertor.Tests
{
    /// <summary>
    /// UpdateService against a local HTTP server whose URLs are put in the saved settings.
    /// </summary>
    [Collection("Home")]
    public sealed class UpdateServiceTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so HOME already points at the
        /// temporary folder when SettingsManager.Save runs.
        /// </summary>
        private readonly TempHome _home = new TempHome();
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Concurrent because the test thread writes bodies while ServeAsync reads them on another
        /// thread.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte[]> _served = new ConcurrentDictionary<string, byte[]>();

        public UpdateServiceTests()
        {
            // Binding to port 0 lets the system pick a free port; it is read and released so the
            // HttpListener prefix can name it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string root = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(root);
            _listener.Start();
            // The serving loop runs in the background and stops only when the listener is closed.
            _ = Task.Run(ServeAsync);
            SettingsManager.Save(new AppSettings { UpdateUrl = root + "latest.txt", InstallerUrl = root + "setup.exe" });
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Once Dispose closes the listener, the pending wait throws and returning ends the
                // loop.
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                if (_served.TryGetValue(ctx.Request.Url.AbsolutePath, out byte[] body))
                {
                    ctx.Response.ContentLength64 = body.Length;
                    await ctx.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    // Any path not in _served, including one a test has not set, gets 404.
                    ctx.Response.StatusCode = 404;
                }
                // Closing sends the response; without it the client would keep waiting.
                ctx.Response.Close();
            }
        }

        private async Task<UpdateCheckResult> CheckAgainstAsync(string latest)
        {
            _served["/latest.txt"] = Encoding.UTF8.GetBytes(latest);
            return await new UpdateService().CheckForUpdatesAsync();
        }

        [Fact]
        public async Task Check_ComparesServedVersionWithCurrent()
        {
            // The trailing newline does not stop 10.2 from being read, and against the current
            // 9.18 an update is offered.
            var newer = await CheckAgainstAsync("10.2\n");
            Assert.True(newer.Success);
            Assert.True(newer.IsUpdateAvailable);
            Assert.Equal((new Version(9, 18), new Version(10, 2)), (newer.CurrentVersion, newer.LatestVersion));

            var same = await CheckAgainstAsync("9.18");
            Assert.True(same.Success);
            Assert.False(same.IsUpdateAvailable);

            // A body that is not a version fails the check, and the error message quotes what was
            // served.
            var garbage = await CheckAgainstAsync("<html>moved</html>");
            Assert.False(garbage.Success);
            Assert.Contains("<html>moved</html>", garbage.ErrorMessage);
        }

        private sealed class Reports : IProgress<DownloadProgressArgs>
        {
            public readonly List<DownloadProgressArgs> All = new List<DownloadProgressArgs>();

            public void Report(DownloadProgressArgs value)
            {
                // Locked because reports may come from whichever thread the download continues on.
                lock (All) All.Add(value);
            }
        }

        [Fact]
        public async Task Download_WritesServedBytesAndReportsCompletion()
        {
            // The fixed seed gives the same bytes on every run, and the written file must match
            // them byte for byte.
            var installer = new byte[700_000];
            new Random(7).NextBytes(installer);
            _served["/setup.exe"] = installer;
            string destination = Path.Combine(_home.Dir, "FLEXConvertor_Setup.exe");
            var reports = new Reports();

            await new UpdateService().DownloadInstallerAsync(destination, reports, CancellationToken.None);

            Assert.Equal(installer, File.ReadAllBytes(destination));
            // Only the final report is checked: 100 percent, with the byte count equal to the
            // installer's 700000 bytes.
            var last = reports.All.Last();
            Assert.Equal(100.0, last.ProgressPercent);
            Assert.Equal(installer.Length, last.BytesDownloaded);
        }

        public void Dispose()
        {
            // Closing first ends ServeAsync; HOME is then restored and the temporary folder
            // removed.
            _listener.Close();
            _home.Dispose();
        }
    }
}
