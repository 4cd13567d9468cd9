/*
 * Holds a saved, named batch of media files together with their output folder and save time, all
 * as plain get/set properties.
 */
using System;
using System.Collections.Generic;

namespace FLEXConvertor
{
    public class ConversionSession
    {
        public string SessionName { get; set; }
        public List<MediaFile> MediaFiles { get; set; }
        public string OutputFolder { get; set; }
        public DateTime SavedAt { get; set; }
    }
}
