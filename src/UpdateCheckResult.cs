/*
 * Plain data holders with no logic: the result of comparing the running version with the latest
 * one, and the figures reported while a download progresses.
 */
using System;

namespace FLEXConvertor
{
    public class UpdateCheckResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public Version CurrentVersion { get; set; }
        public Version LatestVersion { get; set; }
        public bool IsUpdateAvailable { get; set; }
    }

    public class DownloadProgressArgs
    {
        public long BytesDownloaded { get; set; }
        public long? TotalBytes { get; set; }
        public double ProgressPercent { get; set; }
        public double SpeedKbps { get; set; }
    }
}
