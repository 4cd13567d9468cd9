/*
 * Holds application defaults as settable properties with starting values: an output folder under
 * the desktop, quality "80", fps "25", ratio "Original", dark mode on, and two update addresses
 * taken from AppVersionInfo.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FLEXConvertor
{
    public class AppSettings
    {
        public string DefaultOutputFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "FLEXConvertor");
        public string DefaultQuality { get; set; } = "80";
        public string DefaultFps { get; set; } = "25";
        public string DefaultRatio { get; set; } = "Original";
        public bool IsDarkMode { get; set; } = true;
        public string UpdateUrl { get; set; } = AppVersionInfo.UpdateUrl;
        public string InstallerUrl { get; set; } = AppVersionInfo.InstallerUrl;
    }
}
