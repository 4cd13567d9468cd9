/*
 * Merges the media files selected in the list into one output through ffmpeg. btnMergeMedia_Click
 * picks one of three settings dialogs by the mix of file types, asks for a file name, and hands a
 * MergeJob holding clones of the files to EnqueueJob. RunMergeJobAsync later passes that job's
 * files to MergeVideoFilesAsync, to MergeAudioFilesAsync, or to MergeMixedFilesAsync for mixed
 * jobs. Both merges shown here turn each file into kept (start, length) parts through
 * GetMergeSegments and cap any crossfade at half the shortest piece. The video merge renders every
 * part to a chunk in a temporary folder and then joins the chunks, while the audio merge does all
 * its work in one ffmpeg filter graph.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Path = System.IO.Path;

namespace FLEXConvertor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs from the Merge Media button and only builds and queues a job; the merge itself runs
        /// later from the queue. Any early return, including a cancelled dialog, leaves the queue
        /// untouched.
        /// </summary>
        private void btnMergeMedia_Click(object sender, RoutedEventArgs e)
        {
            logger.LogUserAction("Button Clicked", "Merge Media clicked");
            try
            {
                // SelectedItems follows the click order, so the list order is taken from mediaRows.
                var files = mediaRows.Where(r => listViewMedia.SelectedItems.Contains(r)).Select(r => r.MediaFile).ToList();
                // A merge needs at least two files, so a single selection only shows a warning.
                if (files.Count < 2)
                {
                    ShowCustomMessageBox("Please select at least two media files to merge.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The output folder is checked before any dialog opens, so the user does not fill
                // in settings for a merge that cannot be written.
                if (string.IsNullOrEmpty(outputFolder))
                {
                    ShowCustomMessageBox("Please select a valid output folder.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // These flags choose the dialog: every file audio gives the audio dialog, no audio
                // file gives the video dialog (images and videos), and any other mix gives the
                // mixed dialog. The trim flags let each dialog offer merging the trimmed parts
                // only.
                bool allAudio = files.All(f => f.MediaType == "Audio");
                bool anyAudio = files.Any(f => f.MediaType == "Audio");
                bool hasImages = files.Any(f => f.MediaType == "Image");
                bool hasVideos = files.Any(f => f.MediaType == "Video");
                bool hasTrimmed = files.Any(IsTrimmedForMerge);
                bool hasVideoTrimmed = files.Any(f => f.MediaType == "Video" && IsTrimmedForMerge(f));

                MergeSettings settings;
                string mergeType;
                bool useTrimmed;
                bool addToQueueOnly;
                // Mute and loop options exist only in the mixed dialog, so they stay false for
                // audio and video merges.
                bool muteVideoAudio = false, loopVideo = false, loopAudio = false;

                if (allAudio)
                {
                    var dialog = new AudioMergeSettingsDialog(hasTrimmed) { Owner = this };
                    // A cancelled dialog ends the click with nothing queued.
                    if (dialog.ShowDialog() != true) return;
                    settings = new MergeSettings
                    {
                        OutputFormat = dialog.GetOutputFormat(),
                        Quality = dialog.GetQuality(),
                        FadeIn = dialog.FadeIn,
                        FadeInDuration = dialog.FadeInDuration,
                        FadeOut = dialog.FadeOut,
                        FadeOutDuration = dialog.FadeOutDuration,
                        FadeInIndividual = dialog.FadeInIndividual,
                        FadeInIndividualDuration = dialog.FadeInIndividualDuration,
                        FadeOutIndividual = dialog.FadeOutIndividual,
                        FadeOutIndividualDuration = dialog.FadeOutIndividualDuration,
                        Crossfade = dialog.Crossfade,
                        CrossfadeDuration = dialog.CrossfadeDuration
                    };
                    // RunMergeJobAsync switches on this string, so it must stay one of "Audio",
                    // "Video" or "Mixed".
                    mergeType = "Audio";
                    useTrimmed = dialog.MergeTrimmedOnly;
                    addToQueueOnly = dialog.AddToQueueOnly;
                }
                else if (!anyAudio)
                {
                    var dialog = new VideoMergeSettingsDialog(files, hasTrimmed, hasImages, hasVideoTrimmed, hasVideos) { Owner = this };
                    if (dialog.ShowDialog() != true) return;
                    // Video merges always produce MP4, whatever the inputs are; the audio branch
                    // is the only one that takes the format from its dialog.
                    settings = new MergeSettings
                    {
                        OutputFormat = "MP4",
                        Resolution = dialog.GetSelectedResolution(),
                        FrameRate = dialog.GetFrameRate(),
                        Quality = dialog.GetQuality(),
                        ImageDuration = dialog.ImageDuration,
                        ZoomEffect = dialog.ZoomEffect,
                        CropToFit = dialog.CropToFit,
                        AutoTrim = dialog.AutoTrim,
                        AutoTrimDuration = dialog.AutoTrimDuration,
                        FadeIn = dialog.FadeIn,
                        FadeInDuration = dialog.FadeInDuration,
                        FadeOut = dialog.FadeOut,
                        FadeOutDuration = dialog.FadeOutDuration,
                        FadeInIndividual = dialog.FadeInIndividual,
                        FadeInIndividualDuration = dialog.FadeInIndividualDuration,
                        FadeOutIndividual = dialog.FadeOutIndividual,
                        FadeOutIndividualDuration = dialog.FadeOutIndividualDuration,
                        FadeInOutIndividual = dialog.FadeInOutIndividual,
                        FadeInOutIndividualDuration = dialog.FadeInOutIndividualDuration,
                        Crossfade = dialog.Crossfade,
                        CrossfadeDuration = dialog.CrossfadeDuration
                    };
                    mergeType = "Video";
                    useTrimmed = dialog.MergeTrimmedOnly;
                    addToQueueOnly = dialog.AddToQueueOnly;
                }
                else
                {
                    var dialog = new MixedMergeSettingsDialog(files, hasTrimmed, hasVideoTrimmed) { Owner = this };
                    if (dialog.ShowDialog() != true) return;
                    settings = new MergeSettings
                    {
                        OutputFormat = "MP4",
                        Resolution = dialog.GetSelectedResolution(),
                        FrameRate = dialog.GetFrameRate(),
                        Quality = dialog.GetQuality(),
                        ImageDuration = dialog.ImageDuration,
                        ZoomEffect = dialog.ZoomEffect,
                        CropToFit = dialog.CropToFit,
                        AutoTrim = dialog.AutoTrim,
                        AutoTrimDuration = dialog.AutoTrimDuration,
                        FadeIn = dialog.FadeIn,
                        FadeInDuration = dialog.FadeInDuration,
                        FadeOut = dialog.FadeOut,
                        FadeOutDuration = dialog.FadeOutDuration,
                        FadeInIndividual = dialog.FadeInIndividual,
                        FadeInIndividualDuration = dialog.FadeInIndividualDuration,
                        FadeOutIndividual = dialog.FadeOutIndividual,
                        FadeOutIndividualDuration = dialog.FadeOutIndividualDuration,
                        FadeInOutIndividual = dialog.FadeInOutIndividual,
                        FadeInOutIndividualDuration = dialog.FadeInOutIndividualDuration,
                        Crossfade = dialog.Crossfade,
                        CrossfadeDuration = dialog.CrossfadeDuration
                    };
                    mergeType = "Mixed";
                    useTrimmed = dialog.MergeTrimmedOnly;
                    addToQueueOnly = dialog.AddToQueueOnly;
                    // These three values reach only the mixed merge, through the MergeJob fields
                    // of the same names.
                    muteVideoAudio = dialog.MuteVideoAudio;
                    loopVideo = dialog.LoopVideo;
                    loopAudio = dialog.LoopAudio;
                }

                string format = settings.OutputFormat;
                // The default name carries a timestamp to the second, so defaults from merges
                // started in different seconds differ; the extension comes from the chosen format.
                var nameDialog = new MergeOutputNameDialog("Merged_" + DateTime.Now.ToString("ddMMyyyy_HHmmss"), GetFileExtension(format)) { Owner = this };
                if (nameDialog.ShowDialog() != true) return;

                // GetCategoryOutputFolder puts the file in a subfolder named after the media type
                // of the format and creates that folder if it is missing.
                string outputPath = Path.Combine(GetCategoryOutputFolder(outputFolder, format, false), nameDialog.OutputName);

                // The job holds everything the queue needs, so the merge does not read the dialogs
                // or the list again.
                var job = new MergeJob
                {
                    MediaType = mergeType,
                    OutputPath = outputPath,
                    // Clones, as btnConvert_Click queues them, so later edits in the list do not
                    // reach a waiting merge.
                    OrderedMedia = files.Select(f => f.Clone()).ToList(),
                    MergeSettings = settings,
                    UseTrimmed = useTrimmed,
                    MuteVideoAudio = muteVideoAudio,
                    LoopVideo = loopVideo,
                    LoopAudio = loopAudio
                };
                // With "add to queue only" the job just waits; otherwise EnqueueJob starts the
                // queue, or leaves the job to wait its turn if the queue is already running.
                EnqueueJob(job, !addToQueueOnly);
            }
            catch (Exception ex)
            {
                logger.Log($"btnMergeMedia_Click error: {ex}", "INFO");
                ShowCustomMessageBox("Error starting merge: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// An EndTime of zero, or one at the full Duration, is no end trim.
        /// </summary>
        private static bool IsTrimmedForMerge(MediaFile mf)
        {
            // A clip counts as trimmed when it starts late, ends before its Duration, or is
            // reverse trimmed. For a 60 s clip, EndTime 30 s is a trim, while EndTime 0 or 60 s is
            // not.
            return mf.StartTime > TimeSpan.Zero
                || (mf.EndTime > TimeSpan.Zero && mf.EndTime < mf.Duration)
                || mf.IsReverseTrim;
        }

        private static string FormatMergeSeconds(double seconds)
        {
            // The invariant culture keeps a dot as the decimal mark for ffmpeg, whatever the
            // user's locale; 1.5 becomes "1.500".
            return seconds.ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The kept parts of a clip as (start, length) in seconds. A reverse trim keeps the part
        /// before StartTime and the part after EndTime; parts of 10 ms or less are dropped.
        /// </summary>
        private static List<(double Start, double Length)> GetMergeSegments(MediaFile mf, bool useTrimmed)
        {
            double dur = mf.Duration.TotalSeconds;
            double start = mf.StartTime.TotalSeconds;
            // An EndTime of zero stands for the end of the file.
            double end = mf.EndTime > TimeSpan.Zero ? mf.EndTime.TotalSeconds : dur;

            var segments = new List<(double Start, double Length)>();
            // For a 60 s clip with StartTime 10 s and EndTime 50 s: a reverse trim keeps (0, 10)
            // and (50, 10), a normal trim keeps (10, 40), and without useTrimmed the whole (0, 60)
            // is kept.
            if (useTrimmed && mf.IsReverseTrim)
            {
                segments.Add((0, start));
                segments.Add((end, dur - end));
            }
            else if (useTrimmed)
            {
                segments.Add((start, end - start));
            }
            else
            {
                segments.Add((0, dur));
            }
            // This can empty the list, for example a reverse trim from 0 to the full Duration;
            // callers must handle no segments.
            segments.RemoveAll(s => s.Length <= 0.01);
            return segments;
        }

        /// <summary>
        /// Cuts autoTrim seconds of kept time off the front and the back, as
        /// MixedMergeSettingsDialog counts it: only when the kept length exceeds twice the cut.
        /// A cut longer than the first or last part continues into the next one.
        /// </summary>
        private static void ApplyAutoTrim(List<(double Start, double Length)> segments, double autoTrim)
        {
            double kept = segments.Sum(s => s.Length);
            // Nothing is cut when the cut is zero or less, or when it would take all the kept
            // time. With 8 s kept and a 4 s cut, 8 is not more than 8, so the clip stays whole.
            if (autoTrim <= 0 || kept <= 2.0 * autoTrim) return;

            // Front pass: parts shorter than the remaining cut are dropped whole and the rest is
            // taken from the next part. For (0, 2) and (50, 10) with a 3 s cut, (0, 2) goes and
            // the next part becomes (51, 9).
            double remaining = autoTrim;
            while (remaining > 0 && segments.Count > 0)
            {
                var first = segments[0];
                if (first.Length <= remaining)
                {
                    remaining -= first.Length;
                    segments.RemoveAt(0);
                }
                else
                {
                    // Cutting the front moves the start forward as well as shortening the length,
                    // so the part still ends at the same point.
                    segments[0] = (first.Start + remaining, first.Length - remaining);
                    remaining = 0;
                }
            }

            // Back pass, mirroring the front: continuing the example, (51, 9) becomes (51, 8). The
            // start stays, because only the end is moved back.
            remaining = autoTrim;
            while (remaining > 0 && segments.Count > 0)
            {
                int last = segments.Count - 1;
                var seg = segments[last];
                if (seg.Length <= remaining)
                {
                    remaining -= seg.Length;
                    segments.RemoveAt(last);
                }
                else
                {
                    segments[last] = (seg.Start, seg.Length - remaining);
                    remaining = 0;
                }
            }
            // A cut that ends a few milliseconds into a part leaves a sliver, which is dropped as
            // GetMergeSegments drops it.
            segments.RemoveAll(s => s.Length <= 0.01);
        }

        /// <summary>
        /// Clip length before auto trim, for the crossfade cap; the chunk lengths that cap it
        /// again count auto trim.
        /// </summary>
        private static double GetMergeClipLength(MediaFile mf, bool useTrimmed, double imageDuration)
        {
            // Images have no trim, so their length is the image duration chosen in the dialog.
            if (mf.MediaType == "Image") return imageDuration;
            double dur = mf.Duration.TotalSeconds;
            if (!useTrimmed) return dur;
            double start = mf.StartTime.TotalSeconds;
            double end = mf.EndTime > TimeSpan.Zero ? mf.EndTime.TotalSeconds : dur;
            // For 60 s with StartTime 10 and EndTime 50, a reverse trim keeps 60 - 40 = 20 s and a
            // normal trim keeps 40 s. Parts too short to keep are not removed here, unlike in
            // GetMergeSegments.
            return mf.IsReverseTrim ? dur - (end - start) : end - start;
        }

        /// <summary>
        /// Renders every kept part of every file as its own chunk, then joins the chunks with
        /// crossfades or with the concat demuxer. Cancelling through the token stops the run
        /// between ffmpeg calls.
        /// </summary>
        internal async Task MergeVideoFilesAsync(List<MediaFile> files, string outputPath, MergeSettings settings, bool useTrimmed, CancellationToken token, int phaseStart, int phaseEnd)
        {
            // A GUID-named folder under the temp path keeps the chunks of each run apart; the
            // finally block removes it.
            string tempFolder = Path.Combine(Path.GetTempPath(), "FLEX_MergeVideo_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempFolder);

            try
            {
                // Each chunk is one kept part: the file, where to start, how long it lasts, and
                // the zoom direction, which is null when there is no zoom.
                var chunks = new List<(MediaFile File, double Start, double Length, bool? ZoomIn)>();
                int imageIndex = 0;
                foreach (var mf in files)
                {
                    if (mf.MediaType == "Image")
                    {
                        // Zoom alternates in and out from one image to the next; videos do not
                        // break the alternation.
                        bool? zoomIn = settings.ZoomEffect ? imageIndex % 2 == 0 : (bool?)null;
                        // Images are never auto trimmed; each becomes one chunk from 0 lasting
                        // ImageDuration.
                        chunks.Add((mf, 0, settings.ImageDuration, zoomIn));
                        imageIndex++;
                        continue;
                    }

                    var segments = GetMergeSegments(mf, useTrimmed);
                    // Auto trim counts across a clip's parts, so a reverse-trimmed clip loses time
                    // from its first part's front and its last part's back.
                    if (settings.AutoTrim) ApplyAutoTrim(segments, settings.AutoTrimDuration);
                    foreach (var seg in segments)
                    {
                        chunks.Add((mf, seg.Start, seg.Length, null));
                    }
                }

                // This happens when no images are selected and trimming left no video part.
                if (chunks.Count == 0)
                {
                    throw new InvalidOperationException("Nothing is left to merge after trimming.");
                }

                double crossfade = 0;
                // A crossfade needs at least two chunks to join; one video split by a reverse trim
                // can also give two.
                if (settings.Crossfade && files.Count >= 2 && chunks.Count >= 2)
                {
                    crossfade = settings.CrossfadeDuration;
                    // With a 3 s crossfade, a 4 s image and a 20 s video, the shortest clip is 4
                    // s, so the fade drops to 2 s.
                    double minClip = files.Min(f => GetMergeClipLength(f, useTrimmed, settings.ImageDuration));
                    if (crossfade > minClip / 2.0) crossfade = minClip / 2.0;
                    // Auto trim and reverse-trim parts can make a chunk shorter than its clip, and
                    // xfade needs both neighbours to outlast the fade.
                    double minChunk = chunks.Min(c => c.Length);
                    if (crossfade > minChunk / 2.0) crossfade = minChunk / 2.0;
                    // A fade under 10 ms counts as none, which sends the join down the concat path
                    // below.
                    if (crossfade <= 0.01) crossfade = 0;
                }

                // Chunks share 80% of the phase and the join gets the rest.
                int chunkPhaseEnd = phaseStart + (int)((phaseEnd - phaseStart) * 0.8);
                // Keyed by file path, so a file split into several chunks has its audio track
                // checked once.
                var hasAudioCache = new Dictionary<string, bool>();
                var chunkPaths = new List<string>();

                for (int i = 0; i < chunks.Count; i++)
                {
                    // Cancellation is checked before each chunk, so a cancel takes effect between
                    // ffmpeg runs.
                    token.ThrowIfCancellationRequested();
                    var chunk = chunks[i];
                    var mf = chunk.File;

                    bool hasAudio = false;
                    if (mf.MediaType != "Image")
                    {
                        if (!hasAudioCache.TryGetValue(mf.FilePath, out hasAudio))
                        {
                            hasAudio = await HasAudioTrackAsync(mf.FilePath);
                            hasAudioCache[mf.FilePath] = hasAudio;
                        }
                    }

                    bool fadeIn = false, fadeOut = false;
                    double fadeInDuration = 1, fadeOutDuration = 1;
                    // The per-chunk fades come first, and then the whole-merge fades replace them
                    // on the first and last chunks. With individual fades of 0.5 s and FadeIn of 2
                    // s, the first chunk fades in over 2 s and out over 0.5 s.
                    if (settings.FadeInOutIndividual)
                    {
                        fadeIn = true;
                        fadeOut = true;
                        fadeInDuration = settings.FadeInOutIndividualDuration;
                        fadeOutDuration = settings.FadeInOutIndividualDuration;
                    }
                    if (settings.FadeIn && i == 0)
                    {
                        fadeIn = true;
                        fadeInDuration = settings.FadeInDuration;
                    }
                    if (settings.FadeOut && i == chunks.Count - 1)
                    {
                        fadeOut = true;
                        fadeOutDuration = settings.FadeOutDuration;
                    }

                    // Chunks that start at 0 (all images and untrimmed videos) get no seek. The
                    // duration is always set, so each chunk stops at the end of its part.
                    string seekArgs = chunk.Start > 0 ? "-ss " + FormatMergeSeconds(chunk.Start) + " " : "";
                    string durationArgs = "-t " + FormatMergeSeconds(chunk.Length) + " ";
                    // Chunk names carry a four-digit index, so every chunk of this run has its own
                    // file.
                    string chunkPath = Path.Combine(tempFolder, $"chunk_{i:D4}.mp4");

                    // The chunk's own length is passed along with its seek and duration options,
                    // and so is the zoom direction for images.
                    string args = BuildSafeVideoCommand(mf.FilePath, chunkPath, settings, seekArgs, durationArgs, chunk.Length,
                        hasAudio, fadeIn, fadeInDuration, fadeOut, fadeOutDuration, false, mf, chunk.ZoomIn);

                    // With 0 to 100 and three chunks, chunkPhaseEnd is 80 and the slices are 0 to
                    // 26, 26 to 53 and 53 to 80, by integer division.
                    int start = phaseStart + (chunkPhaseEnd - phaseStart) * i / chunks.Count;
                    int end = phaseStart + (chunkPhaseEnd - phaseStart) * (i + 1) / chunks.Count;
                    // Each run gets its slice of the progress range and the chunk's length as its
                    // expected duration.
                    await RunFFmpegWithProgressAsync(args, token, null, start, end, "Merging", TimeSpan.FromSeconds(chunk.Length));
                    chunkPaths.Add(chunkPath);
                }

                token.ThrowIfCancellationRequested();
                // This total is the join's expected duration; with crossfades it is reduced by the
                // overlaps below.
                double totalLength = chunks.Sum(c => c.Length);
                string joinArgs;
                // The xfade path re-encodes everything, because overlapping frames must be
                // blended; the concat path only copies.
                if (crossfade > 0)
                {
                    var inputs = new StringBuilder();
                    foreach (var path in chunkPaths)
                    {
                        inputs.Append("-i \"").Append(path).Append("\" ");
                    }

                    // Transition k starts where the first k chunks end, less the k fades already
                    // overlapped; e.g. chunks of 4 s and a 1 s fade give offsets 3, 6, 9.
                    var filters = new List<string>();
                    string xf = FormatMergeSeconds(crossfade);
                    double runningSum = 0;
                    for (int k = 1; k < chunkPaths.Count; k++)
                    {
                        // runningSum is the sum of all chunk lengths before chunk k.
                        runningSum += chunks[k - 1].Length;
                        string offset = FormatMergeSeconds(runningSum - k * crossfade);
                        string prevV = k == 1 ? "[0:v]" : $"[v{k - 1}]";
                        string prevA = k == 1 ? "[0:a]" : $"[a{k - 1}]";
                        // Each transition takes the result of the one before it, so the labels
                        // chain [0:v] to [v1], [v1] to [v2], and so on. The audio chain expects an
                        // audio stream in every chunk.
                        filters.Add($"{prevV}[{k}:v]xfade=transition=fade:duration={xf}:offset={offset}[v{k}]");
                        filters.Add($"{prevA}[{k}:a]acrossfade=d={xf}[a{k}]");
                    }
                    int lastLabel = chunkPaths.Count - 1;
                    // Each fade overlaps two chunks, so three 4 s chunks with a 1 s fade give 12 -
                    // 2 = 10 s.
                    totalLength -= lastLabel * crossfade;

                    // _gpuVideoEncoder holds what DetectGpuEncoderAsync found, and is null when no
                    // hardware encoder passed its test.
                    string videoEnc = CommandBuilder.GetVideoEnc(settings.Quality, settings.OutputFormat, false, _gpuVideoEncoder);
                    // Only the last labels of the two chains are mapped. Audio is re-encoded to
                    // AAC at 44.1 kHz stereo, and faststart moves the index to the front of the
                    // file.
                    joinArgs = inputs + "-filter_complex \"" + string.Join(";", filters) + "\" -map \"[v" + lastLabel + "]\" -map \"[a" + lastLabel + "]\" " + videoEnc + " -c:a aac -ar 44100 -ac 2 -movflags +faststart -y \"" + outputPath + "\"";
                }
                else
                {
                    // All chunks share codec, size, frame rate and audio layout, so the concat
                    // demuxer can join them without re-encoding.
                    string listPath = Path.Combine(tempFolder, "list.txt");
                    // The concat list quotes each path in single quotes, so a quote inside a path
                    // is closed, escaped and reopened: it's becomes it'\''s. Backslashes become
                    // forward slashes.
                    var lines = chunkPaths.Select(p => "file '" + p.Replace("\\", "/").Replace("'", "'\\''") + "'");
                    File.WriteAllLines(listPath, lines);
                    // -safe 0 lets the list name absolute paths in the temp folder.
                    joinArgs = "-f concat -safe 0 -i \"" + listPath + "\" -c copy -movflags +faststart -y \"" + outputPath + "\"";
                }

                // The join takes the last 20% of the phase.
                await RunFFmpegWithProgressAsync(joinArgs, token, null, chunkPhaseEnd, phaseEnd, "Merging", TimeSpan.FromSeconds(totalLength));
                UpdateProgressBar(phaseEnd);
            }
            finally
            {
                // Runs on success, failure and cancel alike. A failed delete is ignored so it does
                // not replace the merge's own result or exception.
                try { if (Directory.Exists(tempFolder)) Directory.Delete(tempFolder, true); } catch { }
            }
        }

        /// <summary>
        /// Builds one filter graph over all the inputs and encodes it in a single ffmpeg run, with
        /// no temporary files. Audio merges read no image or auto-trim settings.
        /// </summary>
        internal async Task MergeAudioFilesAsync(List<MediaFile> files, string outputPath, MergeSettings settings, bool useTrimmed, CancellationToken token, int phaseStart, int phaseEnd)
        {
            var clips = new List<(MediaFile File, List<(double Start, double Length)> Segments, double Length)>();
            foreach (var mf in files)
            {
                var segments = GetMergeSegments(mf, useTrimmed);
                // A clip with nothing kept gets no input, so input indexes in the graph follow
                // clips and not files.
                if (segments.Count == 0) continue;
                clips.Add((mf, segments, segments.Sum(s => s.Length)));
            }

            if (clips.Count == 0)
            {
                throw new InvalidOperationException("Nothing is left to merge after trimming.");
            }

            double crossfade = 0;
            // The fade is capped at half the shortest clip: 5 s asked with a 6 s shortest clip
            // gives 3 s.
            if (settings.Crossfade && clips.Count >= 2)
            {
                crossfade = settings.CrossfadeDuration;
                double minClip = clips.Min(c => c.Length);
                if (crossfade > minClip / 2.0) crossfade = minClip / 2.0;
                if (crossfade <= 0.01) crossfade = 0;
            }

            var inputs = new StringBuilder();
            var filters = new List<string>();
            var clipLabels = new List<string>();
            for (int i = 0; i < clips.Count; i++)
            {
                var clip = clips[i];
                // Inputs are added in clip order, so input i is the [i:a] that the clip's chain
                // reads.
                inputs.Append("-i \"").Append(clip.File.FilePath).Append("\" ");

                // Every input is brought to one rate and layout, so concat and acrossfade get
                // matching streams.
                string chain = $"[{i}:a]aresample=44100,aformat=channel_layouts=stereo";
                if (clip.Segments.Count == 1)
                {
                    var seg = clip.Segments[0];
                    // An untrimmed clip is the whole file and needs no atrim. After a trim,
                    // asetpts resets timestamps to zero, so fades at st=0 and the join line up.
                    if (useTrimmed)
                    {
                        chain += $",atrim=start={FormatMergeSeconds(seg.Start)}:end={FormatMergeSeconds(seg.Start + seg.Length)},asetpts=PTS-STARTPTS";
                    }
                }
                else
                {
                    // A reverse trim splits the input and joins its outer parts back together.
                    var splitLabels = clip.Segments.Select((s, j) => $"[s{i}_{j}]").ToList();
                    // For two parts of clip 2, this gives [2:a]aresample...,asplit=2[s2_0][s2_1].
                    // Each copy is trimmed to [p2_0] and [p2_1] below.
                    filters.Add(chain + $",asplit={clip.Segments.Count}" + string.Concat(splitLabels));
                    var partLabels = new List<string>();
                    for (int j = 0; j < clip.Segments.Count; j++)
                    {
                        var seg = clip.Segments[j];
                        filters.Add($"{splitLabels[j]}atrim=start={FormatMergeSeconds(seg.Start)}:end={FormatMergeSeconds(seg.Start + seg.Length)},asetpts=PTS-STARTPTS[p{i}_{j}]");
                        partLabels.Add($"[p{i}_{j}]");
                    }
                    // The chain now rejoins the parts, so fades added after it apply to the
                    // rejoined clip as a whole.
                    chain = string.Concat(partLabels) + $"concat=n={clip.Segments.Count}:v=0:a=1";
                }

                if (settings.FadeInIndividual)
                {
                    chain += $",afade=t=in:st=0:d={FormatMergeSeconds(settings.FadeInIndividualDuration)}";
                }
                if (settings.FadeOutIndividual)
                {
                    // clip.Length is the kept time, so a 20 s clip with a 3 s fade starts fading
                    // at 17 s. Math.Max keeps the start at 0 when the fade is longer than the
                    // clip.
                    double fadeOutStart = Math.Max(0, clip.Length - settings.FadeOutIndividualDuration);
                    chain += $",afade=t=out:st={FormatMergeSeconds(fadeOutStart)}:d={FormatMergeSeconds(settings.FadeOutIndividualDuration)}";
                }
                // Every clip ends with the label [a{i}], which the join below consumes.
                filters.Add(chain + $"[a{i}]");
                clipLabels.Add($"[a{i}]");
            }

            double totalLength = clips.Sum(c => c.Length);
            string joined;
            // A single clip needs no join; its label is used as it is.
            if (clips.Count == 1)
            {
                joined = clipLabels[0];
            }
            else if (crossfade > 0)
            {
                string xf = FormatMergeSeconds(crossfade);
                string prev = clipLabels[0];
                for (int k = 1; k < clipLabels.Count; k++)
                {
                    // Crossfades chain pairwise: [a0][a1] gives [x1], then [x1][a2] gives [x2],
                    // and the last label is the merged stream.
                    filters.Add($"{prev}{clipLabels[k]}acrossfade=d={xf}[x{k}]");
                    prev = $"[x{k}]";
                }
                joined = prev;
                // Each crossfade overlaps two clips, so three 10 s clips with a 2 s fade give 30 -
                // 4 = 26 s.
                totalLength -= (clips.Count - 1) * crossfade;
            }
            else
            {
                // Without crossfades the clips play back to back through concat.
                filters.Add(string.Concat(clipLabels) + $"concat=n={clips.Count}:v=0:a=1[joined]");
                joined = "[joined]";
            }

            var wholeFades = new List<string>();
            // The whole-merge fades come after the join, so they work on the merged timeline and
            // not on any single clip.
            if (settings.FadeIn)
            {
                wholeFades.Add($"afade=t=in:st=0:d={FormatMergeSeconds(settings.FadeInDuration)}");
            }
            if (settings.FadeOut)
            {
                // totalLength already allows for crossfade overlap: 26 s with a 3 s fade starts
                // fading at 23 s.
                double fadeOutStart = Math.Max(0, totalLength - settings.FadeOutDuration);
                wholeFades.Add($"afade=t=out:st={FormatMergeSeconds(fadeOutStart)}:d={FormatMergeSeconds(settings.FadeOutDuration)}");
            }
            if (wholeFades.Count > 0)
            {
                filters.Add(joined + string.Join(",", wholeFades) + "[aout]");
                joined = "[aout]";
            }

            // The encoder options come from GetAudioEnc, which gets the output path as well as the
            // quality.
            string args = inputs + "-filter_complex \"" + string.Join(";", filters) + "\" -map \"" + joined + "\" " + CommandBuilder.GetAudioEnc(outputPath, settings.Quality) + " -y \"" + outputPath + "\"";
            // There is a single run, so it gets the whole progress range and the merged length as
            // its expected duration.
            await RunFFmpegWithProgressAsync(args, token, null, phaseStart, phaseEnd, "Merging", TimeSpan.FromSeconds(totalLength));
            UpdateProgressBar(phaseEnd);
        }
    }
}
