using System;
using System.IO;
using System.Text.Json;

namespace FLEXConvertor
{
    /// <summary>
    /// Keeps AppSettings as JSON in Documents\FLEXConvertor, beside the log.
    /// </summary>
    public static class SettingsManager
    {
        private static string SettingsFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FLEXConvertor", "settings.json");

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFilePath)) ?? new AppSettings();
                }
            }
            catch
            {
                // An unreadable file falls back to the defaults, so start-up never fails on it.
            }
            return new AppSettings();
        }

        public static void Save(AppSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
            File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
