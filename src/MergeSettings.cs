/*
 * Holds the options for a merge as settable properties with defaults, such as 1920x1080 at 25
 * frames, MP4 output and quality 80. It has no logic of its own, so the code that reads it decides
 * how the values work together.
 */
using System.Drawing;

namespace FLEXConvertor
{
    public class MergeSettings
    {
        /// <summary>
        /// Uses System.Drawing.Size, not the WPF size type.
        /// </summary>
        public Size Resolution { get; set; } = new Size(1920, 1080);
        public int FrameRate { get; set; } = 25;
        public bool FadeIn { get; set; } = false;
        public bool FadeOut { get; set; } = false;
        public double FadeInDuration { get; set; } = 1.0;
        public double FadeOutDuration { get; set; } = 1.0;
        public bool FadeInIndividual { get; set; } = false;
        public bool FadeOutIndividual { get; set; } = false;
        public double FadeInIndividualDuration { get; set; } = 1.0;
        public double FadeOutIndividualDuration { get; set; } = 1.0;
        public bool Crossfade { get; set; } = false;
        public double CrossfadeDuration { get; set; } = 1.0;
        public double ImageDuration { get; set; } = 5.0;
        /// <summary>
        /// CropToFit is the only flag that starts out true.
        /// </summary>
        public bool CropToFit { get; set; } = true;
        public bool ZoomEffect { get; set; } = false;
        public bool AutoTrim { get; set; } = false;
        /// <summary>
        /// AutoTrimDuration starts at 0, while the other durations start at 1.0 and ImageDuration
        /// at 5.0.
        /// </summary>
        public double AutoTrimDuration { get; set; } = 0;
        public string OutputFormat { get; set; } = "MP4";
        public int Quality { get; set; } = 80;
        public bool FadeInOutIndividual { get; set; } = false;
        public double FadeInOutIndividualDuration { get; set; } = 1.0;
    }
}
