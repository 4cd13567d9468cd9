/*
 * Runs the FFmpeg and ImageMagick work behind the main window: merging a mixed list of clips into
 * one file, building the FFmpeg command for a single chunk, probing files with ffprobe, queuing
 * conversions from the Convert button, shrinking an image to a byte budget, and converting with a
 * GPU try before a CPU retry. The mixed merge builds a video track and an audio track in a private
 * temp folder, estimates how long each will be, then picks one FFmpeg command that loops, mixes or
 * cuts them to a target length. The two probes run ffprobe on the thread pool and return false on
 * any exception, so the mixed merge treats a failed probe as a video with no audio. Progress goes
 * through UpdateProgressBar and UpdateStatus, and each merge phase reports within its own percent
 * range.
 */
using ImageMagick;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace FLEXConvertor
{
    public partial class MainWindow : Window
    {
    /// <summary>
    /// Splits the ordered list into a visual track (videos and images) and an audio track, merges
    /// each into its own temp file, and estimates both lengths with the same trim and crossfade
    /// rules. It then chooses one of three FFmpeg commands from the loop flags and combines the two
    /// temp files into outputPath. The temp folder is removed in the finally block, including after
    /// cancellation or a failed phase.
    /// </summary>
    internal async Task MergeMixedFilesAsync(List<MediaFile> orderedMedia, string outputPath, MergeSettings settings,
    bool useTrimmed, bool mixMuteVideo, bool mixLoopVideo, bool mixLoopAudio, CancellationToken token)
    {
        // The GUID in the folder name keeps two merges running at once from writing to the same
        // temp files.
        string tempFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FLEX_MergeMixed_" + Guid.NewGuid().ToString());
        Directory.CreateDirectory(tempFolder);
        UpdateProgressBar(0);
        UpdateStatus("Merging | 0%");

        try
        {
            // Where keeps the list's order. An item whose MediaType is none of Video, Image or
            // Audio lands in neither track.
            var videoFiles = orderedMedia.Where(m => m.MediaType == "Video" || m.MediaType == "Image").ToList();
            var audioFiles = orderedMedia.Where(m => m.MediaType == "Audio").ToList();

            string tempVideo = System.IO.Path.Combine(tempFolder, "temp_video.mp4");
            string tempAudio = System.IO.Path.Combine(tempFolder, "temp_audio.aac");

            // Phase 1: Merge Video (0% - 45%)
            await MergeVideoFilesAsync(videoFiles, tempVideo, settings, useTrimmed, token, 0, 45);

            // Phase 2: Merge Audio (45% - 90%)
            string originalFormat = settings.OutputFormat;
            // The shared settings object is switched to AAC only for the audio merge and switched
            // back afterwards. This lets the encoder lookup for the final command see the user's
            // own output format.
            settings.OutputFormat = "AAC"; // Use AAC for the temporary audio track
            await MergeAudioFilesAsync(audioFiles, tempAudio, settings, useTrimmed, token, 45, 90);
            settings.OutputFormat = originalFormat;

            // Determine overall durations
            double totalVideoSec = 0, imageDurationSec = settings.ImageDuration;
            // MergeVideoFilesAsync cuts auto trim off both ends of each video, counted by the
            // dialog's rule: only a clip longer than twice the cut loses it.
            double AutoTrimmed(double length) => settings.AutoTrim && length > 2.0 * settings.AutoTrimDuration ? length - 2.0 * settings.AutoTrimDuration : length;
            foreach (var mf in videoFiles)
            {
                // Each image adds the fixed ImageDuration to the visual total.
                if (mf.MediaType == "Image") totalVideoSec += imageDurationSec;
                else
                {
                    double start = mf.StartTime.TotalSeconds;
                    // An EndTime of zero means no end was set, so the range runs to the end of the
                    // clip.
                    double end = mf.EndTime > TimeSpan.Zero ? mf.EndTime.TotalSeconds : mf.Duration.TotalSeconds;
                    double dur = mf.Duration.TotalSeconds;
                    // A reverse trim keeps what lies outside the range: a 60 s clip with range
                    // 10–20 keeps 50 s, where a normal trim keeps 10 s. With AutoTrim on and a 2 s
                    // cut, the 50 s then counts as 46 s.
                    if (useTrimmed) totalVideoSec += AutoTrimmed(mf.IsReverseTrim ? (dur - (end - start)) : (end - start));
                    else totalVideoSec += AutoTrimmed(dur);
                }
            }
            // Each crossfade overlaps two neighbouring clips, so every joint takes one fade length
            // off the total. The fade is first capped at half the shortest clip.
            if (settings.Crossfade && videoFiles.Count >= 2)
            {
                double xfadeDur = settings.CrossfadeDuration;
                double minClipDur = double.MaxValue;
                foreach (var mf in videoFiles)
                {
                    // Each clip is measured the same way as in the total above, so the cap matches
                    // the lengths the merge actually uses.
                    double clipDur = mf.MediaType == "Image" ? imageDurationSec : mf.Duration.TotalSeconds;
                    if (useTrimmed && mf.MediaType != "Image")
                    {
                        double start = mf.StartTime.TotalSeconds;
                        double end = mf.EndTime > TimeSpan.Zero ? mf.EndTime.TotalSeconds : mf.Duration.TotalSeconds;
                        clipDur = mf.IsReverseTrim ? (clipDur - (end - start)) : (end - start);
                    }
                    if (mf.MediaType != "Image") clipDur = AutoTrimmed(clipDur);
                    if (clipDur < minClipDur) minClipDur = clipDur;
                }
                // Example: clips of 4, 10 and 10 s with a 3 s crossfade cap the fade at 2 s, so
                // the total of 24 s drops by 2 × 2 to 20 s.
                if (xfadeDur > minClipDur / 2.0) xfadeDur = minClipDur / 2.0;
                // A fade of 0.01 s or less counts as no crossfade and takes nothing off.
                if (xfadeDur > 0.01) totalVideoSec -= (videoFiles.Count - 1) * xfadeDur;
            }

            // Audio lengths use only the start and end range. Neither reverse trim nor auto trim
            // is applied to audio here.
            double totalAudioSec = 0;
            foreach (var mf in audioFiles)
            {
                double start = mf.StartTime.TotalSeconds;
                double end = mf.EndTime > TimeSpan.Zero ? mf.EndTime.TotalSeconds : mf.Duration.TotalSeconds;
                double dur = mf.Duration.TotalSeconds;
                if (useTrimmed) totalAudioSec += (end - start);
                else totalAudioSec += dur;
            }
            // This uses the same crossfade rule as the visual track: the fade is capped at half
            // the shortest audio clip, and each joint subtracts it once.
            if (settings.Crossfade && audioFiles.Count >= 2)
            {
                double xfadeDur = settings.CrossfadeDuration;
                double minClipDur = double.MaxValue;
                foreach (var mf in audioFiles)
                {
                    double clipDur = mf.Duration.TotalSeconds;
                    if (useTrimmed)
                    {
                        double start = mf.StartTime.TotalSeconds;
                        double end = mf.EndTime > TimeSpan.Zero ? mf.EndTime.TotalSeconds : mf.Duration.TotalSeconds;
                        clipDur = end - start;
                    }
                    if (clipDur < minClipDur) minClipDur = clipDur;
                }
                if (xfadeDur > minClipDur / 2.0) xfadeDur = minClipDur / 2.0;
                if (xfadeDur > 0.01) totalAudioSec -= (audioFiles.Count - 1) * xfadeDur;
            }

            // At most one track loops. Video loops only when it is shorter than the audio, audio
            // loops only when it is longer than the video, and equal lengths loop neither.
            bool shouldLoopVideo = mixLoopVideo && (totalVideoSec < totalAudioSec);
            bool shouldLoopAudio = mixLoopAudio && (totalVideoSec > totalAudioSec);

            double targetDuration = totalVideoSec;
            string args = "";

            // The video's own sound is mixed in only when it is not muted and ffprobe finds an
            // audio stream in the merged video.
            bool videoHasAudio = await HasAudioTrackAsync(tempVideo);
            bool shouldMix = !mixMuteVideo && videoHasAudio;

            // Only the looping-video command re-encodes with this encoder. The other two commands
            // copy the merged video stream unchanged.
            string videoEnc = CommandBuilder.GetVideoEnc(settings.Quality, settings.OutputFormat, false, _gpuVideoEncoder);

            if (shouldLoopVideo)
            {
                // -stream_loop -1 repeats the video without end, and -t cuts the result at the
                // audio length. amix with duration=first follows the looped video's audio, so -t
                // ends the mix as well.
                targetDuration = totalAudioSec;
                if (shouldMix)
                    args = $"-stream_loop -1 -i \"{tempVideo}\" -i \"{tempAudio}\" -filter_complex \"[0:a][1:a]amix=inputs=2:duration=first[a]\" -map 0:v:0 -map \"[a]\" {videoEnc} -c:a aac -t {targetDuration.ToString(CultureInfo.InvariantCulture)} -y \"{outputPath}\"";
                else
                    args = $"-stream_loop -1 -i \"{tempVideo}\" -i \"{tempAudio}\" -map 0:v:0 -map 1:a {videoEnc} -c:a aac -t {targetDuration.ToString(CultureInfo.InvariantCulture)} -y \"{outputPath}\"";
            }
            else if (shouldLoopAudio && totalAudioSec > 0.1)
            {
                // Audio loops only when its merged length is over 0.1 s, and the output is cut to
                // the video length.
                targetDuration = totalVideoSec;
                if (shouldMix)
                    args = $"-i \"{tempVideo}\" -stream_loop -1 -i \"{tempAudio}\" -filter_complex \"[0:a][1:a]amix=inputs=2:duration=first[a]\" -map 0:v:0 -map \"[a]\" -c:v copy -c:a aac -t {targetDuration.ToString(CultureInfo.InvariantCulture)} -y \"{outputPath}\"";
                else
                    args = $"-i \"{tempVideo}\" -stream_loop -1 -i \"{tempAudio}\" -map 0:v:0 -map 1:a -c:v copy -c:a aac -t {targetDuration.ToString(CultureInfo.InvariantCulture)} -y \"{outputPath}\"";
            }
            else
            {
                // With no looping, the output stops at the shorter track. For example, 30 s of
                // video and 20 s of audio give 20 s.
                targetDuration = Math.Min(totalVideoSec, totalAudioSec);
                // duration=first ends the mix with the video's own audio stream. -map "[a]" takes
                // the mixed result in place of either input's audio.
                if (shouldMix)
                    args = $"-i \"{tempVideo}\" -i \"{tempAudio}\" -filter_complex \"[0:a][1:a]amix=inputs=2:duration=first[a]\" -map 0:v:0 -map \"[a]\" -c:v copy -c:a aac -t {targetDuration.ToString(CultureInfo.InvariantCulture)} -y \"{outputPath}\"";
                else
                    args = $"-i \"{tempVideo}\" -i \"{tempAudio}\" -map 0:v:0 -map 1:a -c:v copy -c:a aac -t {targetDuration.ToString(CultureInfo.InvariantCulture)} -y \"{outputPath}\"";
            }

            // Phase 3: Combine (90% - 100%)
            await RunFFmpegWithProgressAsync(args, token, null, 90, 100, "Merging Mixed Media", TimeSpan.FromSeconds(targetDuration));
            // Progress is set to 100 by hand once FFmpeg returns, whatever its last reported
            // percent was.
            UpdateProgressBar(100);
            UpdateStatus("Merge Completed | 100%");
        }
        finally
        {
            // Cleanup
            try { if (Directory.Exists(tempFolder)) Directory.Delete(tempFolder, true); } catch { }
        }
    }

    /// <summary>
    /// Builds one FFmpeg argument string for a single chunk. It adds crop, rotation, scaling to the
    /// target resolution (with a centred slow zoom for images when zoomInDirection is set), fades,
    /// frame rate and pixel format, then the encoder and a silent track when the source has no
    /// audio. seekArgs and durationArgs are pasted in as given, so each must end with its own
    /// space. A null mediaFile means no crop, no rotation and non-image scaling.
    /// </summary>
    private string BuildSafeVideoCommand(string inputFile, string outputFile, MergeSettings settings, string seekArgs, string durationArgs, double chunkDuration, bool hasAudio = true, bool applyFadeIn = false, double fadeInDuration = 1, bool applyFadeOut = false, double fadeOutDuration = 1, bool isTransparent = false, MediaFile mediaFile = null, bool? zoomInDirection = null)
    {
        string rotateFlip = mediaFile?.OutputRotateFlip ?? "None";
        string ratio = mediaFile?.OutputRatio ?? "Original";

        var vfChain = new List<string>();
        
        // Crop filter first
        if (mediaFile != null && mediaFile.CropWidth > 0 && mediaFile.CropHeight > 0)
        {
            // The crop comes before rotation, so its coordinates refer to the source as stored.
            vfChain.Add($"crop={mediaFile.CropWidth}:{mediaFile.CropHeight}:{mediaFile.CropX}:{mediaFile.CropY}");
        }

        // Rotation/Flip
        switch (rotateFlip)
        {
            // transpose=1 turns 90° clockwise and transpose=2 turns 90° counter-clockwise. 180° is
            // two counter-clockwise turns, and any other value adds no filter.
            case "90 CW": vfChain.Add("transpose=1"); break;
            case "90 CCW": vfChain.Add("transpose=2"); break;
            case "180": vfChain.Add("transpose=2,transpose=2"); break;
        }

        // Scale to match target settings (crop/fit)
        if (mediaFile?.MediaType == "Image")
        {
            if (zoomInDirection.HasValue)
            {
                // The zoom is sized from the cropped area when a crop is set, or else from the
                // original image size.
                double w = mediaFile.CropWidth > 0 ? mediaFile.CropWidth : mediaFile.OriginalSize.Width;
                double h = mediaFile.CropHeight > 0 ? mediaFile.CropHeight : mediaFile.OriginalSize.Height;
                double srcRatio = w / h;
                double targetRatio = (double)settings.Resolution.Width / settings.Resolution.Height;
                
                int zoomW, zoomH;
                // With CropToFit the image is sized to cover the frame; otherwise it is sized to
                // fit inside it. For a 4000×3000 source (ratio 1.333) and a 1920×1080 target
                // (ratio 1.778), cover gives 1920×1440, later cropped to 1080 high. Fit gives
                // 1440×1080, later padded to 1920 wide.
                if (settings.CropToFit)
                {
                    if (srcRatio > targetRatio)
                    {
                        zoomH = settings.Resolution.Height;
                        zoomW = (int)Math.Round(zoomH * srcRatio);
                    }
                    else
                    {
                        zoomW = settings.Resolution.Width;
                        zoomH = (int)Math.Round(zoomW / srcRatio);
                    }
                }
                else
                {
                    if (srcRatio > targetRatio)
                    {
                        zoomW = settings.Resolution.Width;
                        zoomH = (int)Math.Round(zoomW / srcRatio);
                    }
                    else
                    {
                        zoomH = settings.Resolution.Height;
                        zoomW = (int)Math.Round(zoomH * srcRatio);
                    }
                }
                
                // Both sides are kept even, as 4:2:0 output needs, with at least 2 pixels on each
                // side.
                if (zoomW % 2 != 0) zoomW--;
                if (zoomH % 2 != 0) zoomH--;
                if (zoomW < 2) zoomW = 2;
                if (zoomH < 2) zoomH = 2;
                
                // chunkFrames is the chunk length in frames; e.g. 5 s at 30 fps gives 150, so the
                // zoom moves by 0.1 across the chunk. The minimum of 1 avoids dividing by zero in
                // the filter.
                int chunkFrames = (int)Math.Round(chunkDuration * settings.FrameRate);
                if (chunkFrames < 1) chunkFrames = 1;
                
                // Zoompan limits: maximum supported width/height is 8192
                int upW = zoomW * 2;
                int upH = zoomH * 2;
                // The zoom works from a source at twice the zoom size. Example: a 5000×4000 zoom
                // gives 10000×8000, scaled by min(8192/10000, 8192/8000) = 0.8192 to 8192×6554.
                if (upW > 8192 || upH > 8192)
                {
                    double scaleMax = Math.Min(8192.0 / upW, 8192.0 / upH);
                    upW = (int)Math.Round(upW * scaleMax);
                    upH = (int)Math.Round(upH * scaleMax);
                    if (upW % 2 != 0) upW--;
                    if (upH % 2 != 0) upH--;
                }
                if (upW < 2) upW = 2;
                if (upH < 2) upH = 2;
                
                // The source is converted to planar RGB before zoompan.
                vfChain.Add($"scale={upW}:{upH}:flags=lanczos,format=gbrp");
                
                if (zoomInDirection.Value)
                {
                    // Zoom-in goes from 1.0 to 1.1 over chunkFrames frames, and zoom-out from 1.1
                    // to 1.0, floored at 1.0. x and y keep the view centred.
                    vfChain.Add($"zoompan=z='max(1.0,1.0+0.1*on/{chunkFrames})':x='round(iw/2-(iw/zoom/2))':y='round(ih/2-(ih/zoom/2))':d=1:s={zoomW}x{zoomH}:fps={settings.FrameRate}");
                }
                else
                {
                    // Here "on" is the output frame number, so the zoom reaches exactly 1.0 at the
                    // chunk's last frame. d=1 makes each input frame yield one output frame of
                    // size zoomW×zoomH.
                    vfChain.Add($"zoompan=z='max(1.0,1.1-0.1*on/{chunkFrames})':x='round(iw/2-(iw/zoom/2))':y='round(ih/2-(ih/zoom/2))':d=1:s={zoomW}x{zoomH}:fps={settings.FrameRate}");
                }
                
                // The zoomed frame is zoomW×zoomH, so it is cropped or padded, centred, to the
                // exact target resolution.
                if (settings.CropToFit)
                {
                    vfChain.Add($"crop={settings.Resolution.Width}:{settings.Resolution.Height}:(iw-ow)/2:(ih-oh)/2");
                }
                else
                {
                    vfChain.Add($"pad={settings.Resolution.Width}:{settings.Resolution.Height}:(ow-iw)/2:(oh-ih)/2:black");
                }
            }
            else
            {
                if (settings.CropToFit)
                {
                    // force_original_aspect_ratio=increase scales until both sides at least reach
                    // the target, and the centred crop then trims the overflow. The decrease
                    // branch fits inside the target and pads with black.
                    vfChain.Add($"scale={settings.Resolution.Width}:{settings.Resolution.Height}:force_original_aspect_ratio=increase:flags=lanczos");
                    vfChain.Add($"crop={settings.Resolution.Width}:{settings.Resolution.Height}:(iw-ow)/2:(ih-oh)/2");
                }
                else
                {
                    vfChain.Add($"scale={settings.Resolution.Width}:{settings.Resolution.Height}:force_original_aspect_ratio=decrease:flags=lanczos");
                    vfChain.Add($"pad={settings.Resolution.Width}:{settings.Resolution.Height}:(ow-iw)/2:(oh-ih)/2:black");
                }
            }
        }
        else
        {
            if (settings.CropToFit)
            {
                vfChain.Add($"scale={settings.Resolution.Width}:{settings.Resolution.Height}:force_original_aspect_ratio=increase:flags=lanczos");
                vfChain.Add($"crop={settings.Resolution.Width}:{settings.Resolution.Height}:(iw-ow)/2:(ih-oh)/2");
            }
            else
            {
                vfChain.Add($"scale={settings.Resolution.Width}:{settings.Resolution.Height}:force_original_aspect_ratio=decrease:flags=lanczos");
                vfChain.Add($"pad={settings.Resolution.Width}:{settings.Resolution.Height}:(ow-iw)/2:(oh-ih)/2:black");
            }
        }

        // Fade filters
        if (applyFadeIn)
        {
            // The fade-in always starts at the chunk's first second, st=0.
            vfChain.Add($"fade=t=in:st=0:d={fadeInDuration.ToString(CultureInfo.InvariantCulture)}");
        }
        
        if (applyFadeOut)
        {
            // The fade-out is placed to end with the chunk, floored at 0. A 5 s chunk with a 1 s
            // fade starts it at 4 s; a 0.5 s chunk starts it at 0.
            double fadeOutStart = chunkDuration - fadeOutDuration;
            if (fadeOutStart < 0) fadeOutStart = 0;
            vfChain.Add($"fade=t=out:st={fadeOutStart.ToString(CultureInfo.InvariantCulture)}:d={fadeOutDuration.ToString(CultureInfo.InvariantCulture)}");
        }

        // FPS, format
        string pixFmt = isTransparent ? "yuva444p10le" : "yuv420p";
        // These come last so every chunk built here shares one frame rate, square pixels and one
        // pixel format. Transparent output uses 10-bit 4:4:4 with an alpha plane.
        vfChain.Add($"fps={settings.FrameRate},setsar=1,format={pixFmt}");

        // Video encoder
        string videoEnc = CommandBuilder.GetVideoEnc(settings.Quality, settings.OutputFormat, isTransparent, _gpuVideoEncoder);

        // Build audio filters for fade
        var audioFilters = new List<string>();
        // The audio fades reuse the video fades' start times and lengths, so sound and picture
        // fade together.
        if (applyFadeIn)
        {
            audioFilters.Add($"afade=t=in:st=0:d={fadeInDuration.ToString(CultureInfo.InvariantCulture)}");
        }
        if (applyFadeOut)
        {
            double fadeOutStart = chunkDuration - fadeOutDuration;
            if (fadeOutStart < 0) fadeOutStart = 0;
            audioFilters.Add($"afade=t=out:st={fadeOutStart.ToString(CultureInfo.InvariantCulture)}:d={fadeOutDuration.ToString(CultureInfo.InvariantCulture)}");
        }
        // -af is left out entirely when there are no fades.
        string afArg = audioFilters.Count > 0 ? "-af \"" + string.Join(",", audioFilters) + "\" " : "";

        // Build final command
        string extraShortest = "";
        string inputPart;
        string mapPart;
        if (hasAudio)
        {
            inputPart = "-i \"" + inputFile + "\"";
            // "0:a?" maps the source audio only if it exists, so a file without audio does not
            // make FFmpeg fail.
            mapPart = "-map 0:v:0 -map 0:a?";
        }
        else
        {
            // No source audio — add silent audio track
            if (mediaFile?.MediaType == "Image")
            {
                // An image is looped at the output frame rate, and a silent stereo 44.1 kHz source
                // from lavfi becomes input 1.
                inputPart = $"-loop 1 -r {settings.FrameRate} -i \"{inputFile}\" -f lavfi -i anullsrc=channel_layout=stereo:sample_rate=44100";
            }
            else
            {
                inputPart = "-i \"" + inputFile + "\" -f lavfi -i anullsrc=channel_layout=stereo:sample_rate=44100";
            }
            mapPart = "-map 0:v:0 -map 1:a";
            // anullsrc never ends, so -shortest stops the output when the other stream ends.
            extraShortest = "-shortest ";
        }

        // seekArgs sits before the first -i, so it applies to the first input. durationArgs
        // follows the inputs, so it limits the output. The audio is always encoded as 44.1 kHz
        // stereo AAC.
        string cmd = seekArgs + inputPart + " " + durationArgs + mapPart + " " + extraShortest + "-vf \"" + string.Join(",", vfChain) + "\" " + videoEnc + " " + afArg + "-c:a aac -ar 44100 -ac 2 -movflags +faststart -y \"" + outputFile + "\"";
        return cmd;
    }

    /// <summary>
    /// Asks ffprobe for the pixel format of the first video stream. It returns false when the
    /// process cannot start, prints nothing, or throws.
    /// </summary>
    private async Task<bool> HasAlphaChannel(string filePath)
    {
        return await Task.Run(async () =>
        {
            try
            {
                string args = "-v error -select_streams v:0 -show_entries stream=pix_fmt -of default=noprint_wrappers=1:nokey=1 \"" + filePath + "\"";
                var startInfo = new ProcessStartInfo(ResolveToolPath("ffprobe")) { Arguments = args, UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (var proc = Process.Start(startInfo))
                {
                    string output = "";
                    if (proc != null)
                    {
                        // Standard output is read to the end before waiting for exit, so a full
                        // output pipe cannot stall ffprobe.
                        output = (await proc.StandardOutput.ReadToEndAsync()).Trim();
                        await proc.WaitForExitAsync();
                    }
                    // A pixel-format name containing the letter "a" counts as alpha, as in rgba or
                    // yuva420p, except the grayscale formats, whose "gray" holds one.
                    return !output.StartsWith("gray") && output.Contains("a");
                }
            }
            catch { return false; }
        });
    }
    /// <summary>
    /// Lists the index of every audio stream. Any non-blank output means at least one audio track.
    /// A failure, or a process that does not start, gives false.
    /// </summary>
    internal async Task<bool> HasAudioTrackAsync(string filePath)
    {
        return await Task.Run(async () =>
        {
            try
            {
                string args = "-v error -select_streams a -show_entries stream=index -of default=noprint_wrappers=1:nokey=1 \"" + filePath + "\"";
                var startInfo = new ProcessStartInfo(ResolveToolPath("ffprobe")) { Arguments = args, UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (var proc = Process.Start(startInfo))
                {
                    string output = "";
                    if (proc != null)
                    {
                        output = (await proc.StandardOutput.ReadToEndAsync()).Trim();
                        await proc.WaitForExitAsync();
                    }
                    return !string.IsNullOrWhiteSpace(output);
                }
            }
            catch { return false; }
        });
    }

    /// <summary>
    /// With rows selected, this checks or creates the output folder, marks each row Ready, and
    /// queues all of them as one BatchConvertJob paired with their rows. With nothing selected, it
    /// starts the queue if jobs are waiting, or else warns the user.
    /// </summary>
    private void btnConvert_Click(object sender, RoutedEventArgs e)
    {
        logger.LogUserAction("Button Clicked", "Convert clicked");
        try
        {
            if (listViewMedia.SelectedItems.Count > 0)
            {
                if (string.IsNullOrEmpty(outputFolder))
                {
                    ShowCustomMessageBox("Please select a valid output folder.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                try
                {
                    if (!Directory.Exists(outputFolder))
                    {
                        // Creating the folder can fail (bad path, no access). The error is shown
                        // and nothing is queued.
                        Directory.CreateDirectory(outputFolder);
                    }
                }
                catch (Exception ex)
                {
                    ShowCustomMessageBox("Failed to create export folder: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var selectedItems = new System.Collections.Generic.List<(MediaFile, MediaFileRowItem)>();
                foreach (MediaFileRowItem selectedRow in listViewMedia.SelectedItems)
                {
                    selectedRow.Status = "Ready";
                    // Each job gets the Clone() result of the row's MediaFile together with the
                    // row, which is used later for status updates.
                    selectedItems.Add((selectedRow.MediaFile.Clone(), selectedRow));
                }

                var batchJob = new BatchConvertJob(selectedItems);
                EnqueueJob(batchJob, true);
            }
            else
            {
                // The queue count is checked under the queue's lock. ProcessQueueAsync is started
                // without awaiting it, so this handler returns at once.
                lock (_conversionQueue)
                {
                    if (_conversionQueue.Count > 0)
                    {
                        _ = ProcessQueueAsync();
                    }
                    else
                    {
                        ShowCustomMessageBox("Please select one or more media files to convert or add to queue.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any other error is logged and shown to the user instead of escaping the click
            // handler.
            logger.Log($"btnConvert_Click error: {ex}", "INFO");
            ShowCustomMessageBox("Error starting conversion: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

        /// <summary>
        /// Writes the image to outputPath at most targetSizeMb in size. For JPEG and WebP it first
        /// searches for the highest quality that fits at full size. When nothing fits, it searches
        /// for the largest scale that fits at quality 15, then searches quality again at that
        /// scale. After writing, it lowers quality in steps of 2 if the file on disk is still too
        /// large.
        /// </summary>
        private void CompressImageToTargetSize(MagickImage image, string outputPath, double targetSizeMb)
        {
            // Megabytes use 1024 × 1024 bytes, so 0.5 gives 524288.
            long maxBytes = (long)(targetSizeMb * 1024.0 * 1024.0);
            string ext = System.IO.Path.GetExtension(outputPath).ToLowerInvariant();
            logger?.Log($"CompressImageToTargetSize: targetSizeMb={targetSizeMb:F6}, targetSizeBytes={maxBytes}, ext={ext}");

            // fmt selects the encoder for the trial writes. Any extension other than .png or .webp
            // is tried as JPEG.
            MagickFormat fmt = MagickFormat.Jpeg;
            if (ext == ".png") fmt = MagickFormat.Png;
            else if (ext == ".webp") fmt = MagickFormat.WebP;
            if (ext == ".jpg" || ext == ".jpeg") image.Format = MagickFormat.Jpeg;
            else if (ext == ".webp") image.Format = MagickFormat.WebP;

            uint bestQuality = 90;
            double bestScale = 1.0;
            bool needsScaling = false;

            if (ext == ".jpg" || ext == ".jpeg" || ext == ".webp")
            {
                // Try at original resolution first
                uint minQTest = 15, maxQTest = 95, passQ = 0;
                // This is a binary search over qualities 15–95. Seven halvings cover the 81
                // values, and passQ ends as the highest quality that fit, or 0 if none did. The
                // first try is 55: if it fits, the range becomes 56–95 and the next try is 75.
                for (int i = 0; i < 7; i++)
                {
                    uint midQ = (minQTest + maxQTest) / 2;
                    image.Quality = midQ;
                    using (var ms = new System.IO.MemoryStream())
                    {
                        image.Write(ms, fmt);
                        logger?.Log($"Quality search: q={midQ}, size={ms.Length} bytes (target={maxBytes})");
                        if (ms.Length <= maxBytes)
                        {
                            passQ = midQ;
                            minQTest = midQ + 1;
                        }
                        else
                        {
                            maxQTest = midQ - 1;
                        }
                    }
                    if (minQTest > maxQTest) break;
                }

                // passQ stays 0 unless some quality of at least 15 fit.
                if (passQ >= 15)
                {
                    bestQuality = passQ;
                    bestScale = 1.0;
                    needsScaling = false;
                    logger?.Log($"Fits at original resolution: quality={bestQuality}");
                }
                else
                {
                    needsScaling = true;
                    logger?.Log($"Does not fit at original resolution, scaling needed.");
                }
            }
            else if (ext == ".png")
            {
                // PNG has no quality to search, so it is scaled only when the original does not
                // fit at the quality it is written with below.
                image.Quality = bestQuality;
                using var ms = new System.IO.MemoryStream();
                image.Write(ms, fmt);
                // PNG has no quality search, so it is either written at full size or sent to
                // scaling.
                needsScaling = ms.Length > maxBytes;
            }
            else
            {
                // Extensions other than JPEG, WebP and PNG go straight to scaling.
                needsScaling = true;
            }

            if (needsScaling)
            {
                // This is a binary search on scale between 0.01 and 0.99 at a fixed quality of 15,
                // keeping the largest scale that fit. The first try is 0.5: if it fits, the next
                // is 0.745. If no tried scale fits, 0.05 is used.
                double minScale = 0.01, maxScale = 0.99, bestValidScale = 0.05;
                uint fixedQ = 15;
                for (int i = 0; i < 8; i++)
                {
                    double midScale = (minScale + maxScale) / 2.0;
                    using (var tempClone = new MagickImage(image))
                    {
                        uint tw = (uint)Math.Round(image.Width * midScale), th = (uint)Math.Round(image.Height * midScale);
                        // A size under 16 pixels on either side counts as too small, so the range
                        // moves up, away from it, without encoding.
                        if (tw < 16 || th < 16) { minScale = midScale; continue; }
                        tempClone.Resize(tw, th);
                        tempClone.Quality = fixedQ;
                        using (var ms = new System.IO.MemoryStream()) {
                            tempClone.Write(ms, fmt);
                            logger?.Log($"Scale search: scale={midScale:F4} ({tw}x{th}), size={ms.Length} bytes");
                            if (ms.Length <= maxBytes) { bestValidScale = midScale; minScale = midScale; }
                            else { maxScale = midScale; }
                        }
                    }
                }
                bestScale = bestValidScale;
                logger?.Log($"Optimal scale selected: {bestScale:F4}");

                // Fine-tune quality at selected scale
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".webp")
                {
                    // Quality is searched again at the chosen scale, with each side held to at
                    // least 16 pixels. passQFine starts at 15, so 15 is used when no quality fits.
                    using var tempClone = new MagickImage(image);
                    uint tw = (uint)Math.Round(image.Width * bestScale), th = (uint)Math.Round(image.Height * bestScale);
                    if (tw < 16) tw = 16; if (th < 16) th = 16;
                    tempClone.Resize(tw, th);

                    uint minQFine = 15, maxQFine = 95, passQFine = 15;
                    for (int i = 0; i < 7; i++)
                    {
                        uint midQ = (minQFine + maxQFine) / 2;
                        tempClone.Quality = midQ;
                        using (var ms = new System.IO.MemoryStream()) {
                            tempClone.Write(ms, fmt);
                            logger?.Log($"Quality fine-tune at scale: q={midQ}, size={ms.Length} bytes");
                            if (ms.Length <= maxBytes) { passQFine = midQ; minQFine = midQ + 1; }
                            else { maxQFine = midQ - 1; }
                        }
                                if (minQFine > maxQFine) break;
                    }
                bestQuality = passQFine;
                logger?.Log($"Fine-tuned quality selected: {bestQuality}");
                }
            }

            // Apply actual quality and write
            using (var final = new MagickImage(image))
            {
                // The final write repeats the chosen resize on a fresh copy, with the same
                // 16-pixel floor, then applies the chosen quality.
                if (needsScaling)
                {
                    uint tw = (uint)Math.Round(image.Width * bestScale), th = (uint)Math.Round(image.Height * bestScale);
                    if (tw < 16) tw = 16; if (th < 16) th = 16;
                    final.Resize(tw, th);
                }
                final.Quality = bestQuality;
                final.Write(outputPath);
            }

            // Final verification and fallback
            var fileInfo = new System.IO.FileInfo(outputPath);
            logger?.Log($"Final output written to disk: {fileInfo.Length} bytes (target={maxBytes})");
            // For JPEG and WebP only, the written file is reread and its quality lowered by 2 per
            // step until it fits. The steps stop before going below 5, so a file can still end
            // over the target. Example: a read quality of 70 tries 68, 66, and so on. A read
            // quality of 0 falls back to bestQuality.
            if (fileInfo.Exists && fileInfo.Length > maxBytes)
            {
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".webp")
                {
                logger?.Log($"File size ({fileInfo.Length}) exceeds target. Applying quality reduction fallback...");
                using var fin = new MagickImage(outputPath);
                uint curQ = fin.Quality; if (curQ == 0) curQ = bestQuality;
                uint startQ = curQ > 10 ? curQ - 2 : 10;
                for (uint q = startQ; q >= 5; q -= 2)
                {
                    fin.Quality = q; fin.Write(outputPath); fileInfo.Refresh();
                    logger?.Log($"Fallback: reduced quality to {q}, new size={fileInfo.Length} bytes");
                    if (fileInfo.Length <= maxBytes) break;
                }
                }
            }
        }

        /// <summary>
        /// item may be null, but mf must not be.
        /// </summary>
        private void FinishSuccess(MediaFileRowItem item, MediaFile mf)
        {
            UpdateProgressBar(100);
        if (item != null) item.Status = "Success";
        mf.Status = "Success";
        }

        /// <summary>
        /// Deletes outputPath, retrying up to 8 times at 250 ms apart when the delete throws. A
        /// file that is already gone counts as done. The last failure is logged, not thrown.
        /// </summary>
        internal async Task DeletePartialOutputFileAsync(string outputPath)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                return;
            }
            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    if (File.Exists(outputPath))
                    {
                        File.Delete(outputPath);
                        logger.Log("Deleted cancelled partial output: " + outputPath);
                    }
                    break;
                }
                catch (Exception ex)
                {
                    if (attempt == 7)
                    {
                        logger.Log("Could not delete cancelled partial output " + outputPath + ": " + ex.Message);
                        break;
                    }
                    await Task.Delay(250);
                }
            }
        }

        /// <summary>
        /// Only videos, and only when a GPU encoder is configured, try the GPU first. Cancellation
        /// is rethrown with no CPU retry. Any other GPU error deletes the partial output, resets
        /// progress, and reruns the job with the CPU encoder. Other media go straight to the CPU
        /// command, and a CPU failure reaches the caller.
        /// </summary>
        private async Task RunConversionWithGpuFallbackAsync(ProcessingJob job, string outputPath, MediaFile mf, CancellationToken token)
        {
            if (mf.MediaType == "Video" && !string.IsNullOrWhiteSpace(_gpuVideoEncoder))
            {
                try
                {
                    UpdateStatus("Converting 0% | " + GetStatusDisplayName(mf));
                    string argsGpu = CommandBuilder.BuildFFmpegArgs(job, outputPath, _gpuVideoEncoder);
                    await RunFFmpegWithProgressAsync(argsGpu, token, mf, 0, 100, "Converting", null);
                    return; // GPU success!
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception gpuEx)
                {
                    logger.Log($"GPU conversion failed for {mf.FileName}. Falling back to CPU. {gpuEx}");
                    if (File.Exists(outputPath))
                    {
                        try { File.Delete(outputPath); } catch { }
                    }
                    UpdateProgressBar(0);
                    UpdateStatus("GPU failed. Retrying with CPU | " + GetStatusDisplayName(mf));
                }
            }

            // A null encoder makes BuildFFmpegArgs build the CPU command.
            string argsCpu = CommandBuilder.BuildFFmpegArgs(job, outputPath, null);
            await RunFFmpegWithProgressAsync(argsCpu, token, mf, 0, 100, "Converting", null);
        }
    }
}
