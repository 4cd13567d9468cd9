/*
 * Builds ProcessingJob values by hand and turns each into an ffmpeg argument string with
 * CommandBuilder. It then runs the real ffmpeg on inputs generated by MediaDir and reads the
 * outputs back with ffprobe. The checks cover scaling with the audio kept, a still image made into
 * video, alpha kept in a MOV, audio extraction, and a reverse trim that removes a range. ffmpeg
 * and ffprobe must be found on the PATH, and each MediaDir deletes its folder when the test ends.
 */
using System;
using Xunit;

namespace FLEXConvertor.Tests
{
    /// <summary>
    /// Each job is built by CommandBuilder and run with the real ffmpeg; ffprobe checks the result.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The built arguments must name both input and output, since only a log level is added
        /// here; MediaDir.Run fails the test with the arguments and ffmpeg's error text on any
        /// non-zero exit.
        /// </summary>
        private static string Convert(ProcessingJob job, string output)
        {
            MediaDir.Run("ffmpeg", "-v error " + CommandBuilder.BuildFFmpegArgs(job, output));
            return output;
        }

        [Fact]
        public void Convert_VideoToMp4_GivesRequestedSizeWithAudio()
        {
            using var dir = new MediaDir();
            // Filled the way ExportSingleFileAsync fills a job for an MP4 export at 160x120.
            var job = new ProcessingJob
            {
                InputFilePath = dir.Clip(2),
                MediaType = "Video",
                MediaDuration = TimeSpan.FromSeconds(2),
                Width = 160,
                Height = 120,
                OriginalWidth = 320,
                OriginalHeight = 240,
                OriginalFps = 25,
                Fps = 25,
                Quality = 80,
                HasAudio = true,
                CenterCrop = false,
                TargetFormat = "MP4"
            };

            string output = Convert(job, dir.PathOf("out.mp4"));

            // ffprobe prints width and height as csv, so scaling 320x240 to 160x120 reads
            // "160,120".
            Assert.Equal("160,120", MediaDir.VideoSize(output));
            Assert.Contains("audio", MediaDir.Streams(output));
        }

        [Fact]
        public void Convert_ImageToMp4WithoutTrim_LastsFiveSeconds()
        {
            using var dir = new MediaDir();
            // No StartTime, EndTime or MediaDuration is set, so the length comes from
            // CommandBuilder's own default for a still image.
            var job = new ProcessingJob { InputFilePath = dir.Png(), MediaType = "Image", Width = 320, Height = 240, Fps = 25, TargetFormat = "MP4" };

            string output = Convert(job, dir.PathOf("still.mp4"));

            // Five seconds, with 0.2 s allowed either side.
            Assert.InRange(MediaDir.Duration(output), 4.8, 5.2);
        }

        [Fact]
        public void Convert_KeepAlphaToMov_EncodesProResWithAlpha()
        {
            using var dir = new MediaDir();
            var job = new ProcessingJob { InputFilePath = dir.Png(), MediaType = "Image", Width = 320, Height = 240, Fps = 25, KeepAlpha = true, TargetFormat = "MOV" };

            string output = Convert(job, dir.PathOf("alpha.mov"));

            // ProRes 4444 with an alpha plane; the decoder reports it at 12 bits.
            Assert.StartsWith("prores,yuva444p", MediaDir.Run("ffprobe", $"-v error -select_streams v:0 -show_entries stream=codec_name,pix_fmt -of csv=p=0 \"{output}\""));
        }

        [Fact]
        public void ExtractAudio_ToMp3_KeepsOnlyTheAudio()
        {
            using var dir = new MediaDir();
            // No size, quality or target format is set; the operation and the .mp3 output name
            // decide what is written.
            var job = new ProcessingJob { InputFilePath = dir.Clip(2), MediaType = "Video", Operation = OperationType.ExtractAudio, MediaDuration = TimeSpan.FromSeconds(2) };

            string streams = MediaDir.Streams(Convert(job, dir.PathOf("sound.mp3")));

            Assert.Contains("audio", streams);
            Assert.DoesNotContain("video", streams);
        }

        [Fact]
        public void ReverseTrim_CutsTheRangeOut()
        {
            using var dir = new MediaDir();
            // From a 6 s clip the range 2 s to 4 s is removed, leaving 2 s before it plus 2 s
            // after it, about 4 s in all.
            var job = new ProcessingJob
            {
                InputFilePath = dir.Clip(6),
                MediaType = "Video",
                MediaDuration = TimeSpan.FromSeconds(6),
                OriginalWidth = 320,
                OriginalHeight = 240,
                OriginalFps = 25,
                StartTime = TimeSpan.FromSeconds(2),
                EndTime = TimeSpan.FromSeconds(4),
                IsReverseTrim = true,
                TargetFormat = "MP4"
            };

            string output = Convert(job, dir.PathOf("cut.mp4"));

            Assert.InRange(MediaDir.Duration(output), 3.8, 4.3);
        }
    }
}
