/*
 * Holds the data for one media file and shows it as a row in a list. MediaFile stores the source
 * metadata, the trim range, the per-file output and crop settings, and a few flags. Clone gives a
 * new copy of these settings. MediaFileRowItem wraps one MediaFile and turns its values into
 * display text and a thumbnail. It asks the MainWindow for the conversion summary and writes
 * Status back into the MediaFile. Its computed properties raise no change events by themselves, so
 * code that edits the wrapped MediaFile directly must call NotifyAllPropertiesChanged to refresh
 * the bound row.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;

namespace FLEXConvertor
{
    /// <summary>
    /// A plain settings holder with no validation, so any property may be null, zero or
    /// inconsistent unless callers check.
    /// </summary>
    public class MediaFile
    {
        public string FilePath { get; set; }
        public double Fps { get; set; }
        public string FileName { get; set; }
        public string Format { get; set; }
        /// <summary>
        /// Width and Height are shown by OriginalSpecs for video and image rows.
        /// </summary>
        public Drawing.Size OriginalSize { get; set; }
        public string Status { get; set; }
        public string MediaType { get; set; }
        public TimeSpan Duration { get; set; }
        public string AspectRatio { get; set; }
        public TimeSpan StartTime { get; set; }
        /// <summary>
        /// A zero EndTime is treated by Ending as "no end set", and the row shows Duration instead.
        /// </summary>
        public TimeSpan EndTime { get; set; }
        public string WaveformPath { get; set; }
        public bool IsSelectedForMerge { get; set; } = false;
        public bool IsReverseTrim { get; set; }
        public string ThumbnailPath { get; set; }
        public string CustomFileName { get; set; }
        // The shell's image object cannot be written to JSON, so sessions leave it out.
        [System.Text.Json.Serialization.JsonIgnore]
        public object CachedThumbnail { get; set; }
        public string OutputFormat { get; set; }
        public string OutputQuality { get; set; }
        public string OutputFps { get; set; }
        public string OutputRatio { get; set; }
        public string OutputRotateFlip { get; set; }
        public string OutputPercentage { get; set; }
        public bool OutputIsCustomHeight { get; set; }
        public string OutputCustomHeightValue { get; set; }
        public bool OutputIsTargetSize { get; set; }
        public string OutputTargetSizeValue { get; set; }
        /// <summary>
        /// Defaults to "MB" so a target size has a unit even before the user picks one.
        /// </summary>
        public string OutputTargetSizeUnit { get; set; } = "MB";

        public int CropX { get; set; }
        public int CropY { get; set; }
        public int CropWidth { get; set; }
        public int CropHeight { get; set; }
        public string CropPreset { get; set; }
        /// <summary>
        /// Each new instance gets a fresh GUID; JSON deserialization runs this initializer first
        /// and then overwrites it when the stored data carries the property.
        /// </summary>
        public string MediaFileId { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Nullable, and Clone does not copy it.
        /// </summary>
        public double? BatchSpeedFactor { get; set; }
        
        /// <summary>
        /// Copies every property except MediaFileId and BatchSpeedFactor, so the copy gets its own
        /// new GUID and a null speed factor. CachedThumbnail is a reference, so the copy and the
        /// source share the same thumbnail object.
        /// </summary>
        public MediaFile Clone()
        {
            return new MediaFile 
            { 
                FilePath = this.FilePath, 
                FileName = this.FileName, 
                Format = this.Format, 
                OriginalSize = this.OriginalSize, 
                Status = this.Status,
                MediaType = this.MediaType,
                Fps = this.Fps, 
                Duration = this.Duration,
                AspectRatio = this.AspectRatio,
                StartTime = this.StartTime,
                EndTime = this.EndTime,
                WaveformPath = this.WaveformPath,
                IsSelectedForMerge = this.IsSelectedForMerge,
                IsReverseTrim = this.IsReverseTrim,
                ThumbnailPath = this.ThumbnailPath,
                CustomFileName = this.CustomFileName,
                CachedThumbnail = this.CachedThumbnail,
                OutputFormat = this.OutputFormat,
                OutputQuality = this.OutputQuality,
                OutputFps = this.OutputFps,
                OutputRatio = this.OutputRatio,
                OutputRotateFlip = this.OutputRotateFlip,
                OutputPercentage = this.OutputPercentage,
                OutputIsCustomHeight = this.OutputIsCustomHeight,
                OutputCustomHeightValue = this.OutputCustomHeightValue,
                OutputIsTargetSize = this.OutputIsTargetSize,
                OutputTargetSizeValue = this.OutputTargetSizeValue,
                OutputTargetSizeUnit = this.OutputTargetSizeUnit,
                CropX = this.CropX,
                CropY = this.CropY,
                CropWidth = this.CropWidth,
                CropHeight = this.CropHeight,
                CropPreset = this.CropPreset
            };
        }
    }
    public class MediaFileRowItem : INotifyPropertyChanged
    {
        private readonly MediaFile _mediaFile;
        private readonly MainWindow _mainWindow; 
        /// <summary>
        /// These two fields form a one-entry cache: the bitmap is reused only while ThumbnailPath
        /// still equals the path it was loaded from.
        /// </summary>
        private BitmapImage _thumbnailCache;
        private string _lastThumbnailPath;
        private bool _isMultipleSelected;
        
        public MediaFileRowItem(MediaFile mediaFile, MainWindow mainWindow)
        {
            _mediaFile = mediaFile ?? throw new ArgumentNullException(nameof(mediaFile));
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
        }
        
        public MediaFile MediaFile => _mediaFile;
        
        public string FileName => _mediaFile.FileName;
        public string MediaType => _mediaFile.MediaType;
        
        public string MediaTypeIcon
        {
            get
            {
                switch (_mediaFile.MediaType)
                {
                    case "Video": return "🎥 Video";
                    case "Audio": return "🎵 Audio";
                    case "Image": return "🖼\uFE0F Image";
                    // Unknown types, including null, pass through unchanged.
                    default: return _mediaFile.MediaType;
                }
            }
        }

        /// <summary>
        /// For example, "Video" becomes "VIDEO" and null becomes an empty string; ToUpper follows
        /// the current culture.
        /// </summary>
        public string MediaTypeAllCaps => string.IsNullOrEmpty(_mediaFile.MediaType) ? "" : _mediaFile.MediaType.ToUpper();

        public object Thumbnail
        {
            get
            {
                // An object already attached to the MediaFile takes precedence over loading from
                // ThumbnailPath.
                if (_mediaFile.CachedThumbnail != null)
                    return _mediaFile.CachedThumbnail;

                string path = _mediaFile.ThumbnailPath;
                // Clearing the cache when the file is missing means the file is read again if it
                // later appears at the same path.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    _thumbnailCache = null;
                    _lastThumbnailPath = null;
                    return null;
                }
                
                // If ThumbnailPath changes, this check fails and the image at the new path is
                // loaded.
                if (_thumbnailCache != null && _lastThumbnailPath == path)
                    return _thumbnailCache;
                
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(path);
                    // OnLoad reads the whole image during EndInit so the file is not kept open,
                    // and Freeze makes the bitmap immutable so other threads can use it.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    
                    _thumbnailCache = bitmap;
                    _lastThumbnailPath = path;
                    return bitmap;
                }
                catch
                {
                    _thumbnailCache = null;
                    _lastThumbnailPath = null;
                    return null;
                }
            }
        }
        
        public string OriginalSpecs
        {
            get
            {
                if (_mediaFile.MediaType == "Audio")
                    return "N/A";
                if (_mediaFile.MediaType == "Image")
                    return $"{_mediaFile.OriginalSize.Width} x {_mediaFile.OriginalSize.Height}";
                // Fps is rounded for display, so 1920x1080 at 29.97 shows as "1920 x 1080 @
                // 30fps".
                return $"{_mediaFile.OriginalSize.Width} x {_mediaFile.OriginalSize.Height} @ {Math.Round(_mediaFile.Fps)}fps";
            }
        }

        public string ConvertingSpecs
        {
            get
            {
                if (_mediaFile.MediaType == "Audio")
                    return "N/A";
                // Computed by the window on each read, so the text follows the window's current
                // settings, but only after a change notification makes the row read it again.
                return _mainWindow.GetConvertingSpecs(_mediaFile);
            }
        }
        
        /// <summary>
        /// For example, a start of 90 seconds shows as "00:01:30".
        /// </summary>
        public string Starting => _mediaFile.MediaType == "Image" ? "N/A" : _mediaFile.StartTime.ToString(@"hh\:mm\:ss");
        /// <summary>
        /// For example, a zero EndTime with a Duration of 2 minutes 5 seconds shows as "00:02:05".
        /// </summary>
        public string Ending => _mediaFile.MediaType == "Image" ? "N/A" : (_mediaFile.EndTime == TimeSpan.Zero ? _mediaFile.Duration : _mediaFile.EndTime).ToString(@"hh\:mm\:ss");
        
        public bool IsMultipleSelected
        {
            get => _isMultipleSelected;
            set
            {
                // The event is raised only on a real change, so setting the same value again does
                // not trigger a refresh.
                if (_isMultipleSelected != value)
                {
                    _isMultipleSelected = value;
                    OnPropertyChanged(nameof(IsMultipleSelected));
                }
            }
        }
        
        public string Status
        {
            get => _mediaFile.Status;
            set
            {
                // Writes through to the wrapped MediaFile, so the model and the row stay in step.
                if (_mediaFile.Status != value)
                {
                    _mediaFile.Status = value;
                    OnPropertyChanged(nameof(Status));
                }
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Raises PropertyChanged for ten properties; MediaTypeAllCaps is not among them. The
        /// Thumbnail notification makes the row read the image again, which picks up a changed
        /// ThumbnailPath.
        /// </summary>
        public void NotifyAllPropertiesChanged()
        {
            OnPropertyChanged(nameof(FileName));
            OnPropertyChanged(nameof(MediaType));
            OnPropertyChanged(nameof(MediaTypeIcon));
            OnPropertyChanged(nameof(Thumbnail));
            OnPropertyChanged(nameof(OriginalSpecs));
            OnPropertyChanged(nameof(ConvertingSpecs));
            OnPropertyChanged(nameof(Starting));
            OnPropertyChanged(nameof(Ending));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(IsMultipleSelected));
        }
        
        /// <summary>
        /// CallerMemberName fills in the caller's name when no argument is given; the calls in this
        /// class all pass names explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
