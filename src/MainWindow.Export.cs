using LibVLCSharp.Shared;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Markup;
using System.Windows.Media;
using ImageMagick;
using Color = System.Windows.Media.Color;
using Application = System.Windows.Application;
using Drawing = System.Drawing;
using Image = System.Windows.Controls.Image;

namespace FLEXConvertor
{
    /// <summary>
    /// Per-file settings. The Output* members hold the UI choices as raw strings and are parsed
    /// only at export time.
    /// </summary>
    public class MediaFile
    {
        public string FilePath { get; set; }
        public double Fps { get; set; }
        public string FileName { get; set; }
        public string Format { get; set; }
        public Drawing.Size OriginalSize { get; set; }
        public string Status { get; set; }
        public string MediaType { get; set; }
        public TimeSpan Duration { get; set; }
        public string AspectRatio { get; set; }
        public TimeSpan StartTime { get; set; }
        /// <summary>
        /// Zero means "to the end of the media", as Ending below shows.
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
        public string OutputTargetSizeUnit { get; set; } = "MB";

        public int CropX { get; set; }
        public int CropY { get; set; }
        public int CropWidth { get; set; }
        public int CropHeight { get; set; }
        public string CropPreset { get; set; }
        public string MediaFileId { get; set; } = Guid.NewGuid().ToString();
        public double? BatchSpeedFactor { get; set; }
        
