/*
 * Checks for a newer version at start-up and, if the user agrees, downloads the installer to the
 * temp folder while showing progress, then launches it and closes the app. UpdateService does both
 * the check and the download, and its result picks the path: failed check, no update, user
 * declines, download error, or install. Each failure is logged at the "INFO" level, and only a
 * download failure is also shown to the user.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Path = System.IO.Path;

namespace FLEXConvertor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs once from Loaded without being awaited; a failed check is only logged so that an
        /// unreachable server never disturbs start-up.
        /// </summary>
        private async Task CheckForUpdatesOnStartupAsync()
        {
            try
            {
                var updateService = new UpdateService();
                var result = await updateService.CheckForUpdatesAsync();
                if (!result.Success)
                {
                    logger.Log($"Update check failed: {result.ErrorMessage}", "INFO");
                    return;
                }
                if (!result.IsUpdateAvailable)
                {
                    logger.Log($"No update available (current {result.CurrentVersion}, latest {result.LatestVersion})", "INFO");
                    return;
                }

                var answer = ShowCustomMessageBox(
                    $"A new version is available.\n\nInstalled version: {result.CurrentVersion}\nLatest version: {result.LatestVersion}\n\nDownload and install it now?",
                    "Update Available", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Both Yes and OK count as consent; any other result ends the method here without
                // downloading anything.
                if (answer != MessageBoxResult.Yes && answer != MessageBoxResult.OK) return;

                // A fixed file name in the user's temp folder means every update run targets the
                // same path.
                string installerPath = Path.Combine(Path.GetTempPath(), "FLEXConvertor_Setup.exe");
                // Created here on the UI thread, so each report is posted back to it.
                var progress = new Progress<DownloadProgressArgs>(p =>
                {
                    UpdateProgressBar(p.ProgressPercent);
                    // F0 rounds both figures to whole numbers, so 42.6 percent at 511.7 KB/s shows
                    // as "Downloading update: 43% (512 KB/s)".
                    UpdateStatus($"Downloading update: {p.ProgressPercent:F0}% ({p.SpeedKbps:F0} KB/s)");
                });

                try
                {
                    // CancellationToken.None means this download cannot be cancelled from here.
                    await updateService.DownloadInstallerAsync(installerPath, progress, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    logger.Log($"Update download error: {ex}", "INFO");
                    // The progress bar and status are reset before the error box appears, so the
                    // window does not keep showing a partial percentage.
                    ResetProgressBar();
                    UpdateStatus("Ready");
                    ShowCustomMessageBox($"The update could not be downloaded:\n{ex.Message}", "Update Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The installer replaces the running files, so the app closes once it has started.
                Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
                // Shutdown follows Process.Start straight away and does not wait for the installer
                // to finish.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // This outer catch also covers the prompt and Process.Start, so no exception
                // leaves the method.
                logger.Log($"CheckForUpdatesOnStartupAsync error: {ex}", "INFO");
            }
        }
    }
}
