using System;
using System.Collections.Generic;
using System.Windows;

namespace FLEXConvertor
{
    public partial class MainWindow : Window
    {
        public class ConversionJob
        {
        }

        public class BatchConvertJob : ConversionJob
        {
            public List<(MediaFile, MediaFileRowItem)> Items { get; }

            public BatchConvertJob(List<(MediaFile, MediaFileRowItem)> items)
            {
                Items = items;
            }
        }

        public class MergeJob : ConversionJob
        {
            public string MediaType { get; set; }
            public string OutputPath { get; set; }
            public List<MediaFile> OrderedMedia { get; set; }
            public MergeSettings MergeSettings { get; set; }
            public bool UseTrimmed { get; set; }
            public bool MuteVideoAudio { get; set; }
            public bool LoopVideo { get; set; }
            public bool LoopAudio { get; set; }
        }
    }
}
