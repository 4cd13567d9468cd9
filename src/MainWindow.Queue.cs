using ImageMagick;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Path = System.IO.Path;

namespace FLEXConvertor
{
    public partial class MainWindow : Window
    {
        public class ConversionJob
        {
        }

        public class BatchConvertJob : ConversionJob
        {
            public List<(MediaFile, MediaFileRowItem)> Items { get; }

            public BatchConvertJob(List<(MediaFile, MediaFileRowItem)> items)
            {
                Items = items;
            }
        }

        public class MergeJob : ConversionJob
        {
            public string MediaType { get; set; }
            public string OutputPath { get; set; }
            public List<MediaFile> OrderedMedia { get; set; }
            public MergeSettings MergeSettings { get; set; }
            public bool UseTrimmed { get; set; }
            public bool MuteVideoAudio { get; set; }
            public bool LoopVideo { get; set; }
            public bool LoopAudio { get; set; }
        }

        private readonly List<ConversionJob> _conversionQueue = new List<ConversionJob>();
        private ConversionJob _currentJob;
        private CancellationTokenSource cancellationTokenSource;
        // Only touched on the UI thread, where ProcessQueueAsync starts and resumes, so a plain
        // flag is enough to keep a second run from starting.
        private bool _isProcessingQueue;
        private string _gpuVideoEncoder;

        private void EnqueueJob(ConversionJob job, bool startNow)
        {
            bool start;
            int waiting;
            lock (_conversionQueue)
            {
                _conversionQueue.Add(job);
                waiting = _conversionQueue.Count;
                start = startNow && !_isProcessingQueue;
            }

            if (start)
            {
                _ = ProcessQueueAsync();
            }
            else
            {
                UpdateStatus(waiting == 1 ? "Job added to the queue (1 job waiting)." : $"Job added to the queue ({waiting} jobs waiting).");
                UpdateUIState();
            }
        }

