using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Xunit;

namespace FLEXConvertor.Tests
{
    /// <summary>
    /// A temp folder with inputs made by ffmpeg's lavfi sources, and the ffmpeg/ffprobe calls the
    /// job tests check their outputs with.
    /// </summary>
    internal sealed class MediaDir : IDisposable
    {
        public string Dir { get; } = Directory.CreateTempSubdirectory("flexconv-").FullName;

        public string PathOf(string name) => Path.Combine(Dir, name);

        public static string Run(string tool, string args)
        {
            var psi = new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, $"{tool} {args}\n{err.Result}");
            return output;
        }

        /// <summary>A 320x240, 25 fps test picture with a tone beside it.</summary>
        public string Clip(double seconds)
        {
            string path = PathOf("clip.mp4");
            string d = seconds.ToString(CultureInfo.InvariantCulture);
            Run("ffmpeg", $"-v error -f lavfi -i testsrc=size=320x240:rate=25:duration={d} -f lavfi -i sine=frequency=440:duration={d} " +
                $"-c:v libx264 -pix_fmt yuv420p -c:a aac -shortest -y \"{path}\"");
            return path;
        }

        public string Png()
        {
            string path = PathOf("still.png");
            Run("ffmpeg", $"-v error -f lavfi -i testsrc=size=320x240 -frames:v 1 -y \"{path}\"");
            return path;
        }

        /// <summary>One line per stream, such as "video" or "audio".</summary>
        public static string Streams(string file) =>
            Run("ffprobe", $"-v error -show_entries stream=codec_type -of csv=p=0 \"{file}\"");

        public static string VideoSize(string file) =>
            Run("ffprobe", $"-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 \"{file}\"").Trim();

        public static double Duration(string file) =>
            double.Parse(Run("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{file}\"").Trim(), CultureInfo.InvariantCulture);

        public void Dispose() => Directory.Delete(Dir, true);
    }

    /// <summary>
    /// Points HOME at a temp folder and restores it after. On Linux MyDocuments is
    /// $HOME/Documents, and GetFolderPath gives "" while that folder is missing, so it is made here.
    /// </summary>
    internal sealed class TempHome : IDisposable
    {
        private readonly string _oldHome = Environment.GetEnvironmentVariable("HOME");

        public string Dir { get; } = Directory.CreateTempSubdirectory("flexhome-").FullName;

        public string Documents => Path.Combine(Dir, "Documents");

        public TempHome()
        {
            Environment.SetEnvironmentVariable("HOME", Dir);
            Directory.CreateDirectory(Documents);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HOME", _oldHome);
            Directory.Delete(Dir, true);
        }
    }

    // Tests that change HOME share this collection, so xunit never runs two of them at once.
    [CollectionDefinition("Home")]
    public class HomeCollection
    {
    }
}
