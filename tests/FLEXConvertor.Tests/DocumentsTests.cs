/*
 * Checks the three things the app keeps under Documents/FLEXConvertor, each in a fresh temporary
 * home: the log file's header, entries, reset and disable switch; the settings defaults and their
 * save and load round trip; and a session written as JSON and read back. Each test creates a
 * TempHome first, so every path built from MyDocuments lands in a folder that is deleted when the
 * test ends. The Home collection keeps these tests from running at the same time as other tests
 * that also change HOME.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace FLEXConvertor.Tests
{
    /// <summary>
    /// The log, the settings and the sessions, all kept under Documents/FLEXConvertor.
    /// </summary>
    [Collection("Home")]
    public class DocumentsTests
    {
        [Fact]
        public void Logger_WritesHeaderAppendsResetsAndStops()
        {
            using var home = new TempHome();
            // The path is built from home.Documents, so the reads below only pass if Logger writes
            // into the temporary home and not the real one.
            string path = Path.Combine(home.Documents, "FLEXConvertor", "FLEXConvertor_Log.txt");

            // Constructing the logger is enough to write the session header; no Log call comes
            // before this first read.
            var logger = new Logger();
            Assert.StartsWith("=== FLEXConvertor Log Session: ", File.ReadAllText(path));

            logger.Log("first entry", "WARN");
            // The level sits in brackets padded to seven characters, "WARN" plus three spaces,
            // right after the closing bracket of an earlier field.
            Assert.Contains("] [WARN   ] first entry", File.ReadAllText(path));

            // ResetLog drops earlier entries but writes a new header, so the file starts the same
            // way it did after construction.
            logger.ResetLog();
            string text = File.ReadAllText(path);
            Assert.StartsWith("=== FLEXConvertor Log Session: ", text);
            Assert.DoesNotContain("first entry", text);

            logger.EnableLogging(false);
            logger.Log("while disabled");
            text = File.ReadAllText(path);
            Assert.DoesNotContain("while disabled", text);
            // Disabling writes nothing at all, not even a notice that logging was turned off.
            Assert.DoesNotContain("Logging disabled", text);
        }

        [Fact]
        public void Settings_DefaultWithoutFileAndSavedValueComesBack()
        {
            using var home = new TempHome();

            // No settings.json exists yet in the fresh home, so these are the values Load falls
            // back to.
            var settings = SettingsManager.Load();
            Assert.True(settings.IsDarkMode);
            Assert.Equal("80", settings.DefaultQuality);
            Assert.Equal("25", settings.DefaultFps);
            Assert.Equal("Original", settings.DefaultRatio);
            Assert.Equal(AppVersionInfo.UpdateUrl, settings.UpdateUrl);

            settings.IsDarkMode = false;
            SettingsManager.Save(settings);
            // Save creates settings.json under FLEXConvertor, and the changed flag survives a
            // fresh Load.
            Assert.True(File.Exists(Path.Combine(home.Documents, "FLEXConvertor", "settings.json")));
            Assert.False(SettingsManager.Load().IsDarkMode);
        }

        [Fact]
        public void Session_SavedAndOpenedKeepsItsValues()
        {
            using var home = new TempHome();
            var files = new List<MediaFile>
            {
                new MediaFile
                {
                    FilePath = "/media/a.mp4", FileName = "a.mp4", MediaType = "Video", OriginalSize = new System.Drawing.Size(1920, 1080),
                    Duration = TimeSpan.FromSeconds(90), StartTime = TimeSpan.FromSeconds(5), EndTime = TimeSpan.FromSeconds(30), IsReverseTrim = true,
                    CropX = 10, CropY = 20, CropWidth = 640, CropHeight = 360, CropPreset = "16:9",
                    OutputFormat = "WEBM", OutputQuality = "60", OutputFps = "30", OutputIsTargetSize = true, OutputTargetSizeValue = "512", OutputTargetSizeUnit = "KB",
                    // A stream cannot be written as JSON (its timeouts throw), as the shell's image cannot.
                    CachedThumbnail = new MemoryStream()
                },
                new MediaFile
                {
                    FilePath = "/media/b.mp3", FileName = "b.mp3", MediaType = "Audio", Duration = TimeSpan.FromSeconds(200),
                    StartTime = TimeSpan.FromSeconds(1), EndTime = TimeSpan.FromSeconds(2), OutputFormat = "MP3", CachedThumbnail = new MemoryStream()
                }
            };

            // Written and read back as SaveSessionFlow and OpenSessionFlow do it.
            string sessionsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FLEXConvertor", "Sessions");
            Directory.CreateDirectory(sessionsDir);
            string sessionPath = Path.Combine(sessionsDir, "Holiday.json");
            // The session holds clones, so the checks below also cover that Clone copies each
            // field they look at.
            var session = new ConversionSession { SessionName = "Holiday", MediaFiles = files.Select(f => f.Clone()).ToList(), OutputFolder = "/out", SavedAt = DateTime.Now };
            File.WriteAllText(sessionPath, JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true }));
            // Reading through home.Documents instead of sessionsDir only finds the file if
            // MyDocuments resolved to the temporary home.
            var opened = JsonSerializer.Deserialize<ConversionSession>(File.ReadAllText(Path.Combine(home.Documents, "FLEXConvertor", "Sessions", "Holiday.json")));

            Assert.Equal("Holiday", opened.SessionName);
            Assert.Equal("/out", opened.OutputFolder);
            Assert.Equal(2, opened.MediaFiles.Count);
            var a = opened.MediaFiles[0];
            Assert.Equal(new System.Drawing.Size(1920, 1080), a.OriginalSize);
            Assert.Equal((TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), true), (a.StartTime, a.EndTime, a.IsReverseTrim));
            Assert.Equal((10, 20, 640, 360), (a.CropX, a.CropY, a.CropWidth, a.CropHeight));
            Assert.Equal(("WEBM", "60", "512", "KB"), (a.OutputFormat, a.OutputQuality, a.OutputTargetSizeValue, a.OutputTargetSizeUnit));
            // The thumbnail comes back null, so the stream set above reaches neither the JSON nor
            // the opened copy.
            Assert.Null(a.CachedThumbnail);
            Assert.Equal(TimeSpan.FromSeconds(2), opened.MediaFiles[1].EndTime);
            // Every other value comes back too: writing the opened session gives the same text.
            Assert.Equal(JsonSerializer.Serialize(session), JsonSerializer.Serialize(opened));
        }
    }
}