        private async Task ProcessQueueAsync()
        {
            if (_isProcessingQueue) return;
            _isProcessingQueue = true;

            try
            {
                ToggleUIForEncoding(true);
                SetOutputFolderControlsEnabled(false);

                while (true)
                {
                    ConversionJob job;
                    lock (_conversionQueue)
                    {
                        if (_conversionQueue.Count == 0) break;
                        job = _conversionQueue[0];
                        _conversionQueue.RemoveAt(0);
                    }

                    _currentJob = job;
                    // Each job gets its own source, so cancelling one job leaves the ones still
                    // waiting in the queue runnable.
                    var cts = new CancellationTokenSource();
                    cancellationTokenSource = cts;
                    try
                    {
                        if (job is BatchConvertJob batchJob)
                        {
                            await RunBatchConvertJobAsync(batchJob, cts.Token);
                        }
                        else if (job is MergeJob mergeJob)
                        {
                            await RunMergeJobAsync(mergeJob, cts.Token);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Log($"ProcessQueueAsync error: {ex}", "INFO");
                    }
                    finally
                    {
                        _currentJob = null;
                        cancellationTokenSource = null;
                        cts.Dispose();
                    }
                }
            }
            finally
            {
                _currentJob = null;
                _isProcessingQueue = false;
                ToggleUIForEncoding(false);
                SetOutputFolderControlsEnabled(true);
                UpdateUIState();
            }
        }

        private async Task RunBatchConvertJobAsync(BatchConvertJob job, CancellationToken token)
        {
            App.TotalSelectedFiles = job.Items.Count;
            int converted = 0;
            int failed = 0;
            bool cancelled = false;
            var outputs = new List<string>();

            for (int i = 0; i < job.Items.Count; i++)
            {
                if (token.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }

                var (mf, row) = job.Items[i];
                App.CurrentFileIndex = i;
                // mf is the queued clone, which the progress ticker reads; the row shows the
                // list's own file and gets its status from ExportSingleFileAsync.
                mf.Status = "Processing";
                try
                {
                    string written = await ExportSingleFileAsync(mf, row, mf.OutputFormat, CalculateNewSize(mf.OriginalSize, mf), token);
                    if (written != null)
                    {
                        converted++;
                        outputs.Add(written);
                        mf.Status = "Success";
                    }
                    else
                    {
                        // A null path is either a failure or a file the user skipped at a name
                        // conflict; only the first counts as failed.
                        mf.Status = row?.Status ?? "Failed";
                        if (mf.Status == "Failed") failed++;
                    }
                }
                catch (Exception ex) when (ex is OperationCanceledException || token.IsCancellationRequested)
                {
                    mf.Status = "Cancelled";
                    cancelled = true;
                    break;
                }

                if (token.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }
            }

            if (cancelled)
            {
                UpdateStatus($"Conversion cancelled: {converted} converted, {failed} failed.");
                return;
            }

            UpdateStatus($"Conversion finished: {converted} converted, {failed} failed.");
            if (converted + failed == 0) return;

            string filePath = outputs.Count == 1 ? outputs[0] : null;
            // Outputs land in per-type subfolders, so a shared folder is named only when all
            // outputs went to the same one.
            var folders = outputs.Select(p => Path.GetDirectoryName(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            string folderPath = folders.Count == 1 ? folders[0] : outputFolder;

            string message;
            if (filePath != null)
            {
                message = $"Converted: {Path.GetFileName(filePath)}\n\n{converted} file(s) converted, {failed} failed.";
            }
            else
            {
                message = $"{converted} file(s) converted, {failed} failed.\n\nSaved to: {folderPath}";
            }
            string title = converted == 0 ? "Conversion Failed" : "Conversion Completed";
            ConversionFinishedDialog.Show(this, message, filePath, folderPath, title);
        }

        private async Task RunMergeJobAsync(MergeJob job, CancellationToken token)
        {
            App.CurrentFileIndex = 0;
            App.TotalSelectedFiles = 1;
            try
            {
                switch (job.MediaType)
                {
                    case "Video":
                        await MergeVideoFilesAsync(job.OrderedMedia, job.OutputPath, job.MergeSettings, job.UseTrimmed, token, 0, 100);
                        break;
                    case "Audio":
                        await MergeAudioFilesAsync(job.OrderedMedia, job.OutputPath, job.MergeSettings, job.UseTrimmed, token, 0, 100);
                        break;
                    case "Mixed":
                        await MergeMixedFilesAsync(job.OrderedMedia, job.OutputPath, job.MergeSettings, job.UseTrimmed, job.MuteVideoAudio, job.LoopVideo, job.LoopAudio, token);
                        break;
                    default:
                        throw new InvalidOperationException("Unknown merge type: " + job.MediaType);
                }
                token.ThrowIfCancellationRequested();

                UpdateProgressBar(100);
                UpdateStatus("Merge completed | " + Path.GetFileName(job.OutputPath));
                ConversionFinishedDialog.Show(this, $"Merged {job.OrderedMedia.Count} files into: {Path.GetFileName(job.OutputPath)}", job.OutputPath, Path.GetDirectoryName(job.OutputPath), "Merge Completed");
            }
            // A killed ffmpeg can surface as an ordinary failure, so a cancelled token counts as
            // a cancel whatever was thrown.
            catch (Exception ex) when (ex is OperationCanceledException || token.IsCancellationRequested)
            {
                await DeletePartialOutputFileAsync(job.OutputPath);
                UpdateStatus("Merge cancelled.");
            }
            catch (Exception ex)
            {
                logger.Log($"RunMergeJobAsync error: {ex}", "INFO");
                UpdateStatus("Merge failed.");
                ShowCustomMessageBox("Error merging media: " + ex.Message, "Merge Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public List<ConversionJob> GetQueuedJobs()
        {
            lock (_conversionQueue)
            {
                return new List<ConversionJob>(_conversionQueue);
            }
        }

        public ConversionJob GetCurrentJob()
        {
            return _currentJob;
        }

        public void DeleteJobs(List<ConversionJob> jobs)
        {
            try
            {
                if (jobs == null || jobs.Count == 0) return;

                bool cancelRunning = false;
                lock (_conversionQueue)
                {
                    foreach (var job in jobs)
                    {
                        if (job != null && job == _currentJob)
                        {
                            cancelRunning = true;
                        }
                        else
                        {
                            _conversionQueue.Remove(job);
                        }
                    }
                }

                // The running job is stopped exactly as the Cancel button stops it, rows included.
                if (cancelRunning)
                {
                    btnCancel_Click(this, new RoutedEventArgs());
                }
                UpdateUIState();
            }
            catch (Exception ex)
            {
                logger.Log($"DeleteJobs error: {ex}", "INFO");
            }
        }

        private void KillAllFFmpegProcesses()
        {
            try
            {
                foreach (var process in Process.GetProcessesByName("ffmpeg"))
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Log($"KillAllFFmpegProcesses error: {ex.Message}", "INFO");
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Log($"KillAllFFmpegProcesses error: {ex}", "INFO");
            }
        }

        private string GetCategoryOutputFolder(string outputFolder, string format, bool isBatchLocked)
        {
            string category = GetMediaType(GetFileExtension(format));
            string categoryFolder = Path.Combine(outputFolder, category);
            Directory.CreateDirectory(categoryFolder);
            return categoryFolder;
        }

        private string GetStatusDisplayName(MediaFile mf)
        {
            return FormatFileNameForDisplay(mf.FileName ?? "", 30, 10);
        }

        private void ProcessImageNatively(string outputPath, int quality, System.Drawing.Size size, string rotation, bool flipH, bool flipV, MediaFile mf)
        {
            using var image = new MagickImage(mf.FilePath);

            // The crop uses the source's own coordinates, so it comes before any other change.
            if (mf.CropWidth > 0 && mf.CropHeight > 0)
            {
                image.Crop(new MagickGeometry(mf.CropX, mf.CropY, (uint)mf.CropWidth, (uint)mf.CropHeight));
                image.ResetPage();
            }

            // CalculateNewSize gives the size of the unrotated frame, so the resize comes before
            // the rotation; the result matches the ffmpeg path, which swaps the sides for 90°.
            // A changed ratio fills the new frame and cuts the centre, as the ffmpeg path's
            // CenterCrop does, rather than stretching the picture.
            if (size.Width > 0 && size.Height > 0)
            {
                image.Resize(new MagickGeometry((uint)size.Width, (uint)size.Height) { FillArea = true });
                image.Crop((uint)size.Width, (uint)size.Height, Gravity.Center);
                image.ResetPage();
            }

            switch (rotation)
            {
                case "90CW": image.Rotate(90); break;
                case "90CCW": image.Rotate(270); break;
                case "180": image.Rotate(180); break;
            }
            if (flipH) image.Flop();
            if (flipV) image.Flip();

            image.Quality = (uint)quality;

            // This runs off the UI thread, so only the file's own unit is read; MediaFile
            // defaults it to MB.
            if (mf.OutputIsTargetSize && double.TryParse(mf.OutputTargetSizeValue, NumberStyles.Any, CultureInfo.InvariantCulture, out double sizeVal) && sizeVal > 0)
            {
                bool isKb = mf.OutputTargetSizeUnit?.Equals("KB", StringComparison.OrdinalIgnoreCase) == true;
                double targetMb = isKb ? sizeVal / 1024.0 : sizeVal;
                CompressImageToTargetSize(image, outputPath, targetMb);
            }
            else
            {
                // Written by path, so the encoder follows the extension.
                image.Write(outputPath);
            }
        }

        private async Task DetectGpuEncoderAsync()
        {
            try
            {
                string ffmpegPath = ResolveToolPath("ffmpeg");
                string found = await Task.Run(() =>
                {
                    // Most specific vendors first; h264_mf (Media Foundation) is the generic
                    // Windows fallback.
                    foreach (string encoder in new[] { "h264_nvenc", "h264_qsv", "h264_amf", "h264_mf" })
                    {
                        if (TestVideoEncoder(ffmpegPath, encoder)) return encoder;
                    }
                    return null;
                });

                _gpuVideoEncoder = found;
                logger.Log(found != null ? $"GPU encoder detected: {found}" : "No GPU encoder available; video is encoded on the CPU.");
            }
            catch (Exception ex)
            {
                logger.Log($"DetectGpuEncoderAsync error: {ex}", "INFO");
            }
        }

        /// <summary>
        /// Being listed by ffmpeg does not mean the hardware and driver are present, so the
        /// encoder is tried on one real frame, with the options the real commands give it at the
        /// default quality: h264_mf alone passes on its software fallback, but not with
        /// -hw_encoding 1.
        /// </summary>
        private bool TestVideoEncoder(string ffmpegPath, string encoder)
        {
            var startInfo = new ProcessStartInfo(ffmpegPath, $"-hide_banner -f lavfi -i color=black:s=256x256:d=0.1 -frames:v 1 {CommandBuilder.GetHardwareVideoEnc(80, encoder)} -f null -")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            try
            {
                using var process = new Process { StartInfo = startInfo };
                process.Start();
                // Both pipes are drained so a chatty ffmpeg cannot stall on a full buffer.
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();

                // A broken driver can hang the encoder, so the test is bounded.
                if (!process.WaitForExit(10000))
                {
                    try { process.Kill(true); } catch { }
                    logger.Log($"GPU encoder test timed out: {encoder}");
                    return false;
                }
                process.WaitForExit();
                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                logger.Log($"GPU encoder test failed for {encoder}: {ex.Message}");
                return false;
            }
        }
    }
}
