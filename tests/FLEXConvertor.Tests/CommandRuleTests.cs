/*
 * xUnit checks on CommandBuilder. Helpers that are reachable are called directly, while values
 * that are only visible in the built arguments are checked by substring in BuildFFmpegArgs output.
 * Tests that need an input file create an empty temp file, and remove it in a finally block.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace FLEXConvertor.Tests
{
    /// <summary>
    /// The rules the jobs rest on, checked on the arguments CommandBuilder produces.
    /// </summary>
    public class CommandRuleTests
    {
        /// <summary>
        /// The three cases cover a fallback to source values, a 90CW rotation that swaps width and
        /// height, and clamping: width 40 rises to 64, height 5000 falls to 4320 and 500 fps falls
        /// to 120.
        /// </summary>
        [Fact]
        public void NormalizeMediaParams_FallsBackSwapsEvensAndClamps()
        {
            // Unset values take the source's, rounded down to even; 29.97 fps rounds to 30.
            var fromSource = new ProcessingJob { OriginalWidth = 1281, OriginalHeight = 721, OriginalFps = 29.97 };
            Assert.Equal((1280, 720, 30), CommandBuilder.NormalizeMediaParams(fromSource));

            var rotated = new ProcessingJob { Width = 1080, Height = 1920, Fps = 25, Rotation = "90CW" };
            Assert.Equal((1920, 1080, 25), CommandBuilder.NormalizeMediaParams(rotated));

            var outOfRange = new ProcessingJob { Width = 40, Height = 5000, Fps = 500 };
            Assert.Equal((64, 4320, 120), CommandBuilder.NormalizeMediaParams(outOfRange));
        }

        /// <summary>
        /// Higher quality gives a lower CRF: x264 maps 100 to 0 and 1 to 50, while VP9 maps 100 to
        /// 15 and 1 to 49.
        /// </summary>
        [Fact]
        public void Quality_MapsToCrf()
        {
            Assert.Contains("-c:v libx264 -preset medium -crf 0 ", CommandBuilder.GetCpuVideoEnc(100));
            Assert.Contains("-crf 50 ", CommandBuilder.GetCpuVideoEnc(1));
            Assert.Contains("-c:v libvpx-vp9 -crf 15 ", CommandBuilder.GetVideoEnc(100, "WEBM", false));
            Assert.Contains("-crf 49 ", CommandBuilder.GetVideoEnc(1, "WEBM", false));
        }

        /// <summary>
        /// At quality 80 each known hardware encoder gets its own rate-control options, and an
        /// unrecognised name falls back to libx264 with CRF 10.
        /// </summary>
        [Theory]
        [InlineData("h264_nvenc", "-c:v h264_nvenc -preset p4 -cq 10 ")]
        [InlineData("h264_qsv", "-c:v h264_qsv -global_quality 10 ")]
        [InlineData("h264_amf", "-c:v h264_amf -quality balanced -rc cqp -qp_i 10 ")]
        [InlineData("h264_mf", "-c:v h264_mf -rate_control 3 -quality 80 -hw_encoding 1")]
        [InlineData("made_up_encoder", "-c:v libx264 -preset medium -crf 10 ")]
        public void HardwareEncoderName_PicksItsOptions(string encoder, string expected)
        {
            Assert.StartsWith(expected, CommandBuilder.GetHardwareVideoEnc(80, encoder));
        }

        [Fact]
        public void TargetSize_SplitsBitrateBetweenVideoAndAudio()
        {
            // The split is private to BuildFFmpegArgs, so it is read from the arguments it builds;
            // the input only has to exist.
            string input = Path.GetTempFileName();
            try
            {
                var job = new ProcessingJob { InputFilePath = input, MediaType = "Video", MediaDuration = TimeSpan.FromSeconds(60), TargetSizeMb = 10, TargetFormat = "MP4" };
                string args = CommandBuilder.BuildFFmpegArgs(job, "out.mp4");
                // At 10 MB over 60 s the arguments hold 1200k video and 128k audio.
                Assert.Contains("-b:v 1200k ", args);
                Assert.Contains("-b:a 128k ", args);

                // 1 MB over 60 s leaves under 150k for video, so the audio drops to 64k.
                job.TargetSizeMb = 1;
                args = CommandBuilder.BuildFFmpegArgs(job, "out.mp4");
                Assert.Contains("-b:v 69k ", args);
                Assert.Contains("-b:a 64k ", args);
            }
            finally
            {
                File.Delete(input);
            }
        }

        /// <summary>
        /// The codec is chosen from the output file's extension. Only m4a also carries a bitrate,
        /// 268k at quality 80.
        /// </summary>
        [Theory]
        [InlineData("a.wav", "-c:a pcm_s16le ")]
        [InlineData("a.flac", "-c:a flac ")]
        [InlineData("a.m4a", "-c:a aac -b:a 268k ")]
        [InlineData("a.ogg", "-c:a libvorbis ")]
        [InlineData("a.webm", "-c:a libopus ")]
        [InlineData("a.mp3", "-c:a libmp3lame ")]
        public void AudioCodec_FollowsOutputExtension(string output, string expected)
        {
            Assert.StartsWith(expected, CommandBuilder.GetAudioEnc(output, 80));
        }

        [Fact]
        public void GifOutput_UnderTurkishCulture_UsesGifEncoder()
        {
            // Turkish upper-cases "i" to a dotted capital, which must not hide the GIF branch.
            string input = Path.GetTempFileName();
            var culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
                var job = new ProcessingJob { InputFilePath = input, MediaType = "Video", TargetFormat = "GIF" };
                Assert.Contains("-c:v gif ", CommandBuilder.BuildFFmpegArgs(job, "out.gif"));
                // The second call sends the job down the reverse-trim path, which must pick the
                // GIF encoder too.
                job.IsReverseTrim = true;
                job.EndTime = TimeSpan.FromSeconds(1);
                Assert.Contains("-c:v gif ", CommandBuilder.BuildFFmpegArgs(job, "out.gif"));
            }
            finally
            {
                // The thread's culture is restored, so later tests run under the culture they
                // started with.
                CultureInfo.CurrentCulture = culture;
                File.Delete(input);
            }
        }

        /// <summary>
        /// A missing input file makes BuildFFmpegArgs throw FileNotFoundException instead of
        /// returning arguments.
        /// </summary>
        [Fact]
        public void MissingInput_Throws()
        {
            var job = new ProcessingJob { InputFilePath = Path.Combine(Path.GetTempPath(), "no-such-input.mp4") };
            Assert.Throws<FileNotFoundException>(() => CommandBuilder.BuildFFmpegArgs(job, "out.mp4"));
        }
    }
}
