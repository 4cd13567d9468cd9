/*
 * Runs ffmpeg for conversions, waveforms and thumbnails, and turns ffmpeg's stderr into progress
 * shown in the window. The same class also handles session save and open, keyboard shortcuts and
 * shuffling the media list. RunFFmpegWithProgressAsync starts the process and converts each
 * progress line into a percentage with ParseProgressPercent. It maps that percentage into a phase
 * range of the progress bar and reports it through UpdateDetailedStatus, while a dispatcher timer
 * and a background ticker keep the status moving when output stalls. ffmpeg launches here find the
 * executable through ResolveToolPath. Sessions are stored as indented JSON under the user's
 * Documents folder, and opening one rebuilds mediaFiles and mediaRows together while
 * _suppressSelectionEvent is raised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ImageMagick;

namespace FLEXConvertor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs one ffmpeg job and completes when the process exits. It throws
        /// OperationCanceledException when the token fires, and throws an exception carrying up to
        /// the last 30 stderr lines when the exit code is non-zero. Progress is scaled into the
        /// phaseStart..phaseEnd slice of the bar, so one job can fill only part of a multi-pass
        /// bar. The reference length comes from totalDuration when it is positive, otherwise from
        /// the trim settings on mf.
        /// </summary>
        private async Task RunFFmpegWithProgressAsync(string args, CancellationToken token, MediaFile mf, int phaseStart = 0, int phaseEnd = 100, string processingLabel = "Converting", System.TimeSpan? totalDuration = null)
        {
            // RunContinuationsAsynchronously keeps the code after "await tcs.Task" from running
            // inline on the Exited event thread or inside the cancellation callback that completes
            // the source.
            var tcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Written only from the stderr handler and read only after the process has exited,
            // when the error message is built.
            var recentErrors = new List<string>();
            Exception? ffmpegException = null;

            // Stays zero when neither totalDuration nor mf gives a length, and
            // ParseProgressPercent then returns -1 for every line, so only the timers move the
            // status.
            TimeSpan effectiveOut = TimeSpan.Zero;
            if (totalDuration.HasValue && totalDuration.Value > TimeSpan.Zero)
            {
                effectiveOut = totalDuration.Value;
            }
            else if (mf != null)
            {
                if (mf.IsReverseTrim)
                {
                    // A reverse trim removes the Start..End span and keeps the rest. For example,
                    // with a 10:00 file, start 2:00 and end 5:00, 3:00 is cut and 7:00 is the
                    // expected output length.
                    effectiveOut = mf.Duration - (mf.EndTime - mf.StartTime);
                }
                else
                {
                    // An EndTime of zero means no end was set, so the whole Duration is used and
                    // StartTime is ignored.
                    effectiveOut = mf.EndTime > TimeSpan.Zero ? mf.EndTime - mf.StartTime : mf.Duration;
                }
            }

            // Holds a mapped bar value, not a raw ffmpeg percent. The stderr handler and the slow
            // ticker both raise it, and it only moves upward.
            int lastPercent = phaseStart;
            // Reset only when real ffmpeg progress advances the bar; the slow ticker measures its
            // 5-second stall window from here.
            DateTime lastRealUpdate = DateTime.Now;

            // Log full execution details
            string toolExe = ResolveToolPath("ffmpeg");
            // Logs the full command line before launch, so a failed run can be reproduced from the
            // log.
            LogEngine($"Starting FFmpeg. Executable: {toolExe}, Args: {args}");

            // Only stderr is redirected, because ffmpeg writes its progress and error lines there.
            var startInfo = new ProcessStartInfo(toolExe, args)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            // Disposed when the method returns, after the exit, cancellation and error paths below
            // have finished with it.
            using var process = new Process { StartInfo = startInfo };

            DateTime processStartTime = DateTime.Now;
            // A DispatcherTimer raises Tick on the dispatcher of the thread that creates it. It
            // gives a once-a-second elapsed-time refresh independent of ffmpeg output.
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            // Shows the elapsed time only while mf is still "Processing". It writes no percentage,
            // so it never competes with the bar value.
            timer.Tick += (s, e) =>
            {
                try
                {
                    TimeSpan elapsed = DateTime.Now - processStartTime;

                    if (mf != null && mf.Status == "Processing")
                    {
                        string timeStr = $"{elapsed:hh\\:mm\\:ss}";
                        // CurrentFileIndex is treated as zero-based, and the Min keeps the display
                        // from passing the total. For example, with index 4 of 5 it shows 5/5, and
                        // with index 5 of 5 it still shows 5/5.
                        int fileIdx = Math.Min(App.CurrentFileIndex + 1, App.TotalSelectedFiles);
                        UpdateStatus($"{processingLabel} - {timeStr} - {fileIdx}/{App.TotalSelectedFiles}   {mf.FileName}", mf.MediaFileId, null);
                    }
                }
                catch (Exception ex)
                {
                    // Tick failures are only logged, so a status glitch cannot stop the timer or
                    // the conversion.
                    logger.Log($"Timer tick error: {ex.Message}", "INFO");
                }
            };

            try
            {
                // Required for the Exited event below to fire; without it tcs would never complete
                // on a normal exit.
                process.EnableRaisingEvents = true;

                // Runs on a thread-pool thread for each stderr line; a null Data marks the end of
                // the stream.
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (string.IsNullOrWhiteSpace(e.Data))
                        return;

                    string line = e.Data.Trim();

                    // Keep recent FFmpeg error lines for a useful exception if exit code != 0
                    recentErrors.Add(line);
                    // Keeps a sliding window of the newest 30 lines, so the failure message stays
                    // short on long runs.
                    if (recentErrors.Count > 30)
                        recentErrors.RemoveAt(0);

                    // ffmpeg's own speed figure, e.g. "speed=2.5x", shown beside the progress.
                    var speedMatch = Regex.Match(line, @"speed=\s*([\d.]+)x");
                    // InvariantCulture parses "2.5" with a dot whatever the user's locale, and the
                    // speed is kept on mf for the detailed status line.
                    if (mf != null && speedMatch.Success && double.TryParse(speedMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double speed))
                        mf.BatchSpeedFactor = speed;

                    // The untrimmed e.Data is passed here, while the trimmed copy is what is
                    // stored in recentErrors.
                    int rawPercent = ParseProgressPercent(e.Data, effectiveOut);
                    DateTime currentTime = DateTime.Now;

                    TimeSpan elapsed = currentTime - processStartTime;
                    string timeStr = $"{elapsed:hh\\:mm\\:ss}";
                    int fileIdx = Math.Min(App.CurrentFileIndex + 1, App.TotalSelectedFiles);

                    // rawPercent is -1 for non-progress lines, so those lines always fall through
                    // to the time-only update below. lastPercent holds a mapped value, so only the
                    // mapped one below is compared with it.
                    if (rawPercent >= 0)
                    {
                        // Scales into the phase slice. With phaseStart 20, phaseEnd 60 and
                        // rawPercent 50, the result is 20 + (int)(0.5 * 40) = 40.
                        double phasePercent = rawPercent / 100.0;
                        int mappedProgress = phaseStart + (int)(phasePercent * (phaseEnd - phaseStart));

                        // Drops repeats and any value at or below what the slow ticker has already
                        // shown, so the bar never moves backward.
                        if (mappedProgress > lastPercent)
                        {
                            lastPercent = mappedProgress;
                            lastRealUpdate = currentTime;

                            // Estimates the remaining time linearly from the elapsed time. For
                            // example, at 25% after 20 s, 20 * 75 / 25 = 60 s are left. At 0% no
                            // estimate is made, which avoids dividing by zero.
                            TimeSpan? remaining = rawPercent > 0 
                                ? (elapsed * (100 - rawPercent) / rawPercent) 
                                : null;

                            // Runs on ffmpeg's output thread, so the bar is set through the
                            // dispatcher, as the slow ticker below does.
                            Dispatcher.BeginInvoke(new Action(() => UpdateDetailedStatus(
                                mappedProgress,
                                fileIdx,
                                App.TotalSelectedFiles,
                                mf?.FileName ?? processingLabel,
                                elapsed,
                                remaining,
                                mf?.BatchSpeedFactor
                            )));
                        }
                    }
                    else
                    {
                        // Update time even if progress hasn't increased yet
                        if (mf != null && mf.Status == "Processing")
                        {
                            UpdateStatus($"{processingLabel} - {timeStr} - {fileIdx}/{App.TotalSelectedFiles}   {mf.FileName}", mf.MediaFileId, null);
                        }
                    }
                };

                // Completes tcs with the exit code; TrySetResult does nothing if cancellation has
                // already completed it.
                process.Exited += (sender, e) =>
                {
                    try
                    {
                        tcs.TrySetResult(process.ExitCode);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                };

                // Both handlers are attached before Start, so no early output line and no fast
                // exit is missed.
                process.Start();
                LogEngine($"FFmpeg started. Process ID (PID): {process.Id}");
                // The timer starts only after the process has launched, so a failing Start never
                // leaves a timer running; the finally below stops it on every path.
                timer.Start();

                // Starts the asynchronous stderr reads that feed ErrorDataReceived; it has to
                // follow Start.
                process.BeginErrorReadLine();

                // Background ticker: advances progress every second while FFmpeg output stalls
                var slowTimer = Task.Run(async () =>
                {
                    try
                    {
                        // Ends when the job is cancelled or the process has exited.
                        while (!token.IsCancellationRequested && !tcs.Task.IsCompleted)
                        {
                            // Task.Delay throws on cancellation, and the empty catch below turns
                            // that into a quiet end of the loop.
                            await Task.Delay(1000, token);

                            if (!token.IsCancellationRequested && !tcs.Task.IsCompleted)
                            {
                                TimeSpan elapsed = DateTime.Now - processStartTime;
                                var timeSinceLastUpdate = DateTime.Now - lastRealUpdate;

                                // Simulated progress begins only after 5 seconds without a real
                                // bar advance, so normal output is never overridden.
                                if (timeSinceLastUpdate.TotalSeconds >= 5.0)
                                {
                                    // Capped at 5 points. Elapsed/30 reaches the 0.05 cap after
                                    // 1.5 s, so in practice each stalled tick adds 1 + 5 = 6.
                                    int timeProgress = (int)(Math.Min(elapsed.TotalSeconds / 30.0, 0.05) * 100);
                                    // Held at phaseEnd - 1, so simulated progress never shows the
                                    // phase as finished. For example, with lastPercent 57 and
                                    // phaseEnd 60, the value becomes Min(63, 59) = 59, and it then
                                    // stops climbing.
                                    int simulatedPercent = Math.Min(lastPercent + 1 + timeProgress, phaseEnd - 1);
                                    
                                    if (simulatedPercent > lastPercent)
                                    {
                                        lastPercent = simulatedPercent;

                                        string timeStr = $"{elapsed:hh\\:mm\\:ss}";
                                        int fileIdx = Math.Min(App.CurrentFileIndex + 1, App.TotalSelectedFiles);

                                        // The "(slow)" suffix marks the value as time-based, not
                                        // reported by ffmpeg.
                                        string statusText = mf != null
                                            ? $"{processingLabel} {simulatedPercent}% - {timeStr} - {fileIdx}/{App.TotalSelectedFiles}   {mf.FileName} (slow)"
                                            : $"{processingLabel} {simulatedPercent}% - {timeStr} - {fileIdx}/{App.TotalSelectedFiles} (slow)";

                                        // This runs on a thread-pool thread, so the status and bar
                                        // are set through the dispatcher.
                                        Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            UpdateStatus(statusText, mf?.MediaFileId, null);
                                            progressBar.Value = simulatedPercent;
                                        }));
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }, token);

                // The registration kills the process and cancels tcs when the token fires. Leaving
                // the using block unregisters it, so a later cancellation cannot touch the
                // disposed process.
                using (token.Register(() =>
                {
                    try
                    {
                        if (process != null && !process.HasExited)
                        {
                            logger.Log("Cancellation triggered! Force terminating FFmpeg process...", "INFO");
                            // Kill(true) ends the whole process tree, not just the ffmpeg process.
                            process.Kill(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Log($"Failed to kill FFmpeg process: {ex.Message}", "INFO");
                    }

                    // Runs even if Kill failed, so the awaiting code always wakes up on
                    // cancellation.
                    tcs.TrySetCanceled();
                }))
                {
                    int exitCode;
                    try
                    {
                        // Waits for either the exit code set by Exited or the cancellation set by
                        // the registration above.
                        exitCode = await tcs.Task;
                        // Covers the race where ffmpeg exits on its own just as the token fires.
                        // After a clean exit, the parameterless WaitForExit also waits for the
                        // asynchronous stderr handlers to drain, so recentErrors is complete
                        // before it is read.
                        token.ThrowIfCancellationRequested();
                        
                        // Ensure streams are cleanly consumed and synchronized
                        try { process.WaitForExit(); } catch { }
                    }
                    catch (OperationCanceledException)
                    {
                        try
                        {
                            if (!process.HasExited)
                            {
                                // Waits for the killed process on a pool thread, so the caller's
                                // thread is not blocked. The rethrow then happens only after the
                                // process is gone.
                                await Task.Run(() =>
                                {
                                    process.WaitForExit();
                                    return true;
                                });
                            }
                        }
                        catch { }
                        // The cancellation keeps propagating to the caller, and the outer finally
                        // still stops the timer.
                        throw;
                    }

                    LogEngine($"FFmpeg process exited. Exit Code: {exitCode}");

                    // A non-zero exit is turned into an exception whose message is the collected
                    // stderr tail, or a fixed note when nothing was captured.
                    if (exitCode != 0)
                    {
                        string errorText = recentErrors.Count > 0
                            ? string.Join(Environment.NewLine, recentErrors)
                            : "No FFmpeg error details were reported.";

                        // Stored rather than thrown here, so the ticker below is awaited before
                        // the method leaves.
                        ffmpegException = new Exception($"FFmpeg failed with exit code {exitCode}.{Environment.NewLine}{errorText}");
                    }
                }

                // Clean up slow ticker timer
                try { await slowTimer; } catch { }

                // The ticker is awaited first, with its errors ignored, so no background loop is
                // left writing to the bar after a failure is reported.
                if (ffmpegException != null)
                    throw ffmpegException;
            }
            finally
            {
                // Runs on success, failure and cancellation, so the once-a-second status refresh
                // never outlives the job.
                timer.Stop();
            }
        }

        /// <summary>
        /// Returns 0..100 for a line that matches _ffmpegProgressRegex, or -1 when there is no
        /// match or total is not positive. Groups 1 to 3 are read as hours, minutes and seconds,
        /// and group 4, when present, as the fraction of a second.
        /// </summary>
        private int ParseProgressPercent(string line, TimeSpan total)
        {
            var match = _ffmpegProgressRegex.Match(line);
            // Without a known length there is nothing to measure against.
            if (!match.Success || total <= TimeSpan.Zero)
                return -1; // Not a progress line

            int hours = int.Parse(match.Groups[1].Value);
            int minutes = int.Parse(match.Groups[2].Value);
            int seconds = int.Parse(match.Groups[3].Value);
            // The fraction is padded to milliseconds, so "5" becomes 500 ms and "12" becomes 120
            // ms.
            int ms = match.Groups[4].Success ? int.Parse(match.Groups[4].Value.PadRight(3, '0')) : 0;
            TimeSpan elapsed = new TimeSpan(0, hours, minutes, seconds, ms);

            // Clamped at 100 when ffmpeg's time passes the expected length. For example,
            // 00:00:30.50 against a 60 s total gives 30.5 / 60 = 0.508, which becomes 50.
            int percent = (int)(Math.Min(elapsed.TotalSeconds / total.TotalSeconds, 1.0) * 100);
            return percent;
        }

        /// <summary>
        /// Shows the cancel button and progress bar while busy. When not busy it hides the cancel
        /// button and hands the bar to ResetProgressBar.
        /// </summary>
        private void ToggleUIForEncoding(bool busy)
        {
            try
            {
                btnCancel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
                if (busy)
                {
                    progressBar.Visibility = Visibility.Visible;
                }
                else
                {
                    ResetProgressBar();
                }
            }
            catch (Exception ex)
            {
                // UI errors here are only logged, so toggling never interrupts the encoding flow.
                logger.Log($"ToggleUIForEncoding error: {ex}", "INFO");
            }
        }
        /// <summary>
        /// Builds a line such as "Progress: 40% | Speed: 2.5x | Remaining: 00:01:00 | name.mp4:
        /// File 2/5". The speed and remaining parts are left out when their values are null. It
        /// sets progressBar directly, so callers off the UI thread dispatch to it.
        /// </summary>
        private void UpdateDetailedStatus(int progress, int currentFile, int totalFiles,
            string fileName, TimeSpan elapsedTime, TimeSpan? estimatedRemaining = null, double? speedFactor = null)
        {
            try
            {
                // Shortens the name to its first 30 and last 10 characters around "...", keeping
                // the extension.
                string fileDetails = FormatFileNameForDisplay(fileName, 30, 10);
                string statusText = $"Progress: {progress}% | ";
                
                if (speedFactor.HasValue)
                {
                    // F1 shows one decimal place, for example 2.46 becomes "2.5x".
                    statusText += $"Speed: {speedFactor.Value:F1}x | ";
                }
                
                if (estimatedRemaining.HasValue)
                {
                    // This custom format shows hours, minutes and seconds only, so any whole days
                    // in the estimate do not appear.
                    statusText += $"Remaining: {estimatedRemaining.Value:hh\\:mm\\:ss} | ";
                }
                
                statusText += $"{fileDetails}:  File {currentFile}/{totalFiles}";

                UpdateStatus(statusText);
                progressBar.Value = progress;
                progressBar.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                logger.Log($"UpdateDetailedStatus error: {ex}", "INFO");
            }
        }

        /// <summary>
        /// Keeps the start and end of a long name and the full extension. With 30 and 10, a name of
        /// 43 characters or less is returned unchanged. A longer one becomes its first 30 stem
        /// characters, "...", its last 10 stem characters and the extension.
        /// </summary>
        private string FormatFileNameForDisplay(string fileName, int maxFirstPart, int lastPart)
        {
            try
            {
                if (fileName.Length <= maxFirstPart + lastPart + 3) // +3 for "..."
                    return fileName;

                string nameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(fileName);
                string extension = System.IO.Path.GetExtension(fileName);

                // This handles a long extension on a short stem. When the stem alone fits in 40
                // characters, the full name is returned even though it exceeded 43.
                if (nameWithoutExtension.Length <= maxFirstPart + lastPart)
                    return fileName;

                string firstPart = nameWithoutExtension.Substring(0, maxFirstPart);
                string lastPartName = nameWithoutExtension.Substring(nameWithoutExtension.Length - lastPart);

                return $"{firstPart}...{lastPartName}{extension}";
            }
            catch
            {
                // If anything above throws, the name is cut to 47 characters plus "...", for 50 in
                // all.
                return fileName.Length > 50 ? fileName.Substring(0, 47) + "..." : fileName;
            }
        }

        /// <summary>
        /// Maps a format label to an output extension. The match is case-sensitive, "JPG" and
        /// "JPEG" both give ".jpg", "PNG Sequence" gives ".png", and any other label gives ".mp4".
        /// </summary>
        private string GetFileExtension(string format)
        {
            return format switch
            {
                "MP4" => ".mp4",
                "MKV" => ".mkv",
                "AVI" => ".avi",
                "MOV" => ".mov",
                "FLV" => ".flv",
                "WEBM" => ".webm",
                "GIF" => ".gif",
                "MP3" => ".mp3",
                "WAV" => ".wav",
                "AAC" => ".aac",
                "OGG" => ".ogg",
                "FLAC" => ".flac",
                "WMA" => ".wma",
                "M4A" => ".m4a",
                "JPG" => ".jpg",
                "JPEG" => ".jpg",
                "PNG" => ".png",
                "PNG Sequence" => ".png",
                "BMP" => ".bmp",
                "TIFF" => ".tiff",
                "WEBP" => ".webp",
                _ => ".mp4"
            };
        }

        /// <summary>
        /// Classifies an input file by extension after lower-casing it, so ".MP4" and ".mp4" match
        /// alike. It accepts more input types than GetFileExtension produces, ".gif" counts as
        /// Video, and anything unlisted returns "Unknown".
        /// </summary>
        private string GetMediaType(string extension)
        {
            switch (extension.ToLower())
            {
                case ".mp4":
                case ".mkv":
                case ".avi":
                case ".mov":
                case ".flv":
                case ".webm":
                case ".gif":
                case ".hevc":
                case ".wmv":
                case ".mts":
                case ".m2ts":
                case ".m4v":
                case ".3gp":
                case ".mpeg":
                case ".mpg":
                    return "Video";
                case ".mp3":
                case ".wav":
                case ".aac":
                case ".ogg":
                case ".flac":
                case ".wma":
                case ".m4a":
                case ".m4b":
                case ".aiff":
                case ".opus":
                case ".ape":
                    return "Audio";
                case ".jpg":
                case ".jpeg":
                case ".png":
                case ".bmp":
                case ".tiff":
                case ".webp":
                case ".ico":
                case ".heic":
                    return "Image";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Renders a 3000x200 white waveform PNG into the temp folder and stores its path on
        /// mediaFile. A video without an audio track is skipped. If ffmpeg produces no file,
        /// WaveformPath keeps its old value, and all errors are only logged.
        /// </summary>
        private async Task GenerateBeatWaveform(MediaFile mediaFile)
        {
            try
            {
                // The audio-track probe runs only for Video, so every other media type goes
                // straight to the ffmpeg attempt.
                bool videoWithoutAudio = mediaFile.MediaType == "Video" && !await HasAudioTrackAsync(mediaFile.FilePath);
                if (!videoWithoutAudio)
                {
                    // A new Guid in each name keeps concurrent or repeated runs from sharing one
                    // output file.
                    string waveformPath = Path.Combine(Path.GetTempPath(), $"wf_{Guid.NewGuid()}.png");
                    string ffmpeg = ResolveToolPath("ffmpeg");
                    // "-vn" before "-i" drops the input's video stream. The filter mixes down to
                    // mono, applies compand to even out loud and quiet parts, and draws one still
                    // picture.
                    string wfArgs = $"-vn -i \"{mediaFile.FilePath}\" -filter_complex \"aformat=channel_layouts=mono,compand,showwavespic=s=3000x200:colors=white\" -frames:v 1 \"{waveformPath}\" -y";
                    using (var process = Process.Start(new ProcessStartInfo
                    {
                        FileName = ffmpeg,
                        Arguments = wfArgs,
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    })!)
                    {
                        // stderr is read to the end before waiting, so a full pipe cannot stall
                        // ffmpeg while this method waits for it to exit.
                        string err = await process.StandardError.ReadToEndAsync();
                        await process.WaitForExitAsync();
                        if (process.ExitCode != 0 && !string.IsNullOrEmpty(err))
                        {
                            logger.Log($"Waveform generation error: {err}", "INFO");
                        }
                    }

                    // Success is judged by the file existing, not by the exit code.
                    if (File.Exists(waveformPath))
                    {
                        mediaFile.WaveformPath = waveformPath;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Log($"GenerateBeatWaveform error: {ex}", "INFO");
            }
        }

        /// <summary>
        /// Fills the thumbnail for one list row and stops at the first method that produces one.
        /// The Windows Shell thumbnail is tried first, then a per-type fallback: ImageMagick for
        /// images, an ffmpeg waveform for audio, and ffmpeg frame grabs for video. Each success
        /// refreshes the matching row through the dispatcher, and failures are logged and leave the
        /// row as it was.
        /// </summary>
        private async Task GenerateThumbnailAsync(MediaFile mediaFile)
        {
            try
            {
                // Try to extract the thumbnail using the Windows Shell first
                try
                {
                    // The Shell result is kept in memory as CachedThumbnail, while the fallbacks
                    // below write files and set ThumbnailPath.
                    var shellThumb = GetShellThumbnail(mediaFile.FilePath, 96, 80);
                    if (shellThumb != null)
                    {
                        mediaFile.CachedThumbnail = shellThumb;
                        // The row is looked up by reference to mediaFile, so a row removed in the
                        // meantime is simply not found and nothing is refreshed.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var row = mediaRows.FirstOrDefault(r => r.MediaFile == mediaFile);
                            row?.NotifyAllPropertiesChanged();
                        }));
                        return;
                    }
                }
                catch (Exception shellEx)
                {
                    logger.Log($"Shell thumbnail extraction failed for {mediaFile.FileName}: {shellEx.Message}", "INFO");
                }

                // All fallback thumbnails share one app subfolder of the temp directory, created
                // on first use.
                string tempDir = Path.Combine(Path.GetTempPath(), "FLEXConvertor");
                if (!Directory.Exists(tempDir))
                {
                    Directory.CreateDirectory(tempDir);
                }

                string thumbPath = Path.Combine(tempDir, $"thumb_{Guid.NewGuid()}.jpg");

                if (mediaFile.MediaType == "Image")
                {
                    // Decoding and resizing happen on a pool thread, so a large image does not
                    // block the caller.
                    await Task.Run(() =>
                    {
                        using (var image = new ImageMagick.MagickImage(mediaFile.FilePath))
                        {
                            // Resize to height = 80px, preserve aspect ratio
                            image.Resize(0, 80);
                            image.Write(thumbPath);
                        }
                    });
                    mediaFile.ThumbnailPath = thumbPath;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var row = mediaRows.FirstOrDefault(r => r.MediaFile == mediaFile);
                        row?.NotifyAllPropertiesChanged();
                    }));
                }
                else if (mediaFile.MediaType == "Audio")
                {
                    // The waveform is written as PNG, so the ".jpg" name is swapped for ".png"
                    // here.
                    string thumbPathPng = Path.ChangeExtension(thumbPath, ".png");
                    string ffmpegPath = ResolveToolPath("ffmpeg");
                    // Draws a 128x96 white mono waveform as a single frame; stderr is not
                    // redirected, so nothing is read back.
                    string arguments = $"-y -i \"{mediaFile.FilePath}\" -filter_complex \"aformat=channel_layouts=mono,showwavespic=s=128x96:colors=white\" -vframes 1 \"{thumbPathPng}\"";
                    var startInfo = new ProcessStartInfo(ffmpegPath, arguments)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var proc = Process.Start(startInfo))
                    {
                        if (proc != null)
                        {
                            await proc.WaitForExitAsync();
                        }
                    }

                    if (File.Exists(thumbPathPng))
                    {
                        mediaFile.ThumbnailPath = thumbPathPng;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var row = mediaRows.FirstOrDefault(r => r.MediaFile == mediaFile);
                            row?.NotifyAllPropertiesChanged();
                        }));
                    }
                }
                else if (mediaFile.MediaType == "Video")
                {
                    string ffmpegPath = ResolveToolPath("ffmpeg");
                    // Grabs a frame from the middle of the clip. With a 25 s Duration it seeks to
                    // 12.5, written as "12.50". When Duration is zero or unknown, 0.2 s is used.
                    double middleSeconds = mediaFile.Duration.TotalSeconds / 2.0;
                    if (middleSeconds <= 0) middleSeconds = 0.2;
                    // InvariantCulture keeps the decimal point a dot, which ffmpeg expects
                    // whatever the user's locale.
                    string ssStr = middleSeconds.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

                    // "-ss" before "-i" seeks the input before decoding, which is fast on long
                    // files. "scale=-1:80" sets the height to 80 and keeps the aspect ratio.
                    string arguments = $"-y -ss {ssStr} -i \"{mediaFile.FilePath}\" -vframes 1 -vf scale=-1:80 \"{thumbPath}\"";
                    var startInfo = new ProcessStartInfo(ffmpegPath, arguments)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var proc = Process.Start(startInfo))
                    {
                        if (proc != null)
                        {
                            await proc.WaitForExitAsync();
                        }
                    }

                    // The first attempt produced no file. Here "-ss" comes after "-i", so ffmpeg
                    // decodes from the start and discards frames up to 0.2 s, which can succeed
                    // where input seeking failed.
                    if (!File.Exists(thumbPath))
                    {
                        // Fallback at 0.2 seconds
                        string fallbackArgs = $"-y -i \"{mediaFile.FilePath}\" -ss 0.2 -vframes 1 -vf scale=-1:80 \"{thumbPath}\"";
                        var fallbackStartInfo = new ProcessStartInfo(ffmpegPath, fallbackArgs)
                        {
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };

                        using (var proc = Process.Start(fallbackStartInfo))
                        {
                            if (proc != null)
                            {
                                await proc.WaitForExitAsync();
                            }
                        }
                    }

                    // The last attempt takes the very first frame, for clips shorter than 0.2 s or
                    // ones where both seeks failed.
                    if (!File.Exists(thumbPath))
                    {
                        // Fallback at 0 seconds
                        string zeroArgs = $"-y -i \"{mediaFile.FilePath}\" -ss 0 -vframes 1 -vf scale=-1:80 \"{thumbPath}\"";
                        var zeroStartInfo = new ProcessStartInfo(ffmpegPath, zeroArgs)
                        {
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };

                        using (var proc = Process.Start(zeroStartInfo))
                        {
                            if (proc != null)
                            {
                                await proc.WaitForExitAsync();
                            }
                        }
                    }

                    // ThumbnailPath is set only when one of the three attempts wrote the file.
                    if (File.Exists(thumbPath))
                    {
                        mediaFile.ThumbnailPath = thumbPath;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var row = mediaRows.FirstOrDefault(r => r.MediaFile == mediaFile);
                            row?.NotifyAllPropertiesChanged();
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Log($"GenerateThumbnailAsync error: {ex.Message}", "INFO");
            }
        }

        /// <summary>
        /// Finds an ffmpeg-style tool beside the application. It adds ".exe" on Windows, then
        /// checks the base directory, its parent and its grandparent, in that order. When none has
        /// the file, or any check throws, the bare toolName is returned, and Process.Start resolves
        /// it.
        /// </summary>
        public static string ResolveToolPath(string toolName)
        {
            string exeName = toolName;
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) && !exeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                exeName += ".exe";
            }

            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;

                // 1. Check the base directory
                string localPath = Path.Combine(baseDir, exeName);
                if (File.Exists(localPath))
                {
                    return localPath;
                }

                // 2. Check the parent directory
                string? parentDir = Path.GetDirectoryName(baseDir.TrimEnd(Path.DirectorySeparatorChar));
                if (!string.IsNullOrEmpty(parentDir))
                {
                    localPath = Path.Combine(parentDir, exeName);
                    if (File.Exists(localPath))
                    {
                        return localPath;
                    }

                    // 3. Check the grandparent directory
                    string? grandparentDir = Path.GetDirectoryName(parentDir);
                    if (!string.IsNullOrEmpty(grandparentDir))
                    {
                        localPath = Path.Combine(grandparentDir, exeName);
                        if (File.Exists(localPath))
                        {
                            return localPath;
                        }
                    }
                }
            }
            catch
            {
            }

            // The original name is returned, not exeName, so the lookup is left to the system.
            return toolName;
        }

        /// <summary>
        /// Handles shortcuts in the tunnelling phase, before the focused control sees the key, so
        /// Ctrl+A selects media even when focus is on another control. The exact-equality test
        /// means Ctrl+Shift or Ctrl+Alt combinations do not match.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.S)
                {
                    logger.LogUserAction("Shortcut Key Pressed", "Ctrl + S (Save Session)");
                    SaveSessionFlow();
                    // Marking the event handled stops it from reaching the focused control, which
                    // could otherwise apply its own Ctrl+S, Ctrl+O or Ctrl+A.
                    e.Handled = true;
                }
                else if (e.Key == Key.O)
                {
                    logger.LogUserAction("Shortcut Key Pressed", "Ctrl + O (Open Session)");
                    OpenSessionFlow();
                    e.Handled = true;
                }
                else if (e.Key == Key.A)
                {
                    logger.LogUserAction("Shortcut Key Pressed", "Ctrl + A (Select All Media)");
                    listViewMedia.SelectAll();
                    UpdateUIState();
                    // The count is read after SelectAll, so it reflects the rows now selected.
                    UpdateStatus($"Selected all {listViewMedia.SelectedItems.Count} items");
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Shows a fixed help text; the keys listed for other windows are handled outside this
        /// class.
        /// </summary>
        private void btnShortcutKeys_Click(object sender, RoutedEventArgs e)
        {
            logger.LogUserAction("Button Clicked", "Shortcut Keys clicked");
            string shortcutMessage = 
                "List of Shortcut Keys:\n\n" +
                "Main Window:\n" +
                "• Ctrl + S : Save current session\n" +
                "• Ctrl + O : Open saved session\n" +
                "• Ctrl + A : Select all media items\n" +
                "• Delete : Remove selected media items\n" +
                "• Double Click : Open in Trim / Crop mode\n\n" +
                "Trim / Crop Window:\n" +
                "• Space : Play / Pause video playback\n" +
                "• I : Set trim start point at current frame\n" +
                "• O : Set trim end point at current frame\n\n" +
                "Timeline Controls:\n" +
                "• Left / Right Arrow : Seek 1 second backward / forward\n" +
                "• Shift + Left / Right Arrow : Seek 10 seconds backward / forward\n" +
                "• Ctrl + Shift + Left / Right Arrow : Seek 1 minute backward / forward\n" +
                "• Mouse Wheel : Scrub 1 second backward / forward\n" +
                "• Shift + Mouse Wheel : Scrub 10 seconds backward / forward\n" +
                "• Ctrl + Mouse Wheel : Zoom timeline in / out";

            ShowCustomMessageBox(shortcutMessage, "Shortcut Keys", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Delete reuses the Remove button's handler; the key event can be passed as its
        /// RoutedEventArgs.
        /// </summary>
        private void listViewMedia_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                btnRemove_Click(sender, e);
                e.Handled = true;
            }
        }

        private void btnSaveSession_Click(object sender, RoutedEventArgs e)
        {
            logger.LogUserAction("Button Clicked", "Save Session clicked");
            SaveSessionFlow();
        }

        private void btnOpenSession_Click(object sender, RoutedEventArgs e)
        {
            logger.LogUserAction("Button Clicked", "Open Session clicked");
            OpenSessionFlow();
        }

        /// <summary>
        /// Writes the current list and output folder as indented JSON to
        /// Documents\FLEXConvertor\Sessions\&lt;name&gt;.json. With an active session the user can
        /// overwrite it, save under a new name, or cancel. Without one, a new name is always asked
        /// for. Errors are shown and logged.
        /// </summary>
        private void SaveSessionFlow()
        {
            try
            {
                string documentsDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                string sessionsDir = Path.Combine(documentsDir, "FLEXConvertor", "Sessions");
                if (!Directory.Exists(sessionsDir))
                {
                    Directory.CreateDirectory(sessionsDir);
                }

                // With an active session, any answer other than Cancel or No falls through and
                // overwrites the existing file.
                if (!string.IsNullOrEmpty(currentSessionName))
                {
                    var result = ShowCustomMessageBox(
                        $"Do you want to overwrite the current session '{currentSessionName}'?\n\nSelect 'Yes' to Overwrite.\nSelect 'No' to save as a new session.\nSelect 'Cancel' to abort.",
                        "Save Session",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);

                    if (result == MessageBoxResult.Cancel)
                    {
                        return;
                    }
                    else if (result == MessageBoxResult.No)
                    {
                        // Save as New Session
                        string? saveAsName = null;
                        // Repeats until a name that is not already on disk is entered, or the
                        // dialog is dismissed, which abandons the save.
                        while (true)
                        {
                            var dialog = new SessionNameDialog("");
                            dialog.Owner = this;
                            if (dialog.ShowDialog() == true)
                            {
                                string newName = dialog.SessionName;
                                string newPath = Path.Combine(sessionsDir, newName + ".json");
                                if (File.Exists(newPath))
                                {
                                    ShowCustomMessageBox($"A session with this name already exists. Please enter a different name.", "Name Conflict", MessageBoxButton.OK, MessageBoxImage.Warning);
                                }
                                else
                                {
                                    saveAsName = newName;
                                    break;
                                }
                            }
                            else
                            {
                                return;
                            }
                        }
                        currentSessionName = saveAsName;
                        // The log is reset only when a new session name is chosen, so an overwrite
                        // keeps the current log.
                        logger.ResetLog();
                        logger.LogUserAction("Session Saved As New", $"Saved new session '{currentSessionName}'");
                    }
                }
                else
                {
                    // No active session -> ask for name
                    string? saveAsName = null;
                    while (true)
                    {
                        var dialog = new SessionNameDialog("");
                        dialog.Owner = this;
                        if (dialog.ShowDialog() == true)
                        {
                            string newName = dialog.SessionName;
                            string newPath = Path.Combine(sessionsDir, newName + ".json");
                            if (File.Exists(newPath))
                            {
                                ShowCustomMessageBox($"A session with this name already exists. Please enter a different name.", "Name Conflict", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                            else
                            {
                                saveAsName = newName;
                                break;
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                    currentSessionName = saveAsName;
                    logger.ResetLog();
                    logger.LogUserAction("Session Saved As New", $"Saved new session '{currentSessionName}'");
                }

                // Both the new-name and overwrite paths end here with currentSessionName set.
                string sessionFilePath = Path.Combine(sessionsDir, currentSessionName + ".json");

                var sessionData = new ConversionSession
                {
                    SessionName = currentSessionName,
                    MediaFiles = mediaFiles.Select(f => f.Clone()).ToList(), // Cloned to decouple references and insulate session history
                    OutputFolder = txtOutputFolder.Text,
                    SavedAt = DateTime.Now
                };

                string json = System.Text.Json.JsonSerializer.Serialize(sessionData, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                // WriteAllText replaces any file of the same name, which is how the overwrite
                // choice takes effect.
                File.WriteAllText(sessionFilePath, json);

                UpdateStatus($"Session '{currentSessionName}' saved successfully.");
            }
            catch (Exception ex)
            {
                ShowCustomMessageBox($"Error saving session: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                logger.Log($"SaveSessionFlow error: {ex}", "INFO");
            }
        }

        /// <summary>
        /// Loads a session chosen in OpenSessionDialog and replaces the whole media list with it.
        /// It takes the session name and, when non-empty, the output folder, then selects the first
        /// row. Read or parse errors are shown and logged, and nothing changes when the dialog is
        /// cancelled or deserialization yields null.
        /// </summary>
        private void OpenSessionFlow()
        {
            try
            {
                string documentsDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                string sessionsDir = Path.Combine(documentsDir, "FLEXConvertor", "Sessions");
                if (!Directory.Exists(sessionsDir))
                {
                    // The folder is created so the dialog can open on it even before any session
                    // has been saved.
                    Directory.CreateDirectory(sessionsDir);
                }

                var dialog = new OpenSessionDialog(sessionsDir);
                dialog.Owner = this;
                if (dialog.ShowDialog() == true)
                {
                    if (!string.IsNullOrEmpty(dialog.SelectedSessionPath))
                    {
                        string json = File.ReadAllText(dialog.SelectedSessionPath);
                        var sessionData = System.Text.Json.JsonSerializer.Deserialize<ConversionSession>(json);
                        if (sessionData != null)
                        {
                            // The flag stays up only while both collections are cleared and
                            // refilled; the finally lowers it even if adding a row throws.
                            _suppressSelectionEvent = true;
                            try
                            {
                                mediaFiles.Clear();
                                mediaRows.Clear();

                                currentSessionName = sessionData.SessionName;
                                logger.ResetLog();
                                logger.LogUserAction("Session Loaded", $"Loaded session '{currentSessionName}' with {sessionData.MediaFiles.Count} media file(s)");
                                // An empty saved folder keeps the current output folder rather
                                // than clearing it.
                                if (!string.IsNullOrEmpty(sessionData.OutputFolder))
                                {
                                    txtOutputFolder.Text = sessionData.OutputFolder;
                                    outputFolder = sessionData.OutputFolder;
                                }

                                foreach (var media in sessionData.MediaFiles)
                                {
                                    // mediaFiles and mediaRows are filled in the same order, one
                                    // row per media entry.
                                    mediaFiles.Add(media);
                                    mediaRows.Add(new MediaFileRowItem(media, this));
                                }
                            }
                            finally
                            {
                                _suppressSelectionEvent = false;
                            }

                            UpdateUIState();

                            if (mediaRows.Count > 0)
                            {
                                // Selecting the first row after the flag is lowered lets a normal
                                // selection change run for the loaded list.
                                listViewMedia.SelectedIndex = 0;
                            }

                            UpdateStatus($"Session '{currentSessionName}' loaded. {mediaFiles.Count} media file(s) imported.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ShowCustomMessageBox($"Error opening session: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                logger.Log($"OpenSessionFlow error: {ex}", "INFO");
            }
        }
        /// <summary>
        /// Puts mediaRows and mediaFiles into the same random order and restores the previous
        /// selection. Rows are reused, not recreated, so the selected items can be re-added by
        /// reference.
        /// </summary>
        private void btnShuffle_Click(object sender, RoutedEventArgs e)
        {
            logger.LogUserAction("Button Clicked", "Shuffle clicked");
            try
            {
                if (mediaRows.Count == 0) return;

                // Copied before the lists are cleared, since clearing the rows also empties the
                // ListView's selection.
                var selectedRows = listViewMedia.SelectedItems.Cast<MediaFileRowItem>().ToList();

                // Order rows by random keys
                var rng = new Random();
                // Each row is ordered by a random key drawn during sorting, and the media list is
                // derived from the shuffled rows so both stay aligned.
                var shuffledRows = mediaRows.OrderBy(r => rng.Next()).ToList();
                var shuffledMedia = shuffledRows.Select(r => r.MediaFile).ToList();

                _suppressSelectionEvent = true;
                try
                {
                    mediaRows.Clear();
                    mediaFiles.Clear();
                    foreach (var row in shuffledRows)
                    {
                        mediaRows.Add(row);
                    }
                    foreach (var media in shuffledMedia)
                    {
                        mediaFiles.Add(media);
                    }

                    // Restore previous selection except the last item while selection events are suppressed
                    if (selectedRows.Count > 0)
                    {
                        // All but the last selected row are re-added while events are suppressed.
                        for (int i = 0; i < selectedRows.Count - 1; i++)
                        {
                            listViewMedia.SelectedItems.Add(selectedRows[i]);
                        }
                    }
                }
                finally
                {
                    _suppressSelectionEvent = false;
                }

                if (selectedRows.Count > 0)
                {
                    // The last row is added after the flag drops, so one selection change goes
                    // through with the whole selection in place; the else branch calls
                    // UpdateUIState directly when nothing was selected.
                    listViewMedia.SelectedItems.Add(selectedRows[selectedRows.Count - 1]);
                }
                else
                {
                    UpdateUIState();
                }

                UpdateStatus("Shuffled media list randomly");
            }
            catch (Exception ex)
            {
                logger.Log($"Shuffle error: {ex}", "INFO");
            }
        }
    }
}
