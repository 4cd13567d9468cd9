/*
 * Checks whether a newer application version is published and downloads the installer. The version
 * check uses one shared static client: it reads a version string from the configured update URL,
 * compares it with the local version and retries only on HTTP request failures. The installer
 * download tries up to three client configurations in order, in DownloadInstallerAsync. Each
 * attempt, in DownloadWithMethodAsync, builds its own client through CreateHttpClientForMethod and
 * streams the response to disk while reporting throttled progress. The first two configurations
 * give up early on a slow start so the next one can be tried.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace FLEXConvertor
{
    public class UpdateService
    {
        /// <summary>
        /// Shared by every CheckForUpdatesAsync call; the installer download never uses it and
        /// creates per-method clients instead.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _httpClient;

        static UpdateService()
        {
            // Configure SocketsHttpHandler with connection pooling and keep-alive pings
            var handler = new System.Net.Http.SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                KeepAlivePingDelay = TimeSpan.FromSeconds(30),
                KeepAlivePingTimeout = TimeSpan.FromSeconds(10),
                EnableMultipleHttp2Connections = true
            };

            // The five-minute PooledConnectionLifetime makes the pool replace connections
            // periodically instead of reusing one socket for the whole process lifetime.
            _httpClient = new System.Net.Http.HttpClient(handler);
            // This ten-minute timeout bounds the whole version request; when it expires, the
            // resulting TaskCanceledException is reported as a timeout rather than retried.
            _httpClient.Timeout = TimeSpan.FromMinutes(10);
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "FLEXConvertor-Updater");
            _httpClient.DefaultRequestVersion = System.Net.HttpVersion.Version11;
            // RequestVersionExact pins this client to HTTP/1.1 with no version negotiation.
            _httpClient.DefaultVersionPolicy = System.Net.Http.HttpVersionPolicy.RequestVersionExact;
        }

        /// <summary>
        /// Returns a result with Success false and an ErrorMessage for most failures, but rethrows
        /// HttpRequestException once the third attempt also fails.
        /// </summary>
        public async Task<UpdateCheckResult> CheckForUpdatesAsync()
        {
            var result = new UpdateCheckResult { Success = false };

            int maxRetries = 3;
            int currentAttempt = 1;

            while (currentAttempt <= maxRetries)
            {
                try
                {
                    // Settings are loaded again on each attempt, so every retry uses whatever
                    // UpdateUrl is current at that moment.
                    using var response = await _httpClient.GetAsync(SettingsManager.Load().UpdateUrl, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();

                    string versionStr = await response.Content.ReadAsStringAsync();

                    // An empty version body returns immediately without retrying, because only
                    // HttpRequestException leads to another attempt.
                    if (string.IsNullOrWhiteSpace(versionStr))
                    {
                        result.ErrorMessage = "Version file is empty.";
                        return result;
                    }

                    // Strip any whitespace/newlines
                    versionStr = versionStr.Trim();

                    if (!Version.TryParse(AppVersionInfo.CurrentVersion, out var currentVersion))
                    {
                        result.ErrorMessage = $"Invalid current version: {AppVersionInfo.CurrentVersion}";
                        return result;
                    }

                    if (!Version.TryParse(versionStr, out var latestVersion))
                    {
                        result.ErrorMessage = $"Invalid remote version: {versionStr}";
                        return result;
                    }

                    result.CurrentVersion = currentVersion;
                    result.LatestVersion = latestVersion;
                    // Version compares Major, Minor, Build and Revision in order, with missing
                    // parts counting as -1. For example, a remote "1.2.0" is newer than a local
                    // "1.2", because Build 0 is greater than -1.
                    result.IsUpdateAvailable = latestVersion > currentVersion;
                    result.Success = true;
                    return result;
                }
                catch (HttpRequestException)
                {
                    if (currentAttempt == maxRetries)
                    {
                        throw; // Final attempt failed, surface exception to the caller
                    }

                    // The backoff grows linearly: 1000 ms after the first failure and 2000 ms
                    // after the second, with no wait after the third because it rethrows instead.
                    await Task.Delay(currentAttempt * 1000);
                }
                catch (TaskCanceledException) // Timeout handler
                {
                    result.ErrorMessage = "Update check timed out.";
                    return result;
                }
                catch (Exception ex)
                {
                    result.ErrorMessage = $"Error checking updates: {ex.Message}";
                    return result;
                }

                currentAttempt++;
            }

            result.ErrorMessage = "Unable to check for updates.";
            return result;
        }

        /// <summary>
        /// Method 0 uses a tuned SocketsHttpHandler with default version settings, method 1 uses a
        /// default handler pinned to exact HTTP/1.1, and any other index uses a default handler
        /// with default settings. The caller owns the returned client and must dispose it.
        /// </summary>
        private System.Net.Http.HttpClient CreateHttpClientForMethod(int methodIndex)
        {
            System.Net.Http.HttpClient client;
            if (methodIndex == 0)
            {
                var handler = new System.Net.Http.SocketsHttpHandler
                {
                    PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                    KeepAlivePingDelay = TimeSpan.FromSeconds(30),
                    KeepAlivePingTimeout = TimeSpan.FromSeconds(10),
                    EnableMultipleHttp2Connections = true
                };
                client = new System.Net.Http.HttpClient(handler);
            }
            else
            {
                client = new System.Net.Http.HttpClient();
            }

            // This five-minute timeout also limits how long a single stalled read can block,
            // because the speed check only runs after a read completes.
            client.Timeout = TimeSpan.FromMinutes(5);
            client.DefaultRequestHeaders.Add("User-Agent", "FLEXConvertor-Updater");

            if (methodIndex == 1)
            {
                client.DefaultRequestVersion = System.Net.HttpVersion.Version11;
                client.DefaultVersionPolicy = System.Net.Http.HttpVersionPolicy.RequestVersionExact;
            }

            return client;
        }

        /// <summary>
        /// Thrown by the warm-up speed check. Because it is not an OperationCanceledException, the
        /// general catch in DownloadInstallerAsync handles it and moves on to the next method.
        /// </summary>
        private class SlowDownloadException : Exception
        {
            public SlowDownloadException(string message) : base(message) { }
        }

        public async Task DownloadInstallerAsync(string destinationPath, IProgress<DownloadProgressArgs>? progress, CancellationToken cancellationToken)
        {
            // A new Logger is created on every call.
            Logger logger = new Logger();
            int maxMethods = 3;
            Exception? lastException = null;

            for (int methodIndex = 0; methodIndex < maxMethods; methodIndex++)
            {
                logger.Log($"Attempting update download using Method {methodIndex}...", "INFO");
                try
                {
                    await DownloadWithMethodAsync(methodIndex, destinationPath, progress, cancellationToken);
                    logger.Log($"Update download succeeded using Method {methodIndex}.", "INFO");
                    return;
                }
                // A client timeout is also an OperationCanceledException; only the caller's own
                // cancellation stops the fallback methods.
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    logger.Log("Update download was cancelled by user.", "INFO");
                    throw;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    logger.LogError("DownloadInstallerAsync", "UpdateService", ex, $"Method {methodIndex} failed");

                    // Cleanup partial download before fallback
                    if (File.Exists(destinationPath))
                    {
                        try { File.Delete(destinationPath); } catch { }
                    }

                    if (methodIndex < maxMethods - 1)
                    {
                        logger.Log($"Method {methodIndex} failed or was too slow. Falling back to Method {methodIndex + 1}...", "WARN");
                        // Reset progress bar
                        progress?.Report(new DownloadProgressArgs
                        {
                            BytesDownloaded = 0,
                            TotalBytes = null,
                            ProgressPercent = 0,
                            SpeedKbps = 0
                        });
                        // This delay observes the caller's token outside the try block, so a
                        // cancellation during the pause propagates straight to the caller.
                        await Task.Delay(1000, cancellationToken);
                    }
                }
            }

            // Reached only after all three methods fail; the last failure is attached as the inner
            // exception.
            throw new Exception("All download methods failed to download the update installer.", lastException);
        }

        private async Task DownloadWithMethodAsync(int methodIndex, string destinationPath, IProgress<DownloadProgressArgs>? progress, CancellationToken cancellationToken)
        {
            using var client = CreateHttpClientForMethod(methodIndex);

            // The ResponseHeadersRead option returns as soon as the headers arrive, so the body is
            // streamed in chunks rather than buffered whole in memory.
            using var response = await client.GetAsync(SettingsManager.Load().InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // ContentLength is null when the server sends no length; in that case percentages stay
            // at 0 and the completeness check is skipped.
            var totalBytes = response.Content.Headers.ContentLength;

            using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var fileStream = new FileStream(
                destinationPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                262144,
                useAsync: true);

            // Both the file buffer and the read buffer are 256 KiB (262144 = 256 × 1024).
            var buffer = new byte[262144];
            long totalRead = 0;
            // The stopwatch starts after the headers arrive, so measured speed covers only the
            // body transfer.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var reportTimer = System.Diagnostics.Stopwatch.StartNew();
            bool checkedSpeed = false;

            int bytesRead;
            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                totalRead += bytesRead;

                double elapsedSeconds = stopwatch.Elapsed.TotalSeconds;

                // One-time speed check after 3 seconds of warmup while under 30% completion
                if (methodIndex < 2 && !checkedSpeed && elapsedSeconds >= 3.0)
                {
                    checkedSpeed = true;
                    double currentSpeed = (totalRead / 1024.0) / elapsedSeconds;
                    double percent = totalBytes.HasValue ? ((double)totalRead / totalBytes.Value) * 100.0 : 0.0;

                    if (percent < 30.0 && currentSpeed < 300.0)
                    {
                        throw new SlowDownloadException($"Speed too slow: {currentSpeed:F1} KB/s (Minimum allowed during warmup: 300 KB/s)");
                    }
                }

                // Progress is reported at most once per 150 ms. The reported speed is the average
                // since the start, not the speed of the latest chunk.
                if (reportTimer.ElapsedMilliseconds >= 150)
                {
                    double currentSpeed = elapsedSeconds > 0 ? (totalRead / 1024.0) / elapsedSeconds : 0;
                    double percent = totalBytes.HasValue ? ((double)totalRead / totalBytes.Value) * 100.0 : 0.0;

                    progress?.Report(new DownloadProgressArgs
                    {
                        BytesDownloaded = totalRead,
                        TotalBytes = totalBytes,
                        ProgressPercent = percent,
                        SpeedKbps = currentSpeed
                    });

                    reportTimer.Restart();
                }
            }

            // The data is flushed before the file length is checked through FileInfo, so buffered
            // bytes are counted.
            await fileStream.FlushAsync(cancellationToken);

            // Verify downloaded file
            var fileInfo = new FileInfo(destinationPath);
            if (!fileInfo.Exists || fileInfo.Length == 0)
            {
                throw new Exception("Downloaded installer is empty.");
            }

            // Verify total bytes read if content length was provided
            if (totalBytes.HasValue && totalRead < totalBytes.Value)
            {
                throw new Exception($"Download incomplete. Read {totalRead} bytes of {totalBytes.Value}.");
            }

            // Report final progress 100%
            double finalElapsed = stopwatch.Elapsed.TotalSeconds;
            double finalSpeed = finalElapsed > 0 ? (totalRead / 1024.0) / finalElapsed : 0;
            // A final report at 100% is sent even if the last throttled report showed less.
            progress?.Report(new DownloadProgressArgs
            {
                BytesDownloaded = totalRead,
                TotalBytes = totalBytes,
                ProgressPercent = 100.0,
                SpeedKbps = finalSpeed
            });
        }
    }
}
