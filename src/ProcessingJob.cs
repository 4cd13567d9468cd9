/*
 * Plain data holder for one media job: the input path and type, the operation, a crop rectangle,
 * and target size and frame rate next to the source's own values. It also holds a trim window and
 * output options. It has no logic; its defaults are rotation "None", centre crop and audio on,
 * quality 80 and target size 0.
 */
using System;

namespace FLEXConvertor
{
    public class ProcessingJob
    {
        public bool IsFlipH { get; set; }
        public bool IsFlipV { get; set; }
        public string InputFilePath { get; set; }
        public string MediaType { get; set; }
        public OperationType Operation { get; set; }
        
        public int CropX { get; set; }
        public int CropY { get; set; }
        public int CropWidth { get; set; }
        public int CropHeight { get; set; }
        
        public int Width { get; set; }
        public int Height { get; set; }
        public int Fps { get; set; }
        
        public int OriginalWidth { get; set; }
        public int OriginalHeight { get; set; }
        public double OriginalFps { get; set; }
        
        /// <summary>
        /// The trim bounds and the full media length are kept as TimeSpans.
        /// </summary>
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public TimeSpan MediaDuration { get; set; }
        
        public bool IsAudioFile { get; set; }
        public bool IsReverseTrim { get; set; }

        public string TargetFormat { get; set; }
        public string Rotation { get; set; } = "None";
        public bool KeepAlpha { get; set; }
        public bool CenterCrop { get; set; } = true;
        public bool HasAudio { get; set; } = true;
        public int Quality { get; set; } = 80;
        
        public double TargetSizeMb { get; set; } = 0;
    }
}
