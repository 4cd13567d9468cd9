/*
 * Works out where one media file's export should go and resolves name clashes by asking the user,
 * then converts the file. Still images going to a non-video format are processed in-process by
 * ProcessImageNatively on a worker thread. Everything else becomes a ProcessingJob run by
 * RunConversionWithGpuFallbackAsync. Along the way it updates the row item's status and the
 * progress bar. It reads the window's outputFolder, cbTargetSizeUnit and logger.
 */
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
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sequential layout makes the two ints marshal in declared order, Width then Height, like
        /// a native SIZE value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeSize { public int Width; public int Height; }

        /// <summary>
        /// Declares the shell's image factory interface for COM interop, identified by its IID and
        /// derived directly from IUnknown.
        /// </summary>
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComImport]
        [Guid("bcc18b79-ba16-4af2-9841-7d3e698d00e4")]
        private interface IShellItemImageFactory
        {
            /// <summary>
            /// PreserveSig returns the HRESULT as an int instead of throwing, and phbm receives a
            /// native bitmap handle that the caller owns.
            /// </summary>
            [PreserveSig]
            int GetImage([In, MarshalAs(UnmanagedType.Struct)] NativeSize size, [In] int flags, out IntPtr phbm);
        }

        /// <summary>
        /// Returns the final output path on success. It returns null if the user cancels a conflict
        /// dialog or any non-cancellation exception occurs. OperationCanceledException is rethrown
        /// after the partial output is deleted.
        /// </summary>
        private async Task<string> ExportSingleFileAsync(MediaFile mf, MediaFileRowItem item, string format, Drawing.Size size, CancellationToken token)
        {
            // Starts empty so the catch blocks can pass a string to DeletePartialOutputFileAsync
            // even when failure happens before a path is built.
            string outputPath = "";
            try
            {
                string categoryFolder = GetCategoryOutputFolder(outputFolder, format, isBatchLocked: false);
                string ext = GetFileExtension(format);

                string customFileName = "";
                // A PNG sequence writes many frames, so its output is a folder rather than a
                // single file.
                if (format == "PNG Sequence")
                {
                    string seqDirName;
                    if (!string.IsNullOrWhiteSpace(mf.CustomFileName))
                    {
                        // A custom name such as "clip.mp4" gives the folder "clip_Seq", with the
                        // extension dropped.
                        seqDirName = Path.GetFileNameWithoutExtension(mf.CustomFileName) + "_Seq";
                    }
                    else
                    {
                        // The timestamp is day, month and four-digit year, then 24-hour hours,
                        // minutes and seconds, joined by an underscore.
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
                        // The extension is added only when missing, compared case-insensitively.
                        // With ext ".png", "Report" becomes "Report.png" and "Report.PNG" is kept
                        // unchanged.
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
                    // For a sequence folder curExt is normally empty, so the renamed candidates
                    // below are folder names too.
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
                            // The loop body always runs at least once because outputPath is known
                            // to exist. If "a.png" exists it tries "a (1).png", then "a (2).png",
                            // and so on until a free name is found.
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
                            // Cancelling the dialog aborts this file only, and nothing has been
                            // written yet.
                            if (item != null) item.Status = "Cancelled";
                            return null;
                        }
                    }
                    else
                    {
                        // For auto-generated files, append _Converted
                        string convertedPath = Path.Combine(categoryFolder, $"{curFileName}_Converted{curExt}");
                        // For example, "clip_X.mp4" becomes "clip_X_Converted.mp4". The user is
                        // asked only if that name is taken as well.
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
                                int counter = 1;
                                string newPath = convertedPath;
                                // Counters attach after the suffix, giving "clip_X_Converted
                                // (1).mp4".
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

                // The folder is created only now that its name is final. The printf-style pattern
                // then makes frames named with four zero-padded digits, such as frame_0001.png.
                if (format == "PNG Sequence")
                {
                    Directory.CreateDirectory(outputPath);
                    outputPath = Path.Combine(outputPath, "frame_%04d.png");
                }

                if (item != null) item.Status = "Processing";
                UpdateProgressBar(0);

                int selectedQuality = 80;
                // A null or non-numeric quality falls back to 80.
                if (!int.TryParse(mf.OutputQuality ?? "80", out selectedQuality)) selectedQuality = 80;

                string rotateFlip = mf.OutputRotateFlip ?? "None";
                string rotation = "None";
                bool flipH = false;
                bool flipV = false;
                // Rotation is picked by substring, checked in order. "90 CCW" does not contain "90
                // CW", so the two don't collide. Flips are checked separately and combine with
                // rotation, so "90 CW Flip-H" gives 90CW with flipH set.
                if (rotateFlip.Contains("90 CW")) rotation = "90CW";
                else if (rotateFlip.Contains("90 CCW")) rotation = "90CCW";
                else if (rotateFlip.Contains("180")) rotation = "180";
                
                if (rotateFlip.Contains("Flip-H")) flipH = true;
                if (rotateFlip.Contains("Flip-V")) flipV = true;

                // The extension is taken from the final path, so a PNG sequence yields ".png" from
                // its frame pattern.
                string outputExt = Path.GetExtension(outputPath).ToLowerInvariant();
                bool isFfmpeg = outputExt == ".mp4" || outputExt == ".mov" || outputExt == ".mkv" || outputExt == ".avi" || outputExt == ".flv" || outputExt == ".webm" || outputExt == ".gif";

                // Images bound for a video format or GIF still take the job route, because only
                // that route can write those containers.
                bool useMagick = mf.MediaType == "Image" && !isFfmpeg;
                if (useMagick)
                {
                    // The token is only observed before the work starts; ProcessImageNatively
                    // receives no token.
                    await Task.Run(() => ProcessImageNatively(outputPath, selectedQuality, size, rotation, flipH, flipV, mf), token);
                    FinishSuccess(item, mf);
                    return outputPath;
                }
                else
                {
                    double targetMb = 0;
                    // The value is parsed with the invariant culture, so "1.5" reads as one and a
                    // half. The unit comes from the file and falls back to the combo box only when
                    // empty. For example, 512 KB gives 0.5 MB. A targetMb of 0 means no size
                    // target.
                    if (mf.OutputIsTargetSize && double.TryParse(mf.OutputTargetSizeValue, NumberStyles.Any, CultureInfo.InvariantCulture, out double sizeVal))
                    {
                        bool isKb = mf.OutputTargetSizeUnit?.Equals("KB", StringComparison.OrdinalIgnoreCase) == true ||
                                    (string.IsNullOrEmpty(mf.OutputTargetSizeUnit) && (cbTargetSizeUnit?.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Equals("KB", StringComparison.OrdinalIgnoreCase) == true);
                        targetMb = isKb ? sizeVal / 1024.0 : sizeVal;
                    }

                    // int.Parse throws on a non-numeric OutputFps, which ends in the generic catch
                    // as Failed. HasAudio is false for still formats and sequences. KeepAlpha
                    // awaits HasAlphaChannel for every job, but is true only for PNG outputs of a
                    // source with alpha.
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
                // On cancellation the partially written output is removed and the exception is
                // rethrown so the caller can stop further exports. For a sequence, outputPath is
                // the frame pattern at this point.
                if (item != null) item.Status = "Cancelled";
                await DeletePartialOutputFileAsync(outputPath);
                throw;
            }
            catch (Exception ex)
            {
                // Any other error marks the row Failed, logs the message at "INFO" level and
                // reports failure to the caller as null.
                if (item != null) item.Status = "Failed";
                logger.Log($"Conversion Error for {mf.FileName}: {ex.Message}", "INFO");
                return null;
            }
        }
    }
}