        /// <summary>
        /// A shallow copy. CachedThumbnail is the same object reference in both instances.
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
    /// <summary>
    /// Wraps a MediaFile for the file grid. Only Status and IsMultipleSelected raise change
    /// notifications themselves. After other edits to the MediaFile, call
    /// NotifyAllPropertiesChanged.
    /// </summary>
    public class MediaFileRowItem : INotifyPropertyChanged
    {
        private readonly MediaFile _mediaFile;
        private readonly MainWindow _mainWindow; 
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
                    default: return _mediaFile.MediaType;
                }
            }
        }

        public string MediaTypeAllCaps => string.IsNullOrEmpty(_mediaFile.MediaType) ? "" : _mediaFile.MediaType.ToUpper();

        public object Thumbnail
        {
            get
            {
                // A cached thumbnail object takes precedence over ThumbnailPath.
                if (_mediaFile.CachedThumbnail != null)
                    return _mediaFile.CachedThumbnail;

                string path = _mediaFile.ThumbnailPath;
                // Clearing the cache here makes a file recreated later at the same path load
                // fresh.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    _thumbnailCache = null;
                    _lastThumbnailPath = null;
                    return null;
                }
                
                // The cache is keyed only by path, so new content written to the same path keeps
                // showing the old bitmap.
                if (_thumbnailCache != null && _lastThumbnailPath == path)
                    return _thumbnailCache;
                
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(path);
                    // OnLoad reads the file fully during EndInit and releases it, so the thumbnail
                    // file can be replaced. Freeze lets the bitmap cross threads.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    
                    _thumbnailCache = bitmap;
                    _lastThumbnailPath = path;
                    return bitmap;
                }
                catch
                {
                    // An unreadable or undecodable file simply shows no thumbnail.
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
                // The frame rate is rounded for display, for example 29.97 shows as 30.
                return $"{_mediaFile.OriginalSize.Width} x {_mediaFile.OriginalSize.Height} @ {Math.Round(_mediaFile.Fps)}fps";
            }
        }

        public string ConvertingSpecs
        {
            get
            {
                if (_mediaFile.MediaType == "Audio")
                    return "N/A";
                return _mainWindow.GetConvertingSpecs(_mediaFile);
            }
        }
        
        public string Starting => _mediaFile.MediaType == "Image" ? "N/A" : _mediaFile.StartTime.ToString(@"hh\:mm\:ss");
        /// <summary>
        /// An unset EndTime shows the full duration.
        /// </summary>
        public string Ending => _mediaFile.MediaType == "Image" ? "N/A" : (_mediaFile.EndTime == TimeSpan.Zero ? _mediaFile.Duration : _mediaFile.EndTime).ToString(@"hh\:mm\:ss");
        
        public bool IsMultipleSelected
        {
            get => _isMultipleSelected;
            set
            {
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
                if (_mediaFile.Status != value)
                {
                    _mediaFile.Status = value;
                    OnPropertyChanged(nameof(Status));
                }
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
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
        
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Must match the Win32 SIZE layout that GetImage expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeSize { public int Width; public int Height; }

        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComImport]
        [Guid("bcc18b79-ba16-4af2-9841-7d3e698d00e4")]
        private interface IShellItemImageFactory
        {
            /// <summary>
            /// PreserveSig returns the HRESULT instead of throwing. The HBITMAP handed back in phbm
            /// is owned by the caller and must be released.
            /// </summary>
            [PreserveSig]
            int GetImage([In, MarshalAs(UnmanagedType.Struct)] NativeSize size, [In] int flags, out IntPtr phbm);
        }

        /// <summary>
        /// Returns the written path, or null when the user cancels at a conflict or the conversion
        /// fails. Token cancellation is thrown to the caller.
        /// </summary>
        private async Task<string> ExportSingleFileAsync(MediaFile mf, MediaFileRowItem item, string format, Drawing.Size size, CancellationToken token)
        {
            // Starts empty so the cancellation handler always has a path to pass on, even before
            // one is built.
            string outputPath = "";
            try
            {
                string categoryFolder = GetCategoryOutputFolder(outputFolder, format, isBatchLocked: false);
                string ext = GetFileExtension(format);

                string customFileName = "";
                // A PNG sequence is written into its own folder. The output path is a printf-style
                // pattern giving four-digit, zero-padded frame numbers, as in frame_0001.png.
                if (format == "PNG Sequence")
                {
                    string seqDirName;
                    if (!string.IsNullOrWhiteSpace(mf.CustomFileName))
                    {
                        // The custom name's extension is dropped, because it names a folder here.
                        seqDirName = Path.GetFileNameWithoutExtension(mf.CustomFileName) + "_Seq";
                    }
                    else
                    {
                        // The timestamp has one-second resolution, so two exports of the same file
                        // within one second get the same name and fall into the conflict handling
                        // below.
                        string timeStamp = DateTime.Now.ToString("ddMMyyyy_HHmmss");
                        seqDirName = Path.GetFileNameWithoutExtension(mf.FileName) + "_" + timeStamp + "_Seq";
                    }

                    // The folder is the output until the conflict handling below has settled its
                    // name; the frame pattern is added after that.
                    outputPath = Path.Combine(categoryFolder, seqDirName);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(mf.CustomFileName))
                    {
                        customFileName = mf.CustomFileName;
                        // The extension is appended only when missing, ignoring case. "clip.MP4"
                        // is kept as is, but "clip.avi" becomes "clip.avi.mp4".
                        if (!customFileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                            customFileName += ext;
                    }
                    else
                    {
                        string timeStamp = DateTime.Now.ToString("ddMMyyyy_HHmmss");
                        customFileName = Path.GetFileNameWithoutExtension(mf.FileName) + "_" + timeStamp + ext;
                    }
                    outputPath = Path.Combine(categoryFolder, customFileName);
                }

                // Path.Exists also finds an existing PNG sequence folder.
                if (Path.Exists(outputPath))
                {
                    string curFileName = Path.GetFileNameWithoutExtension(outputPath);
                    string curExt = Path.GetExtension(outputPath);

                    // If exact output file already exists
                    if (!string.IsNullOrWhiteSpace(mf.CustomFileName))
                    {
                        var res = CustomMessageBox.Show(this, $"The file '{Path.GetFileName(outputPath)}' already exists.\n\nChoose an action:", "File Conflict",
                            MessageBoxButton.YesNoCancel, "Overwrite", "Add Counter", "Cancel");
                        if (res == MessageBoxResult.Yes)
                        {
                            // overwrite
                        }
                        else if (res == MessageBoxResult.No)
                        {
                            // Counts up from 1 until a name is free. For example, "clip.mp4"
                            // becomes "clip (1).mp4", then "clip (2).mp4".
                            int counter = 1;
                            string newPath = outputPath;
                            while (Path.Exists(newPath))
                            {
                                newPath = Path.Combine(categoryFolder, $"{curFileName} ({counter}){curExt}");
                                counter++;
                            }
                            outputPath = newPath;
                        }
                        else
                        {
                            // Returning null without throwing leaves the batch running. Only this
                            // file is skipped.
                            if (item != null) item.Status = "Cancelled";
                            return null;
                        }
                    }
                    else
                    {
                        // For auto-generated files, append _Converted
                        string convertedPath = Path.Combine(categoryFolder, $"{curFileName}_Converted{curExt}");
                        if (Path.Exists(convertedPath))
                        {
                            var res = CustomMessageBox.Show(this, $"The converted file '{Path.GetFileName(convertedPath)}' already exists.\n\nChoose an action:", "File Conflict",
                                MessageBoxButton.YesNoCancel, "Overwrite", "Add Counter", "Cancel");
                            if (res == MessageBoxResult.Yes)
                            {
                                outputPath = convertedPath;
                            }
                            else if (res == MessageBoxResult.No)
                            {
                                // The counter goes on the _Converted name, as in
                                // "clip_..._Converted (1).mp4", not on the original name.
                                int counter = 1;
                                string newPath = convertedPath;
                                string baseName = $"{curFileName}_Converted";
                                while (Path.Exists(newPath))
                                {
                                    newPath = Path.Combine(categoryFolder, $"{baseName} ({counter}){curExt}");
                                    counter++;
                                }
                                outputPath = newPath;
                            }
                            else
                            {
                                if (item != null) item.Status = "Cancelled";
                                return null;
                            }
                        }
                        else
                        {
                            outputPath = convertedPath;
                        }
                    }
                }

                if (format == "PNG Sequence")
                {
                    Directory.CreateDirectory(outputPath);
                    outputPath = Path.Combine(outputPath, "frame_%04d.png");
                }

                // Status and progress are reset only after the name is settled, so a conflict
                // cancelled by the user never shows Processing.
                if (item != null) item.Status = "Processing";
                UpdateProgressBar(0);

                int selectedQuality = 80;
                if (!int.TryParse(mf.OutputQuality ?? "80", out selectedQuality)) selectedQuality = 80;

                await HasAlphaChannel(mf.FilePath);
                string rotateFlip = mf.OutputRotateFlip ?? "None";
                string rotation = "None";
                bool flipH = false;
                bool flipV = false;
                // Only one rotation is kept, taken in this order. The flips are read separately
                // and can combine with a rotation.
                if (rotateFlip.Contains("90 CW")) rotation = "90CW";
                else if (rotateFlip.Contains("90 CCW")) rotation = "90CCW";
                else if (rotateFlip.Contains("180")) rotation = "180";
                
                if (rotateFlip.Contains("Flip-H")) flipH = true;
                if (rotateFlip.Contains("Flip-V")) flipV = true;

                string outputExt = Path.GetExtension(outputPath).ToLowerInvariant();
                // GIF counts as a video container here, so an image converted to GIF goes through
                // the ffmpeg job rather than Magick.
                bool isFfmpeg = outputExt == ".mp4" || outputExt == ".mov" || outputExt == ".mkv" || outputExt == ".avi" || outputExt == ".flv" || outputExt == ".webm" || outputExt == ".gif";

                bool useMagick = mf.MediaType == "Image" && !isFfmpeg;
                if (useMagick)
                {
                    // The token only stops the work from starting. Once ProcessImageNatively runs,
                    // it is not interrupted here.
                    await Task.Run(() => ProcessImageNatively(outputPath, selectedQuality, size, rotation, flipH, flipV, mf), token);
                    FinishSuccess(item, mf);
                    return outputPath;
                }
                else
                {
                    double targetMb = 0;
                    // The value is parsed with the invariant culture, so the decimal mark is
                    // always '.', whatever the user's locale. targetMb stays 0 when target size is
                    // off or the value does not parse.
                    if (mf.OutputIsTargetSize && double.TryParse(mf.OutputTargetSizeValue, NumberStyles.Any, CultureInfo.InvariantCulture, out double sizeVal))
                    {
                        // The file's own unit wins. The window's unit box is consulted only when
                        // the file has none. For example, 512 KB gives 512 / 1024 = 0.5 MB.
                        bool isKb = mf.OutputTargetSizeUnit?.Equals("KB", StringComparison.OrdinalIgnoreCase) == true ||
                                    (string.IsNullOrEmpty(mf.OutputTargetSizeUnit) && (cbTargetSizeUnit?.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Equals("KB", StringComparison.OrdinalIgnoreCase) == true);
                        targetMb = isKb ? sizeVal / 1024.0 : sizeVal;
                    }

                    var ffmpegJob = new ProcessingJob
                    {
                        InputFilePath = mf.FilePath,
                        MediaType = mf.MediaType,
                        MediaDuration = mf.Duration,
                        Width = size.Width,
                        Height = size.Height,
                        OriginalWidth = mf.OriginalSize.Width,
                        OriginalHeight = mf.OriginalSize.Height,
                        OriginalFps = mf.Fps,
                        Fps = int.Parse(mf.OutputFps ?? "25"),
                        Quality = selectedQuality,
                        StartTime = mf.StartTime,
                        EndTime = mf.EndTime,
                        IsReverseTrim = mf.IsReverseTrim,
                        HasAudio = (format.ToUpper() != "JPG" && format.ToUpper() != "PNG" && format.ToUpper() != "JPEG" && format != "PNG Sequence"),
                        CenterCrop = (mf.OutputRatio ?? "Original") != "Original",
                        Rotation = rotation,
                        IsFlipH = flipH,
                        IsFlipV = flipV,
                        CropX = mf.CropX,
                        CropY = mf.CropY,
                        CropWidth = mf.CropWidth,
                        CropHeight = mf.CropHeight,
                        TargetSizeMb = targetMb,
                        TargetFormat = format,
                        KeepAlpha = (await HasAlphaChannel(mf.FilePath)) && (format == "PNG" || format == "PNG Sequence")
                    };

                    await RunConversionWithGpuFallbackAsync(ffmpegJob, outputPath, mf, token);
                    FinishSuccess(item, mf);
                    return outputPath;
                }
            }
            catch (OperationCanceledException)
            {
                if (item != null) item.Status = "Cancelled";
                await DeletePartialOutputFileAsync(outputPath);
                throw;
            }
            catch (Exception ex)
            {
                if (item != null) item.Status = "Failed";
                logger.Log($"Conversion Error for {mf.FileName}: {ex.Message}", "INFO");
                return null;
            }
        }
    }
}
