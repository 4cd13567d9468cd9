using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace FLEXConvertor
{
    public partial class MainWindow : Window
    {
        // Every extension GetMediaType recognises; the open dialog's filters are built from it.
        private static readonly string[] SupportedMediaExtensions =
        {
            ".mp4", ".mkv", ".avi", ".mov", ".flv", ".webm", ".gif", ".hevc", ".wmv", ".mts", ".m2ts", ".m4v", ".3gp", ".mpeg", ".mpg",
            ".mp3", ".wav", ".aac", ".ogg", ".flac", ".wma", ".m4a", ".m4b", ".aiff", ".opus", ".ape",
            ".jpg", ".jpeg", ".png", ".bmp", ".tiff", ".webp", ".ico", ".heic"
        };

        // SIIGBF_THUMBNAILONLY: without it the shell hands back the file type's icon, which would
        // stop GenerateThumbnailAsync from falling back to a real frame.
        private const int SIIGBF_THUMBNAILONLY = 0x8;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
        private static extern int SHCreateItemFromParsingName(
            string pszPath,
            IntPtr pbc,
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteObject(IntPtr hObject);

        private async void btnAddFiles_Click(object sender, RoutedEventArgs e)
        {
            logger.LogUserAction("Button Clicked", "Add Files clicked");
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Add Media Files",
                    Multiselect = true,
                    Filter = BuildMediaFileFilter()
                };

                if (dialog.ShowDialog(this) == true)
                {
                    await AddMediaFilesAsync(dialog.FileNames);
                }
            }
            catch (Exception ex)
            {
                ShowCustomMessageBox("Error adding files: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                logger.Log($"btnAddFiles_Click error: {ex}", "INFO");
            }
        }

        private async void listViewMedia_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths == null || paths.Length == 0) return;

                logger.LogUserAction("Files Dropped", $"{paths.Length} item(s) dropped on the media list");
                await AddMediaFilesAsync(paths);
            }
            catch (Exception ex)
            {
                ShowCustomMessageBox("Error adding dropped files: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                logger.Log($"listViewMedia_Drop error: {ex}", "INFO");
            }
        }

        private string BuildMediaFileFilter()
        {
            string Patterns(IEnumerable<string> extensions) => string.Join(";", extensions.Select(ext => "*" + ext));

            var video = SupportedMediaExtensions.Where(ext => GetMediaType(ext) == "Video");
            var audio = SupportedMediaExtensions.Where(ext => GetMediaType(ext) == "Audio");
            var image = SupportedMediaExtensions.Where(ext => GetMediaType(ext) == "Image");

            return $"Media Files|{Patterns(SupportedMediaExtensions)}" +
                   $"|Video Files|{Patterns(video)}" +
                   $"|Audio Files|{Patterns(audio)}" +
                   $"|Image Files|{Patterns(image)}";
        }

        /// <summary>
        /// Probes each file and appends it to mediaFiles and mediaRows at the same index. Files of
        /// an unknown type or that ffprobe cannot read are skipped, never added half-filled.
        /// </summary>
        private async Task AddMediaFilesAsync(IEnumerable<string> paths)
        {
            AppSettings settings = SettingsManager.Load();
            int added = 0;
            var skipped = new List<string>();

            foreach (string path in paths)
            {
                string fileName = Path.GetFileName(path);
                string mediaType = GetMediaType(Path.GetExtension(path));
                if (mediaType == "Unknown")
                {
                    skipped.Add(fileName);
                    UpdateStatus($"Skipped unsupported file: {fileName}");
                    logger.Log($"AddMediaFilesAsync skipped unsupported file: {path}", "INFO");
                    continue;
                }

                UpdateStatus($"Reading {fileName}...");
                MediaFile mf = await Task.Run(() => ProbeMediaFile(path, mediaType));
                if (mf == null)
                {
                    skipped.Add(fileName);
                    UpdateStatus($"Skipped unreadable file: {fileName}");
                    continue;
                }

                mf.FilePath = path;
                mf.FileName = fileName;
                mf.Format = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
                mf.MediaType = mediaType;
                mf.Status = "Ready";

                // The defaults match what the controls show for a fresh file, so converting it
                // untouched works.
                mf.OutputQuality = settings.DefaultQuality;
                mf.OutputFps = settings.DefaultFps;
                mf.OutputRatio = settings.DefaultRatio;
                mf.OutputFormat = mediaType == "Image" ? "PNG" : mediaType == "Audio" ? "MP3" : "MP4";
                mf.OutputPercentage = "100%";
                mf.OutputRotateFlip = "None";
                mf.OutputTargetSizeUnit = "MB";

                mediaFiles.Add(mf);
                mediaRows.Add(new MediaFileRowItem(mf, this));
                added++;

                // Thumbnails and waveforms fill in later; the rows are usable without them.
                _ = Task.Run(() => GenerateThumbnailAsync(mf));
                if (mediaType == "Video" || mediaType == "Audio")
                {
                    _ = GenerateBeatWaveform(mf);
                }
            }

            UpdateUIState();

            string message = $"Added {added} media file(s)";
            if (skipped.Count > 0)
            {
                message += $"; skipped {skipped.Count} unsupported or unreadable: {string.Join(", ", skipped)}";
            }
            UpdateStatus(message);
        }

        /// <summary>
        /// Runs ffprobe on path and returns a MediaFile holding only the probed values, or null
        /// when the file cannot be read or a Video/Image has no video stream. Runs off the UI
        /// thread.
        /// </summary>
        private MediaFile ProbeMediaFile(string path, string mediaType)
        {
            try
            {
                var startInfo = new ProcessStartInfo(ResolveToolPath("ffprobe"))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                foreach (string arg in new[] { "-v", "error", "-print_format", "json", "-show_format", "-show_streams", path })
                {
                    startInfo.ArgumentList.Add(arg);
                }

                string output;
                string errors;
                int exitCode;
                using (var proc = Process.Start(startInfo))
                {
                    // stderr is drained alongside stdout so neither pipe can fill and block ffprobe.
                    Task<string> errTask = proc.StandardError.ReadToEndAsync();
                    output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();
                    errors = errTask.Result;
                    exitCode = proc.ExitCode;
                }

                if (exitCode != 0 || string.IsNullOrWhiteSpace(output))
                {
                    logger.Log($"ffprobe could not read {path} (exit {exitCode}): {errors}", "INFO");
                    return null;
                }

                var mf = new MediaFile();
                using (JsonDocument doc = JsonDocument.Parse(output))
                {
                    JsonElement root = doc.RootElement;

                    if (root.TryGetProperty("format", out JsonElement format) &&
                        format.TryGetProperty("duration", out JsonElement durationEl) &&
                        double.TryParse(durationEl.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                    {
                        mf.Duration = TimeSpan.FromSeconds(seconds);
                    }

                    JsonElement? videoStream = null;
                    if (root.TryGetProperty("streams", out JsonElement streams) && streams.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement stream in streams.EnumerateArray())
                        {
                            if (GetJsonString(stream, "codec_type") != "video") continue;
                            // Cover art embedded in a video container is a still picture, not the
                            // stream that gets converted.
                            if (mediaType == "Video" && stream.TryGetProperty("disposition", out JsonElement disp) &&
                                disp.TryGetProperty("attached_pic", out JsonElement pic) && pic.ValueKind == JsonValueKind.Number && pic.GetInt32() == 1)
                            {
                                continue;
                            }
                            videoStream = stream;
                            break;
                        }
                    }

                    if (videoStream == null)
                    {
                        if (mediaType == "Video" || mediaType == "Image")
                        {
                            logger.Log($"ffprobe found no video stream in {path}", "INFO");
                            return null;
                        }
                        return mf;
                    }

                    JsonElement vs = videoStream.Value;
                    int width = vs.TryGetProperty("width", out JsonElement w) && w.ValueKind == JsonValueKind.Number ? w.GetInt32() : 0;
                    int height = vs.TryGetProperty("height", out JsonElement h) && h.ValueKind == JsonValueKind.Number ? h.GetInt32() : 0;
                    if ((mediaType == "Video" || mediaType == "Image") && (width <= 0 || height <= 0))
                    {
                        logger.Log($"ffprobe reported no frame size for {path}", "INFO");
                        return null;
                    }
                    // ffmpeg turns the picture by the stream's rotation before any filter runs, so
                    // a quarter turn swaps the stored sides: a 640x360 clip tagged 90 is 360x640.
                    bool quarterTurn = Math.Abs(GetStreamRotation(vs)) % 180 == 90;
                    if (quarterTurn) (width, height) = (height, width);
                    mf.OriginalSize = new System.Drawing.Size(width, height);

                    double fps = ParseFrameRate(GetJsonString(vs, "r_frame_rate"));
                    if (fps <= 0) fps = ParseFrameRate(GetJsonString(vs, "avg_frame_rate"));
                    mf.Fps = fps;

                    // ffprobe writes "0:1" or "N/A" when the container carries no display aspect.
                    string dar = GetJsonString(vs, "display_aspect_ratio");
                    if (!string.IsNullOrEmpty(dar) && dar != "N/A" && !dar.StartsWith("0:"))
                    {
                        mf.AspectRatio = quarterTurn && dar.Contains(':') ? string.Join(":", Enumerable.Reverse(dar.Split(':'))) : dar;
                    }
                    else if (width > 0 && height > 0)
                    {
                        int gcd = GreatestCommonDivisor(width, height);
                        mf.AspectRatio = $"{width / gcd}:{height / gcd}";
                    }
                }

                return mf;
            }
            catch (Exception ex)
            {
                logger.Log($"ProbeMediaFile error for {path}: {ex}", "INFO");
                return null;
            }
        }

        /// <summary>
        /// The stream's rotation in degrees: the display matrix's "rotation" in side_data_list, or
        /// the "rotate" tag that older files carry; 0 when neither is there.
        /// </summary>
        private static int GetStreamRotation(JsonElement stream)
        {
            if (stream.TryGetProperty("side_data_list", out JsonElement sideData) && sideData.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in sideData.EnumerateArray())
                {
                    if (item.TryGetProperty("rotation", out JsonElement rotation) && rotation.ValueKind == JsonValueKind.Number)
                        return (int)Math.Round(rotation.GetDouble());
                }
            }
            if (stream.TryGetProperty("tags", out JsonElement tags) && int.TryParse(GetJsonString(tags, "rotate"), out int rotate))
                return rotate;
            return 0;
        }

        private static string GetJsonString(JsonElement element, string name)
        {
            return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        /// <summary>
        /// Reads ffprobe's rational form, e.g. "30000/1001" gives 29.97. "0/0" and unparsable text
        /// give 0.
        /// </summary>
        private static double ParseFrameRate(string rate)
        {
            if (string.IsNullOrEmpty(rate)) return 0;
            string[] parts = rate.Split('/');
            if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double num)) return 0;
            if (parts.Length == 1) return num;
            if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double den) || den == 0) return 0;
            return num / den;
        }

        private static int GreatestCommonDivisor(int a, int b)
        {
            while (b != 0)
            {
                int t = a % b;
                a = b;
                b = t;
            }
            return a;
        }

        /// <summary>
        /// The thumbnail the Windows shell already has for the file, or null when it has none. The
        /// result is frozen, so a worker thread may create it.
        /// </summary>
        private BitmapSource GetShellThumbnail(string path, int width, int height)
        {
            Guid iid = typeof(IShellItemImageFactory).GUID;
            int hr = SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out IShellItemImageFactory factory);
            if (hr < 0 || factory == null) return null;

            IntPtr hbitmap = IntPtr.Zero;
            try
            {
                hr = factory.GetImage(new NativeSize { Width = width, Height = height }, SIIGBF_THUMBNAILONLY, out hbitmap);
                if (hr < 0 || hbitmap == IntPtr.Zero) return null;

                BitmapSource source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hbitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                return source;
            }
            finally
            {
                // The HBITMAP belongs to the caller; WPF copied its pixels above.
                if (hbitmap != IntPtr.Zero) DeleteObject(hbitmap);
                Marshal.ReleaseComObject(factory);
            }
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            logger.LogUserAction("Button Clicked", "Remove clicked");
            try
            {
                var selectedRows = listViewMedia.SelectedItems.Cast<MediaFileRowItem>().ToList();
                if (selectedRows.Count == 0) return;

                foreach (MediaFileRowItem row in selectedRows)
                {
                    int index = mediaRows.IndexOf(row);
                    if (index < 0) continue;
                    mediaFiles.RemoveAt(index);
                    mediaRows.RemoveAt(index);
                }

                UpdateUIState();
                UpdateStatus($"Removed {selectedRows.Count} item(s)");
            }
            catch (Exception ex)
            {
                logger.Log($"btnRemove_Click error: {ex}", "INFO");
            }
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            logger.LogUserAction("Button Clicked", "Clear clicked");
            try
            {
                if (mediaRows.Count == 0) return;

                var result = ShowCustomMessageBox($"Remove all {mediaRows.Count} item(s) from the list?", "Clear List", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes && result != MessageBoxResult.OK) return;

                int count = mediaRows.Count;
                mediaRows.Clear();
                mediaFiles.Clear();

                UpdateUIState();
                UpdateStatus($"Cleared {count} item(s)");
            }
            catch (Exception ex)
            {
                logger.Log($"btnClear_Click error: {ex}", "INFO");
            }
        }

        private void btnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            logger.LogUserAction("Button Clicked", "Duplicate clicked");
            try
            {
                var selectedRows = listViewMedia.SelectedItems.Cast<MediaFileRowItem>().ToList();
                if (selectedRows.Count == 0) return;

                foreach (MediaFileRowItem row in selectedRows)
                {
                    // The index is looked up each time, since earlier inserts shift later rows.
                    int index = mediaRows.IndexOf(row);
                    if (index < 0) continue;

                    // Clone leaves MediaFileId to its initializer, so the copy has its own id.
                    MediaFile copy = row.MediaFile.Clone();
                    mediaFiles.Insert(index + 1, copy);
                    mediaRows.Insert(index + 1, new MediaFileRowItem(copy, this));
                }

                UpdateUIState();
                UpdateStatus($"Duplicated {selectedRows.Count} item(s)");
            }
            catch (Exception ex)
            {
                logger.Log($"btnDuplicate_Click error: {ex}", "INFO");
            }
        }

        private void btnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            logger.LogUserAction("Button Clicked", "Move Up clicked");
            try
            {
                // MoveSelectedItems reports the move in the status line itself.
                MoveSelectedItems(-1);
                UpdateUIState();
            }
            catch (Exception ex)
            {
                logger.Log($"btnMoveUp_Click error: {ex}", "INFO");
            }
        }

        private void btnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            logger.LogUserAction("Button Clicked", "Move Down clicked");
            try
            {
                MoveSelectedItems(1);
                UpdateUIState();
            }
            catch (Exception ex)
            {
                logger.Log($"btnMoveDown_Click error: {ex}", "INFO");
            }
        }

        private void listViewMedia_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only a double-click on a row opens the dialog, not one on the header or the
                // empty area below the rows.
                if (!(e.OriginalSource is DependencyObject source)) return;
                if (!(ItemsControl.ContainerFromElement(listViewMedia, source) is ListViewItem container)) return;
                if (!(container.DataContext is MediaFileRowItem row)) return;

                logger.LogUserAction("Media Double-Clicked", row.FileName);
                UpdateStatus($"Opening trim/crop for {row.FileName}");
                OpenTrimFormForMedia(row.MediaFile);
                UpdateUIState();
            }
            catch (Exception ex)
            {
                logger.Log($"listViewMedia_MouseDoubleClick error: {ex}", "INFO");
            }
        }

        private void listViewMedia_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSelectionEvent) return;
            try
            {
                _warnedForCurrentSelection = false;

                // Filling the format list and the controls fires their change handlers; the flag
                // keeps those from writing the controls back into the files.
                _suppressSelectionEvent = true;
                try
                {
                    UpdateFormatListForSelectedMedia();
                    LoadSettingsFromSelectedMedia();
                }
                finally
                {
                    _suppressSelectionEvent = false;
                }

                SaveCurrentUIValues();

                var selected = new HashSet<MediaFileRowItem>(listViewMedia.SelectedItems.Cast<MediaFileRowItem>());
                bool multiple = selected.Count > 1;
                foreach (MediaFileRowItem row in mediaRows)
                {
                    row.IsMultipleSelected = multiple && selected.Contains(row);
                }

                UpdateUIState();
                UpdateNewSizePreview();
            }
            catch (Exception ex)
            {
                logger?.Log($"listViewMedia_SelectionChanged error: {ex}", "INFO");
            }
        }

        /// <summary>
        /// Shared body of the output-control handlers. These fire during InitializeComponent and
        /// while the constructor fills the combos, so nothing runs before the window is loaded.
        /// describeValue is only read after that check, when every control exists.
        /// </summary>
        private void OnOutputSettingChanged(string settingName, Func<string> describeValue)
        {
            if (_suppressSelectionEvent || !IsLoaded) return;
            try
            {
                logger?.LogUserAction("Setting Changed", $"{settingName} set to: {describeValue()}");
                ApplySettingsToSelectedMedia();
            }
            catch (Exception ex)
            {
                logger?.Log($"{settingName} change error: {ex}", "INFO");
            }
        }

        private static string GetComboItemText(ComboBox comboBox)
        {
            return (comboBox?.SelectedItem as ComboBoxItem)?.Content?.ToString();
        }

        private void cmbOutputFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSelectionEvent || !IsLoaded) return;
            OnOutputSettingChanged("Output Format", () => cmbOutputFormat.SelectedItem?.ToString());
            try
            {
                // A new format changes which of the fps, resize and target-size controls apply.
                UpdateFormatControlsState();
            }
            catch (Exception ex)
            {
                logger?.Log($"cmbOutputFormat_SelectionChanged error: {ex}", "INFO");
            }
        }

        private void cbQuality_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnOutputSettingChanged("Quality", () => cbQuality.SelectedItem?.ToString());
        }

        private void cbFps_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnOutputSettingChanged("FPS", () => GetComboItemText(cbFps));
        }

        private void cbRatio_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnOutputSettingChanged("Aspect Ratio", () => cbRatio.SelectedItem?.ToString());
        }

        private void cbRotate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnOutputSettingChanged("Rotate", () => GetComboItemText(cbRotate));
        }

        private void cbFlip_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnOutputSettingChanged("Flip", () => GetComboItemText(cbFlip));
        }

        private void cbPercentage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnOutputSettingChanged("Percentage", () => GetComboItemText(cbPercentage));
        }

        private void cbTargetSizeUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnOutputSettingChanged("Target Size Unit", () => GetComboItemText(cbTargetSizeUnit));
        }

        private void txtTargetSize_TextChanged(object sender, TextChangedEventArgs e)
        {
            OnOutputSettingChanged("Target Size Text", () => txtTargetSize.Text);
        }

        private void chkCustomHeight_Changed(object sender, RoutedEventArgs e)
        {
            // The boxes follow the tick even for programmatic changes (loading a file, restoring
            // after a refused multi-edit), so this runs before the suppression check.
            if (txtHeight != null && cbPercentage != null)
            {
                bool resizeEnabled = chkCustomHeight.IsEnabled;
                txtHeight.IsEnabled = resizeEnabled && chkCustomHeight.IsChecked == true;
                cbPercentage.IsEnabled = resizeEnabled && chkCustomHeight.IsChecked != true;
            }
            OnOutputSettingChanged("Custom Height", () => (chkCustomHeight.IsChecked == true).ToString());
        }

        private void chkTargetSize_Changed(object sender, RoutedEventArgs e)
        {
            if (txtTargetSize != null && cbTargetSizeUnit != null)
            {
                bool isChecked = chkTargetSize.IsEnabled && chkTargetSize.IsChecked == true;
                txtTargetSize.IsEnabled = isChecked;
                cbTargetSizeUnit.IsEnabled = isChecked;
            }
            OnOutputSettingChanged("Target Size", () => (chkTargetSize.IsChecked == true).ToString());
        }

        /// <summary>
        /// Snapshots the output controls in the forms ApplySettingsToSelectedMedia compares them
        /// in, so it can tell a real change from a handler firing without one.
        /// </summary>
        private void SaveCurrentUIValues()
        {
            _lastFormat = cmbOutputFormat.SelectedItem?.ToString();
            _lastQuality = cbQuality.SelectedItem?.ToString();
            _lastFps = GetComboItemText(cbFps);
            _lastRatio = cbRatio.SelectedItem?.ToString();
            _lastRotateFlip = GetCurrentRotateFlipValue();
            _lastPercentage = GetComboItemText(cbPercentage);
            _lastIsCustomHeight = chkCustomHeight.IsChecked;
            _lastCustomHeightValue = txtHeight.Text;
            _lastIsTargetSize = chkTargetSize.IsChecked;
            _lastTargetSizeValue = txtTargetSize.Text;
            _lastTargetSizeUnit = GetComboItemText(cbTargetSizeUnit);
        }

        /// <summary>
        /// One part alone is returned bare ("90 CW", "Flip-H") because the merge's
        /// BuildSafeVideoCommand matches those exact words; both give "90 CW + Flip-H".
        /// </summary>
        private string GetCurrentRotateFlipValue()
        {
            string rotate = GetComboItemText(cbRotate) ?? "None";
            string flip = GetComboItemText(cbFlip) ?? "None";

            if (rotate == "None" && flip == "None") return "None";
            if (flip == "None") return rotate;
            if (rotate == "None") return flip;
            return $"{rotate} + {flip}";
        }

        /// <summary>
        /// Shows the output size of the selected file under the resize controls and refreshes the
        /// selected rows' Converting column.
        /// </summary>
        private void UpdateNewSizePreview()
        {
            try
            {
                if (txtNewSizePreview == null || listViewMedia == null) return;

                string preview = "";
                if (listViewMedia.SelectedItem is MediaFileRowItem selectedRow)
                {
                    MediaFile mf = selectedRow.MediaFile;
                    // Same rule as UpdateFormatControlsState: images and videos resize unless an
                    // audio format is chosen.
                    string format = cmbOutputFormat.SelectedItem?.ToString() ?? mf.OutputFormat ?? "";
                    bool isAudioFormat = format == "MP3" || format == "WAV";
                    bool resizable = (mf.MediaType == "Image" || mf.MediaType == "Video") && !isAudioFormat;
                    if (resizable && mf.OriginalSize.Width > 0 && mf.OriginalSize.Height > 0)
                    {
                        System.Drawing.Size newSize = GetWrittenSize(mf);
                        preview = $"New size: {newSize.Width} x {newSize.Height}";
                    }
                }
                txtNewSizePreview.Text = preview;

                foreach (MediaFileRowItem row in listViewMedia.SelectedItems)
                {
                    row.NotifyAllPropertiesChanged();
                }
            }
            catch (Exception ex)
            {
                logger?.Log($"UpdateNewSizePreview error: {ex}", "INFO");
            }
        }

        /// <summary>
        /// The size of the written picture. CalculateNewSize gives the unrotated frame, and a 90°
        /// turn swaps its sides, as CommandBuilder.NormalizeMediaParams does.
        /// </summary>
        private System.Drawing.Size GetWrittenSize(MediaFile mf)
        {
            System.Drawing.Size size = CalculateNewSize(mf.OriginalSize, mf);
            string rotateFlip = mf.OutputRotateFlip ?? "None";
            return rotateFlip.Contains("90 CW") || rotateFlip.Contains("90 CCW") ? new System.Drawing.Size(size.Height, size.Width) : size;
        }

        /// <summary>
        /// The Converting column of a row: "W x H" for an image, "W x H @ Nfps" for a video, and
        /// "N/A" for a video converted to MP3 or WAV, which writes no picture.
        /// </summary>
        public string GetConvertingSpecs(MediaFile mf)
        {
            if (mf == null) return "";
            if (mf.OutputFormat == "MP3" || mf.OutputFormat == "WAV") return "N/A";
            System.Drawing.Size size = GetWrittenSize(mf);
            if (mf.MediaType == "Image")
            {
                return $"{size.Width} x {size.Height}";
            }
            // An unset fps converts at 25, as ExportSingleFileAsync does.
            return $"{size.Width} x {size.Height} @ {mf.OutputFps ?? "25"}fps";
        }
    }
}
