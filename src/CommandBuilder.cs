/*
 * Turns a ProcessingJob into a single ffmpeg argument string. BuildFFmpegArgs checks that the
 * input file exists, then hands off to one of three builders: audio extraction, removal of a
 * middle segment (reverse trim), or a normal conversion. Each video builder first settles the
 * output width, height and frame rate through NormalizeMediaParams. It then assembles a filter
 * chain (source crop, rotation and flips, scale with crop or pad, frame rate and pixel format) and
 * appends encoder flags. Those flags come either from a 1–100 quality slider or, when a target
 * size in MB is set, from a bitrate derived from that size and the clip duration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace FLEXConvertor
{
    public static class CommandBuilder
    {
        /// <summary>
        /// Passed to -movflags by both video builders; ffmpeg's faststart moves the MP4/MOV index
        /// to the start of the file.
        /// </summary>
        private const string MOVFLAGS = "+faststart";

        /// <summary>
        /// Limits value to the inclusive range [min, max], assuming min &lt;= max; for example
        /// Clamp(8000, 64, 7680) returns 7680.
        /// </summary>
        private static int Clamp(int value, int min, int max) {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Writes seconds with at most three decimals and a '.' separator whatever the current
        /// culture, so ffmpeg reads it the same on any locale; 12.34567 becomes "12.346" and 5.0
        /// becomes "5".
        /// </summary>
        private static string ToFF(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Backslash-escapes double quotes so the path can sit inside the quoted -i argument; null
        /// becomes an empty string.
        /// </summary>
        private static string CleanPath(string p) => p?.Replace("\"", "\\\"") ?? "";

        /// <summary>
        /// Normalizes media parameters to make them safe and compatible with ffmpeg rules.
        /// Returns (width, height, fps)
        /// </summary>
        public static (int width, int height, int fps) NormalizeMediaParams(ProcessingJob job)
        {
            // An explicit job setting wins; a value of 0 or less means the source's own size or
            // frame rate is used instead.
            int w = job.Width > 0 ? job.Width : job.OriginalWidth;
            int h = job.Height > 0 ? job.Height : job.OriginalHeight;
            // The frame rate is rounded to a whole number, so a 29.97 source gives 30; with no
            // known source rate, 25 is used.
            int fps = job.Fps > 0 ? job.Fps : (int)Math.Round(job.OriginalFps > 0 ? job.OriginalFps : 25);

            // Fallbacks if zero
            if (w <= 0) w = 1920;
            if (h <= 0) h = 1080;

            // FFmpeg rotation swaps width and height if 90 or 270 degrees
            if (job.Rotation == "90CW" || job.Rotation == "90CCW")
            {
                // Swapping makes the target box match the frame after the transpose filter added
                // in BuildGeometryFilters; 180 degrees keeps the orientation and is not swapped.
                // Example: 1281x721 with 90CW becomes 721x1281.
                int tempWidth = w;
                w = h;
                h = tempWidth;
            }
            
            // x264 compatibility: must be even numbers
            w = w - (w % 2);
            // Subtracting the remainder rounds an odd value down, so 721x1281 becomes 720x1280.
            h = h - (h % 2);

            // Safety bounds check (avoid resizing errors or massively resizing)
            w = Clamp(w, 64, 7680);
            // Limits are width 64–7680, height 64–4320 and fps 1–120; a 10000x200 request ends up
            // as 7680x200.
            h = Clamp(h, 64, 4320);
            fps = Clamp(fps, 1, 120);

            // The returned size is the exact output frame size used by the scale and crop or pad
            // filters.
            return (w, h, fps);
        }

        /// <summary>
        /// Determines the video encoding parameters mapped from slider quality (1-100 -> CRF 51-0).
        /// </summary>
        public static string GetVideoEnc(int quality, string format, bool isTransparent, string hardwareEncoder = null)
        {
            // The checks run in this order: PNG, transparent MOV, WebM, GIF, a hardware encoder,
            // then libx264. Format matching is case-insensitive because the value is upper-cased.
            if (format.ToUpper() == "PNG SEQUENCE" || format.ToUpper() == "PNG_SEQUENCE" || format.ToUpper() == "PNG")
            {
                return "-c:v png";
            }

            if (format.ToUpper() == "MOV" && isTransparent)
            {
                // Transparent MOV uses ProRes 4444 (profile 4) with a 10-bit alpha pixel format
                // and ignores the quality slider.
                return "-c:v prores_ks -profile:v 4 -vendor apl0 -pix_fmt yuva444p10le";
            }

            if (format.ToUpper() == "WEBM")
            {
                // Example: quality 70 gives 15 + (int)10.5 = 25. Lower quality gives a higher CRF,
                // which means more compression.
                int crf = 15 + (int)((100 - quality) * 0.35); // 15 to 50
                // The clamp keeps out-of-range quality values inside VP9's 0–63 CRF range.
                crf = Clamp(crf, 0, 63);
                // -b:v 0 makes VP9 run in pure constant-quality mode, driven only by the CRF.
                return $"-c:v libvpx-vp9 -crf {crf} -b:v 0 -pix_fmt yuv420p";
            }

            if (format.ToUpperInvariant() == "GIF")
            {
                return "-c:v gif";
            }

            // A non-blank hardware encoder name takes precedence over libx264; unrecognized names
            // still end up on libx264 inside GetHardwareVideoEnc.
            if (!string.IsNullOrWhiteSpace(hardwareEncoder))
                return GetHardwareVideoEnc(quality, hardwareEncoder);

            return GetCpuVideoEnc(quality);
        }

        public static string GetCpuVideoEnc(int quality)
        {
            // Quality maps linearly to an x264 CRF, with the cast truncating: quality 80 gives
            // (int)10.2 = 10, and quality 1 gives 50.
            int crf = (int)((100 - quality) * 0.51);
            // Quality above 100 would give a negative CRF and quality below 0 one above 51; the
            // clamp holds the result to x264's 0–51.
            crf = Clamp(crf, 0, 51);
            return $"-c:v libx264 -preset medium -crf {crf} -pix_fmt yuv420p";
        }

        public static string GetHardwareVideoEnc(int quality, string encoderName)
        {
            // This is the same CRF-style number as the CPU path, passed as -cq, -global_quality or
            // QP depending on the vendor.
            int crf = (int)((100 - quality) * 0.51);
            crf = Clamp(crf, 0, 51);
            // The trimmed, lower-cased name is both matched against and written back into -c:v.
            string encoder = (encoderName ?? "").Trim().ToLowerInvariant();

            // Matching is by substring, so variants such as h264_nvenc and hevc_nvenc both take
            // this branch; if a name contains several keys, the first check wins.
            if (encoder.Contains("nvenc"))
                return $"-c:v {encoder} -preset p4 -cq {crf} -pix_fmt yuv420p";

            if (encoder.Contains("qsv"))
                return $"-c:v {encoder} -global_quality {crf} -look_ahead 1 -pix_fmt nv12";

            if (encoder.Contains("amf"))
                return $"-c:v {encoder} -quality balanced -rc cqp -qp_i {crf} -qp_p {crf} -pix_fmt yuv420p";

            // Media Foundation encoders ("_mf") get the raw slider value as -quality instead of
            // the CRF mapping.
            if (encoder.Contains("_mf"))
                return $"-c:v {encoder} -rate_control 3 -quality {quality} -hw_encoding 1";

            // Any name matching no vendor falls back to software x264.
            return GetCpuVideoEnc(quality);
        }

        /// <summary>
        /// Target Video File Size mode — uses a fixed video bitrate calculated from target size,
        /// instead of the quality-based CRF/CQ slider.
        /// </summary>
        public static string GetTargetSizeVideoEnc(double videoBitrateKbps, string format, bool isTransparent, string hardwareEncoder = null)
        {
            // Transparent MOV keeps ProRes and ignores the bitrate.
            if (format.ToUpper() == "MOV" && isTransparent)
            {
                return "-c:v prores_ks -profile:v 4 -vendor apl0 -pix_fmt yuva444p10le";
            }

            // The bitrate is rounded to whole kbps and used for both -b:v and -maxrate, with a
            // buffer twice that size; 1200.2 gives -b:v 1200k -maxrate 1200k -bufsize 2400k.
            int br = (int)Math.Round(videoBitrateKbps);

            if (format.ToUpper() == "WEBM")
            {
                return $"-c:v libvpx-vp9 -b:v {br}k -maxrate {br}k -bufsize {br * 2}k -pix_fmt yuv420p";
            }

            if (format.ToUpperInvariant() == "GIF")
            {
                return "-c:v gif";
            }

            // Vendor matching works the same way as in GetHardwareVideoEnc, but with bitrate
            // flags; an unmatched name falls through to libx264 below.
            if (!string.IsNullOrWhiteSpace(hardwareEncoder))
            {
                string encoder = hardwareEncoder.Trim().ToLowerInvariant();
                if (encoder.Contains("nvenc"))
                    return $"-c:v {encoder} -preset p4 -b:v {br}k -maxrate {br}k -bufsize {br * 2}k -pix_fmt yuv420p";
                if (encoder.Contains("qsv"))
                    return $"-c:v {encoder} -b:v {br}k -maxrate {br}k -bufsize {br * 2}k -pix_fmt nv12";
                if (encoder.Contains("amf"))
                    return $"-c:v {encoder} -quality balanced -b:v {br}k -maxrate {br}k -bufsize {br * 2}k -pix_fmt yuv420p";
                if (encoder.Contains("_mf"))
                    return $"-c:v {encoder} -b:v {br}k -maxrate {br}k -hw_encoding 1";
            }

            return $"-c:v libx264 -preset medium -b:v {br}k -maxrate {br}k -bufsize {br * 2}k -pix_fmt yuv420p";
        }

        /// <summary>
        /// Target Video File Size mode — audio encoder using fixed bitrate from target size calculation.
        /// </summary>
        public static string GetTargetSizeAudioEnc(string outPath, double audioBitrateKbps)
        {
            // The bitrate is held to 32–320 kbps, so 500 becomes 320 and 20 becomes 32.
            int br = (int)Math.Round(audioBitrateKbps);
            if (br < 32) br = 32;
            if (br > 320) br = 320;

            // The codec is chosen from the output file's extension. WAV and FLAC ignore the
            // bitrate, and any unrecognized extension gets MP3.
            string ext = outPath.ToLower();
            if (ext.EndsWith(".wav")) return "-c:a pcm_s16le -ar 44100 -ac 2";
            if (ext.EndsWith(".flac")) return "-c:a flac -ar 44100 -ac 2";
            if (ext.EndsWith(".aac") || ext.EndsWith(".m4a")) return $"-c:a aac -b:a {br}k -ar 44100 -ac 2";
            if (ext.EndsWith(".ogg")) return $"-c:a libvorbis -b:a {br}k -ar 44100 -ac 2";
            // WebM audio uses Opus at 48 kHz; the other lossy codecs use 44.1 kHz.
            if (ext.EndsWith(".webm")) return $"-c:a libopus -b:a {br}k -ar 48000 -ac 2";

            return $"-c:a libmp3lame -b:a {br}k -ar 44100 -ac 2";
        }

        /// <summary>
        /// Determines the audio encoder parameters mapped from slider quality (1-100 -> 64-320k + high quality codecs).
        /// </summary>
        public static string GetAudioEnc(string outPath, int quality)
        {
            // The whole path is lower-cased before the suffix checks, so the extension's case does
            // not matter.
            string ext = outPath.ToLower();
            if (ext.EndsWith(".wav")) return "-c:a pcm_s16le -ar 44100 -ac 2";
            if (ext.EndsWith(".flac")) return "-c:a flac -ar 44100 -ac 2";

            // Map quality (1-100) to bitrate kbps (64 to 320)
            int bitrate = 64 + (int)((quality / 100.0) * 256);

            // With the mapping above, quality 50 gives 64 + 128 = 192 kbps and quality 100 gives
            // 320 kbps.
            if (ext.EndsWith(".aac") || ext.EndsWith(".m4a")) return $"-c:a aac -b:a {bitrate}k -ar 44100 -ac 2";
            if (ext.EndsWith(".ogg")) return $"-c:a libvorbis -b:a {bitrate}k -ar 44100 -ac 2";
            if (ext.EndsWith(".webm")) return $"-c:a libopus -b:a {bitrate}k -ar 48000 -ac 2";

            // Default: MP3
            return $"-c:a libmp3lame -b:a {bitrate}k -ar 44100 -ac 2";
        }

        /// <summary>
        /// Builds the rotate and flip part of the chain. transpose=1 turns 90 degrees clockwise,
        /// transpose=2 turns counter-clockwise, and two counter-clockwise turns make 180. Flips
        /// come after rotation, and an empty string means nothing to add.
        /// </summary>
        private static string BuildGeometryFilters(ProcessingJob job) {
            var filters = new List<string>();
            if (job.Rotation == "90CW") filters.Add("transpose=1");
            else if (job.Rotation == "90CCW") filters.Add("transpose=2");
            else if (job.Rotation == "180") filters.Add("transpose=2,transpose=2");

            if (job.IsFlipH) filters.Add("hflip");
            if (job.IsFlipV) filters.Add("vflip");

            return string.Join(",", filters);
        }

        /// <summary>
        /// Fits the frame into exactly w x h. With crop, the image is scaled up to cover the box
        /// and the overflow is cut evenly from both sides; otherwise it is scaled down to fit and
        /// padded with black. Example: 1920x1080 into 1080x1080 with crop stays 1920x1080 and is
        /// cropped from x = 420; without crop it becomes about 1080x607 and is padded top and
        /// bottom.
        /// </summary>
        private static string BuildScaleFilters(ProcessingJob job, int w, int h, bool crop) {
            var filters = new List<string>();
            if (crop) {
                filters.Add($"scale={w}:{h}:force_original_aspect_ratio=increase:flags=lanczos");
                filters.Add($"crop={w}:{h}:(iw-ow)/2:(ih-oh)/2");
            } else {
                filters.Add($"scale={w}:{h}:force_original_aspect_ratio=decrease:flags=lanczos");
                filters.Add($"pad={w}:{h}:(ow-iw)/2:(oh-ih)/2:black");
            }
            return string.Join(",", filters);
        }

        /// <summary>
        /// fps resamples to a constant output rate, and setsar=1 makes pixels square after scaling.
        /// The format filter picks rgba when alpha must survive and yuv420p otherwise.
        /// </summary>
        private static string BuildPostFilters(int fps, bool keepAlpha = false) {
            string pixFmt = keepAlpha ? "rgba" : "yuv420p";
            return $"fps={fps},setsar=1,format={pixFmt}";
        }

        /// <summary>
        /// All audio is resampled to 44.1 kHz stereo before encoding.
        /// </summary>
        private static string BuildAudioFilters() {
            return "aresample=44100,aformat=channel_layouts=stereo";
        }

        /// <summary>
        /// Order matters: the user crop uses source pixel coordinates, so it must run before
        /// rotation. Scaling then uses the size from NormalizeMediaParams, which is already swapped
        /// for rotation. The crop is added only when both its width and height are positive.
        /// </summary>
        private static List<string> BuildVideoFilters(ProcessingJob job, int w, int h, int fps) {
            var filters = new List<string>();
            if (job.CropWidth > 0 && job.CropHeight > 0) {
                filters.Add($"crop={job.CropWidth}:{job.CropHeight}:{job.CropX}:{job.CropY}");
            }
            string geometry = BuildGeometryFilters(job);
            if (!string.IsNullOrEmpty(geometry)) filters.Add(geometry);
            // job.CenterCrop chooses crop-to-fill over padding.
            filters.Add(BuildScaleFilters(job, w, h, job.CenterCrop));
            filters.Add(BuildPostFilters(fps, job.KeepAlpha));
            return filters;
        }

        /// <summary>
        /// Throws FileNotFoundException before any work if the input file is missing. Audio
        /// extraction is checked first, so it takes precedence over IsReverseTrim.
        /// </summary>
        public static string BuildFFmpegArgs(ProcessingJob job, string output, string hardwareEncoder = null) {
            if (!File.Exists(job.InputFilePath)) throw new FileNotFoundException("Input file missing", job.InputFilePath);

            if (job.Operation == OperationType.ExtractAudio) {
                return BuildExtractAudio(job, output);
            }

            if (job.IsReverseTrim) {
                return BuildReverseTrim(job, output, hardwareEncoder);
            }

            return BuildNormal(job, output, hardwareEncoder);
        }

        private static string BuildNormal(ProcessingJob job, string output, string hardwareEncoder = null) {
            var (w, h, fps) = NormalizeMediaParams(job);
            var args = new List<string>();

            // Extensions in this list count as video outputs; any other extension, such as .mp3,
            // is treated as audio-only in target-size mode.
            string ext = Path.GetExtension(output).ToLowerInvariant();
            bool hasInputLengthInOutput = ext == ".mp4" || ext == ".mov" || ext == ".mkv" || ext == ".avi" || ext == ".flv" || ext == ".webm" || ext == ".gif";
            bool isImage = job.MediaType == "Image";

            // Placing -ss before -i makes ffmpeg seek in the input; a zero start adds nothing.
            if (job.StartTime.TotalSeconds > 0) args.Add("-ss " + ToFF(job.StartTime.TotalSeconds));

            if (isImage && hasInputLengthInOutput) {
                // A still image going into a video container is looped at the output frame rate,
                // so it becomes a stream that -t can cut.
                args.Add($"-loop 1 -r {fps} -i \"{CleanPath(job.InputFilePath)}\"");
            } else {
                args.Add("-i \"" + CleanPath(job.InputFilePath) + "\"");
            }

            // An EndTime of zero or one before StartTime adds no -t, so the rest of the input is
            // used; images going into a video container get 5 seconds instead.
            var duration = job.EndTime - job.StartTime;
            if (duration.TotalSeconds > 0) {
                args.Add("-t " + ToFF(duration.TotalSeconds));
            } else if (isImage && hasInputLengthInOutput) {
                args.Add("-t 5"); // default 5 seconds
            }

            var filters = BuildVideoFilters(job, w, h, fps);
            args.Add("-vf \"" + string.Join(",", filters) + "\"");

            // Images and PNG sequences carry no audio, and -an then drops any audio in the input.
            bool encodeAudio = job.HasAudio && !isImage && job.TargetFormat != "PNG Sequence";
            if (encodeAudio) args.Add("-af \"" + BuildAudioFilters() + "\""); else args.Add("-an");

            // The format comes from the output extension, so ".webm" becomes "WEBM"; the PNG
            // Sequence setting overrides it.
            string actualFormat = ext.Replace(".", "").ToUpperInvariant();
            if (job.TargetFormat == "PNG Sequence") {
                actualFormat = "PNG SEQUENCE";
            }

            if (job.TargetSizeMb > 0) {
                // The duration falls back to the full media length, then to 1 second, so the
                // division below is never by zero.
                double dur = (job.EndTime - job.StartTime).TotalSeconds;
                if (dur <= 0) dur = job.MediaDuration.TotalSeconds;
                if (dur <= 0) dur = 1.0; // Avoid zero div fallback

                // One MB is counted as 1024*1024 bytes, times 8 for bits, and only 95% of it is
                // budgeted. Example: 10 MB over 60 s gives 79,691,776 bits, or about 1328 kbps in
                // total.
                double targetBits = job.TargetSizeMb * 1024.0 * 1024.0 * 8.0 * 0.95;
                double totalBitrateKbps = (targetBits / dur) / 1000.0;

                if (hasInputLengthInOutput) {
                    double audioKbps = encodeAudio ? 128.0 : 0.0;
                    double videoKbps = totalBitrateKbps - audioKbps;
                    // Audio starts at 128 kbps and drops to 64 if that leaves under 150 kbps for
                    // video. Example: 1 MB over 60 s is about 132.8 kbps in total, which leaves
                    // 4.8 kbps for video, so audio becomes 64 and video 68.8. Video never goes
                    // below 50 kbps, so very small targets can be exceeded.
                    if (videoKbps < 150 && encodeAudio) { audioKbps = 64.0; videoKbps = totalBitrateKbps - audioKbps; }
                    if (videoKbps < 50.0) videoKbps = 50.0;

                    args.Add(GetTargetSizeVideoEnc(videoKbps, actualFormat, job.KeepAlpha, hardwareEncoder));
                    if (encodeAudio) args.Add(GetTargetSizeAudioEnc(output, audioKbps));
                } else {
                    // Non-video outputs spend the whole budget on audio.
                    args.Add("-vn");
                    args.Add(GetTargetSizeAudioEnc(output, totalBitrateKbps));
                }
            } else {
                // Without a target size, both streams follow the quality slider.
                args.Add(GetVideoEnc(job.Quality, actualFormat, job.KeepAlpha, hardwareEncoder));
                if (encodeAudio) args.Add(GetAudioEnc(output, job.Quality));
            }

            args.Add("-movflags " + MOVFLAGS);
            // -y overwrites an existing output file without prompting.
            args.Add("-y \"" + output + "\"");
            return string.Join(" ", args);
        }

        /// <summary>
        /// Cuts out the span between StartTime and EndTime and joins the parts before and after it.
        /// The input is split into two copies: one is trimmed to 0–start, the other runs from end
        /// onward. Timestamps are reset so the pieces meet back to back, concat joins them, and the
        /// usual filter chain then runs on the result.
        /// </summary>
        private static string BuildReverseTrim(ProcessingJob job, string output, string hardwareEncoder = null) {
            var (w, h, fps) = NormalizeMediaParams(job);
            double trimStart = job.StartTime.TotalSeconds;
            double trimEnd = job.EndTime.TotalSeconds;
            var filterComplex = new List<string>();

            filterComplex.Add("[0:v]split[v1][v2]");
            filterComplex.Add("[v1]trim=start=0:end=" + ToFF(trimStart) + ",setpts=PTS-STARTPTS[vh]");
            filterComplex.Add("[v2]trim=start=" + ToFF(trimEnd) + ",setpts=PTS-STARTPTS[vt]");
            filterComplex.Add("[vh][vt]concat=n=2:v=1:a=0[v]");

            var vTrimFilters = BuildVideoFilters(job, w, h, fps);
            filterComplex.Add("[v]" + string.Join(",", vTrimFilters) + "[vout]");

            // Audio goes through the same split, trim and concat, then 44.1 kHz stereo resampling;
            // it is mapped only when this chain has been built.
            if (job.HasAudio && job.TargetFormat != "PNG Sequence") {
                filterComplex.Add("[0:a]asplit[a1][a2]");
                filterComplex.Add("[a1]atrim=start=0:end=" + ToFF(trimStart) + ",asetpts=PTS-STARTPTS[ah]");
                filterComplex.Add("[a2]atrim=start=" + ToFF(trimEnd) + ",asetpts=PTS-STARTPTS[at]");
                filterComplex.Add("[ah][at]concat=n=2:v=0:a=1,aresample=44100,aformat=channel_layouts=stereo[aout]");
            }

            var args = new List<string>();
            args.Add("-i \"" + CleanPath(job.InputFilePath) + "\"");
            args.Add("-filter_complex \"" + string.Join(";", filterComplex) + "\"");
            args.Add("-map \"[vout]\"");

            if (job.TargetSizeMb > 0) {
                // The output length is the media length minus the removed span, so 120 s with
                // 30–50 removed gives 100 s.
                double dur = (job.MediaDuration.TotalSeconds - (trimEnd - trimStart));
                if (dur <= 0) dur = 1.0;

                double targetBits = job.TargetSizeMb * 1024.0 * 1024.0 * 8.0 * 0.95;
                double totalBitrateKbps = (targetBits / dur) / 1000.0;

                // Audio and video share the budget by the same rule as in BuildNormal.
                double audioKbps = job.HasAudio && job.TargetFormat != "PNG Sequence" ? 128.0 : 0.0;
                double videoKbps = totalBitrateKbps - audioKbps;
                if (videoKbps < 150 && job.HasAudio && job.TargetFormat != "PNG Sequence") { audioKbps = 64.0; videoKbps = totalBitrateKbps - audioKbps; }
                if (videoKbps < 50.0) videoKbps = 50.0;

                args.Add(GetTargetSizeVideoEnc(videoKbps, Path.GetExtension(output).Replace(".", "").ToUpperInvariant(), job.KeepAlpha, hardwareEncoder));
                if (job.HasAudio && job.TargetFormat != "PNG Sequence") {
                    args.Add("-map \"[aout]\"");
                    args.Add(GetTargetSizeAudioEnc(output, audioKbps));
                }
            }
            else {
                // GetVideoEnc upper-cases the format itself, so the raw extension works here.
                args.Add(GetVideoEnc(job.Quality, Path.GetExtension(output).Replace(".", ""), job.KeepAlpha, hardwareEncoder));
                if (job.HasAudio && job.TargetFormat != "PNG Sequence") {
                    args.Add("-map \"[aout]\"");
                    args.Add(GetAudioEnc(output, job.Quality));
                }
            }

            args.Add("-movflags " + MOVFLAGS);
            args.Add("-y \"" + output + "\"");
            return string.Join(" ", args);
        }

        /// <summary>
        /// Writes audio only (-vn). The start time seeks before -i as in BuildNormal, and -t is
        /// added whenever EndTime is positive.
        /// </summary>
        private static string BuildExtractAudio(ProcessingJob job, string output) {
            var args = new List<string>();
            if (job.StartTime.TotalSeconds > 0) args.Add("-ss " + ToFF(job.StartTime.TotalSeconds));
            args.Add("-i \"" + CleanPath(job.InputFilePath) + "\"");

            // This duration is used only for the target-size bitrate and has the same fallbacks as
            // BuildNormal.
            double dur = (job.EndTime - job.StartTime).TotalSeconds;
            if (dur <= 0) dur = job.MediaDuration.TotalSeconds;
            if (dur <= 0) dur = 1.0;

            if (job.EndTime.TotalSeconds > 0) args.Add("-t " + ToFF((job.EndTime - job.StartTime).TotalSeconds));
            args.Add("-vn");

            if (job.TargetSizeMb > 0) {
                double targetBits = job.TargetSizeMb * 1024.0 * 1024.0 * 8.0 * 0.95;
                double totalBitrateKbps = (targetBits / dur) / 1000.0;
                // The whole size budget goes to audio, which GetTargetSizeAudioEnc then holds to
                // 32–320 kbps.
                args.Add(GetTargetSizeAudioEnc(output, totalBitrateKbps));
            } else {
                args.Add(GetAudioEnc(output, job.Quality));
            }
            
            args.Add("-y \"" + output + "\"");
            return string.Join(" ", args);
        }
    }
}
