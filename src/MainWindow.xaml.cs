/*
 * Handles the main window's selection-driven UI state: it enables or disables the format, resize,
 * frame-rate, quality, trim and merge controls, computes output dimensions, and runs the folder,
 * trim, cancel, reorder and theme buttons. UpdateUIState is the central refresh. It sets the basic
 * buttons, then calls UpdateMergeButtonState and UpdateFormatControlsState. The
 * _suppressSelectionEvent flag is raised whenever code writes into a text box, so that the
 * TextChanged handlers ignore the write and do not copy it back into a MediaFile.
 * MoveSelectedItems moves entries of mediaRows and mediaFiles by the same index, so it relies on
 * the two lists staying in step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using Microsoft.Win32;
using LibVLCSharp.Shared;

namespace FLEXConvertor
{
    public partial class MainWindow : Window
    {
        #region UI State Helpers
        /// <summary>
        /// Has three branches based on the selection count. With nothing selected, it clears and
        /// disables everything. With several items selected, the file-name box is disabled, because
        /// a custom name belongs to one file, and the other controls follow SelectedItem, which in
        /// WPF is the first item of the selection. With one item selected, the file name is shown
        /// and all controls follow that item's type and the chosen output format.
        /// </summary>
        private void UpdateFormatControlsState()
        {
            try
            {
                if (listViewMedia.SelectedItems.Count == 0)
                {
                    cmbOutputFormat.IsEnabled = false;
                    SetResizeControlsEnabled(false);
                    cbFps.IsEnabled = false;

                    // Raising the flag makes txtCustomFileName_TextChanged return early, so
                    // clearing the box is not written into any MediaFile's CustomFileName.
                    _suppressSelectionEvent = true;
                    txtCustomFileName.Text = "";
                    _suppressSelectionEvent = false;
                    txtCustomFileName.IsEnabled = false;
                    cbQuality.IsEnabled = false;

                    chkTargetSize.IsEnabled = false;
                    txtTargetSize.IsEnabled = false;
                    cbTargetSizeUnit.IsEnabled = false;
                }
                else if (listViewMedia.SelectedItems.Count > 1)
                {
                    // Multiple items selected
                    _suppressSelectionEvent = true;
                    txtCustomFileName.Text = "";
                    _suppressSelectionEvent = false;
                    txtCustomFileName.IsEnabled = false;

                    // Control states follow the primary selected item
                    MediaFileRowItem firstItem = listViewMedia.SelectedItem as MediaFileRowItem;
                    // If the primary item is not a row, the format, resize and FPS controls keep
                    // their previous state, and only quality and target size are switched on
                    // below.
                    if (firstItem != null)
                    {
                        MediaFile mf = firstItem.MediaFile;
                        bool isAudio = mf.MediaType == "Audio";
                        bool isImage = mf.MediaType == "Image";
                        bool isVideo = mf.MediaType == "Video";

                        string selectedFormat = cmbOutputFormat.SelectedItem?.ToString() ?? "";
                        // Only MP3 and WAV count as audio outputs. When no format is chosen, the
                        // format string is empty and counts as neither an audio nor a still
                        // format.
                        bool isAudioFormat = selectedFormat == "MP3" || selectedFormat == "WAV";

                        // Ensure output format and quality are interactable for multi-selection
                        cmbOutputFormat.IsEnabled = true;

                        // Resizing applies to images and videos unless an audio format is selected
                        bool formatSupportsResizing = (isImage && !isAudioFormat) || (isVideo && !isAudioFormat);
                        // For example, an image source with MP3 selected disables resizing. An
                        // audio source disables it whatever format is chosen, because isImage and
                        // isVideo are both false.
                        SetResizeControlsEnabled(formatSupportsResizing);
                        if (formatSupportsResizing) UpdateNewSizePreview();

                        bool isImageStill = selectedFormat == "JPEG" || selectedFormat == "PNG";
                        // FPS is disabled for the JPEG and PNG still formats and for the audio
                        // formats. It stays enabled for other formats, even when the source is
                        // audio.
                        cbFps.IsEnabled = !isImageStill && !isAudioFormat;
                    }

                    cbQuality.IsEnabled = true;

                    chkTargetSize.IsEnabled = true;
                    // The target-size value and unit are only editable while the target-size
                    // checkbox is ticked.
                    txtTargetSize.IsEnabled = chkTargetSize.IsChecked == true;
                    cbTargetSizeUnit.IsEnabled = chkTargetSize.IsChecked == true;
                }
                else
                {
                    // Single selection
                    MediaFileRowItem selectedItem = listViewMedia.SelectedItem as MediaFileRowItem;
                    if (selectedItem != null)
                    {
                        MediaFile mediaFile = selectedItem.MediaFile;

                        _suppressSelectionEvent = true;
                        // Falls back to the file name without its extension, so "clip.mp4" shows
                        // as "clip". The raised flag keeps this fallback from being saved as
                        // CustomFileName, which stays empty until the user types.
                        txtCustomFileName.Text = string.IsNullOrEmpty(mediaFile.CustomFileName) ?
                            System.IO.Path.GetFileNameWithoutExtension(mediaFile.FileName) : mediaFile.CustomFileName;
                        _suppressSelectionEvent = false;
                        txtCustomFileName.IsEnabled = true;

                        bool isAudio = mediaFile.MediaType == "Audio";
                        bool isImage = mediaFile.MediaType == "Image";
                        bool isVideo = mediaFile.MediaType == "Video";

                        string selectedFormat = cmbOutputFormat.SelectedItem?.ToString() ?? "";
                        bool isAudioFormat = selectedFormat == "MP3" || selectedFormat == "WAV";

                        cmbOutputFormat.IsEnabled = true;
                        bool formatSupportsResizing = (isImage && !isAudioFormat) || (isVideo && !isAudioFormat);
                        SetResizeControlsEnabled(formatSupportsResizing);
                        if (formatSupportsResizing) UpdateNewSizePreview();

                        bool isImageStill = selectedFormat == "JPEG" || selectedFormat == "PNG";
                        cbFps.IsEnabled = !isImageStill && !isAudioFormat;

                        cbQuality.IsEnabled = true;

                        chkTargetSize.IsEnabled = true;
                        txtTargetSize.IsEnabled = chkTargetSize.IsChecked == true;
                        cbTargetSizeUnit.IsEnabled = chkTargetSize.IsChecked == true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failure partway through can leave some
                // controls in their previous state.
                logger.Log($"UpdateFormatControlsState error: {ex}", "INFO");
            }
        }

        private void SetOutputFolderControlsEnabled(bool enabled)
        {
            txtOutputFolder.IsEnabled = enabled;
            btnSelectOutput.IsEnabled = enabled;
        }

        /// <summary>
        /// The custom-height box and the percentage box are mutually exclusive, based on
        /// chkCustomHeight. If the box is checked, height is editable and percentage is not, and
        /// the reverse if it is unchecked. When enabled is false, both are off.
        /// </summary>
        private void SetResizeControlsEnabled(bool enabled)
        {
            chkCustomHeight.IsEnabled = enabled;
            txtHeight.IsEnabled = enabled && chkCustomHeight.IsChecked == true;
            cbPercentage.IsEnabled = enabled && chkCustomHeight.IsChecked != true;
            cbRatio.IsEnabled = enabled;
            cbRotate.IsEnabled = enabled;
            cbFlip.IsEnabled = enabled;
        }

        /// <summary>
        /// Refreshes the buttons from the row count and the selection, then delegates to the merge
        /// and format refreshes. Call it after any change to the list or the selection.
        /// </summary>
        private void UpdateUIState()
        {
            try
            {
                bool hasItems = mediaRows.Count > 0;
                bool hasSelection = listViewMedia.SelectedItems.Count > 0;
                bool singleSelection = listViewMedia.SelectedItems.Count == 1;

                // Basic buttons
                btnClear.IsEnabled = hasItems;
                btnRemove.IsEnabled = hasSelection;
                btnDuplicate.IsEnabled = hasSelection;
                btnMoveUp.IsEnabled = hasSelection;
                btnMoveDown.IsEnabled = hasSelection;
                // With nothing selected, Convert runs the jobs waiting in the queue.
                btnConvert.IsEnabled = hasSelection || GetQueuedJobs().Count > 0;

                // Trim button: enabled only for single Video, Audio or Image selection
                btnTrimMedia.IsEnabled = false;
                // The trim button starts disabled and is only re-enabled for exactly one Video,
                // Audio or Image row. Its caption switches to "Crop Image" for images and back to
                // "Trim Media" in every other case.
                if (singleSelection && listViewMedia.SelectedItem is MediaFileRowItem selectedItem)
                {
                    MediaFile mf = selectedItem.MediaFile;
                    btnTrimMedia.IsEnabled = (mf.MediaType == "Video" || mf.MediaType == "Audio" || mf.MediaType == "Image");
                    btnTrimMedia.Content = mf.MediaType == "Image" ? "Crop Image" : "Trim Media";
                }
                else
                {
                    btnTrimMedia.Content = "Trim Media";
                }

                // Merge button: enabled when 2+ compatible items selected
                UpdateMergeButtonState();

                // Format-dependent control states
                UpdateFormatControlsState();
            }
            catch (Exception ex)
            {
                logger.Log($"UpdateUIState error: {ex}", "INFO");
            }
        }

        /// <summary>
        /// Merge needs at least two selected items, and every one of them must be a row of type
        /// Video, Audio or Image. Mixed types pass, so one video plus one image enables it. A
        /// non-row item or an exception disables the button.
        /// </summary>
        private void UpdateMergeButtonState()
        {
            try
            {
                if (listViewMedia.SelectedItems.Count < 2)
                {
                    btnMergeMedia.IsEnabled = false;
                    return;
                }

                // Check if all selected items are supported media types
                bool compatible = true;
                foreach (var item in listViewMedia.SelectedItems)
                {
                    if (item is MediaFileRowItem row)
                    {
                        MediaFile mf = row.MediaFile;
                        if (mf.MediaType != "Video" && mf.MediaType != "Audio" && mf.MediaType != "Image")
                        {
                            compatible = false;
                            break;
                        }
                    }
                    else
                    {
                        compatible = false;
                        break;
                    }
                }

                btnMergeMedia.IsEnabled = compatible;
            }
            catch (Exception ex)
            {
                logger.Log($"UpdateMergeButtonState error: {ex}", "INFO");
                btnMergeMedia.IsEnabled = false;
            }
        }
        #endregion

        private void txtHeight_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text written by code while the flag is raised is ignored, so programmatic updates do
            // not trigger a settings apply.
            if (_suppressSelectionEvent) return;
            try
            {
                if (txtHeight != null)
                {
                    logger?.LogUserAction("Setting Changed", "Custom Height Text set to: " + txtHeight.Text);
                }
                // The new height is pushed into the selected media before the preview is
                // recomputed, so the preview reflects the value just typed.
                ApplySettingsToSelectedMedia();
                UpdateNewSizePreview();
            }
            catch (Exception ex)
            {
                logger.Log($"txtHeight_TextChanged error: {ex}", "INFO");
            }
        }

        private void txtCustomFileName_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (_suppressSelectionEvent) return;
                // Only a single selection stores the name. With several items selected, the box is
                // disabled anyway, and typing is never copied to more than one file.
                if (listViewMedia.SelectedItems.Count == 1 && listViewMedia.SelectedItem is MediaFileRowItem selectedItem)
                {
                    selectedItem.MediaFile.CustomFileName = txtCustomFileName.Text;
                }
            }
            catch (Exception ex)
            {
                logger.Log($"txtCustomFileName_TextChanged error: {ex}", "INFO");
            }
        }

        /// <summary>
        /// Computes the output frame from the source size, or from the crop size if one is set,
        /// together with the MediaFile's ratio, percentage and custom-height settings. The result
        /// is rounded down to even numbers and is at least 2 by 2. Any parse failure returns the
        /// size reached so far, which may already be the crop size.
        /// </summary>
        public System.Drawing.Size CalculateNewSize(System.Drawing.Size original, MediaFile mf)
        {
            try
            {
                // A crop only replaces the source size when both of its dimensions are positive. A
                // crop with zero in either dimension is ignored.
                if (mf != null && mf.CropWidth > 0 && mf.CropHeight > 0)
                {
                    original = new System.Drawing.Size(mf.CropWidth, mf.CropHeight);
                }

                // Zero or negative sizes are returned unchanged, without any scaling or rounding
                // to even values.
                if (original.Width <= 0 || original.Height <= 0) return original;

                string ratioMode = mf.OutputRatio ?? "Original";
                // A percentage such as "50%" becomes 0.5, and a missing one becomes 1.0. Text that
                // does not parse throws, and the catch returns the current size.
                double percent = double.Parse((mf.OutputPercentage ?? "100").Replace("%", "")) / 100.0;

                double targetAspectRatio;
                switch (ratioMode)
                {
                    case "16:9": targetAspectRatio = 16.0 / 9.0; break;
                    case "9:16": targetAspectRatio = 9.0 / 16.0; break;
                    case "1:1": targetAspectRatio = 1.0; break;
                    case "4:3": targetAspectRatio = 4.0 / 3.0; break;
                    case "3:4": targetAspectRatio = 3.0 / 4.0; break;
                    // "Original" and any unknown ratio name keep the source's own aspect ratio.
                    default: targetAspectRatio = (double)original.Width / original.Height; break;
                }

                int newWidth, newHeight;

                // A custom height wins over the percentage, and the width follows the ratio with
                // rounding. For example, 720 at 16:9 gives 1280 by 720. A 1920 by 1080 source at
                // Original with height 500 gives 889, which becomes 888 after the even rounding.
                if (mf.OutputIsCustomHeight && int.TryParse(mf.OutputCustomHeightValue, out int customH) && customH > 0)
                {
                    newHeight = customH;
                    newWidth = (int)Math.Round(newHeight * targetAspectRatio);
                }
                else
                {
                    if (ratioMode == "Original")
                    {
                        // Both sides are scaled and rounded, so 1920 by 1080 at 50% gives 960 by
                        // 540.
                        newWidth = (int)Math.Round(original.Width * percent);
                        newHeight = (int)Math.Round(original.Height * percent);
                    }
                    else
                    {
                        // SMART RATIO MATCHING:
                        // The short side of the source, scaled by the percentage, becomes the short side of the output.
                        bool isSourceLandscape = original.Width >= original.Height;
                        // A square source counts as landscape, because the test is Width >=
                        // Height.
                        bool targetIsVertical = (ratioMode == "9:16" || ratioMode == "3:4");

                        if (isSourceLandscape && targetIsVertical)
                        {
                            // Landscape source to vertical ratio
                            // The scaled source height becomes the output width
                            newWidth = (int)(original.Height * percent);
                            // For example, 1920 by 1080 to 9:16 at 100% gives a width of 1080 and
                            // a height of 1080 / 0.5625 = 1920. These branches truncate rather
                            // than round.
                            newHeight = (int)(newWidth / targetAspectRatio);
                        }
                        else if (!isSourceLandscape && (ratioMode == "16:9" || ratioMode == "4:3"))
                        {
                            // Vertical source to landscape ratio
                            // The scaled source width becomes the output height
                            newHeight = (int)(original.Width * percent);
                            // For example, 1080 by 1920 to 16:9 at 100% gives a height of 1080 and
                            // a width of 1920.
                            newWidth = (int)(newHeight * targetAspectRatio);
                        }
                        else
                        {
                            // Standard cases (Landscape to Landscape, Vertical to Vertical)
                            newHeight = (int)(original.Height * percent);
                            // This branch also covers 1:1, and a vertical source going to 16:9 or
                            // 4:3 only reaches it if it is not vertical. For example, 1920 by 1080
                            // to 4:3 at 50% gives a height of 540 and a width of 720.
                            newWidth = (int)(newHeight * targetAspectRatio);
                        }
                    }
                }

                // Each side is rounded down to an even number, so 889 becomes 888.
                newWidth -= (newWidth % 2);
                newHeight -= (newHeight % 2);

                // The floor of 2 keeps very small percentages or crops from producing a zero-sized
                // frame.
                return new System.Drawing.Size(Math.Max(2, newWidth), Math.Max(2, newHeight));
            }
            catch
            {
                return original;
            }
        }

        #region UI Event Handlers
        private void btnSelectOutput_Click(object sender, RoutedEventArgs e)
        {
            logger.LogUserAction("Button Clicked", "Browse Output Folder clicked");
            try
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = "Select Output Folder",
                    InitialDirectory = txtOutputFolder.Text
                };

                // Cancelling the dialog leaves both the text box and outputFolder unchanged.
                // Choosing a folder updates both, so they agree.
                if (dialog.ShowDialog(this) == true)
                {
                    txtOutputFolder.Text = dialog.FolderName;
                    outputFolder = dialog.FolderName;
                    UpdateStatus("Output folder set to: " + outputFolder);
                }
            }
            catch (Exception ex)
            {
                ShowCustomMessageBox("Error selecting output folder: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                logger.Log($"btnSelectOutput_Click error: {ex}", "INFO");
            }
        }

        private void btnTrimMedia_Click(object sender, RoutedEventArgs e)
        {
            logger.LogUserAction("Button Clicked", "Trim Media clicked");

            // Only exactly one selected item proceeds. The media-type check and the guard against
            // reopening happen in OpenTrimFormForMedia.
            if (listViewMedia.SelectedItems.Count != 1)
            {
                ShowCustomMessageBox("Please select exactly one video or audio item to trim.", "Selection Error", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (listViewMedia.SelectedItem is MediaFileRowItem rowItem)
            {
                OpenTrimFormForMedia(rowItem.MediaFile);
            }
        }

        /// <summary>
        /// The order is: signal the token, drop the current job, end the FFmpeg processes, then
        /// relabel statuses. Only items still marked "Processing" become "Cancelled". Finished or
        /// queued items keep their status.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                cancellationTokenSource?.Cancel();
                _currentJob = null;
                KillAllFFmpegProcesses();

                // Statuses in mediaFiles change under a lock on that list, so code that locks the
                // same list sees all of them change together. The rows are updated afterwards
                // without the lock.
                lock (mediaFiles)
                {
                    foreach (MediaFile mf in mediaFiles)
                    {
                        if (mf.Status == "Processing")
                        {
                            mf.Status = "Cancelled";
                        }
                    }
                }
                foreach (MediaFileRowItem row in mediaRows)
                {
                    if (row.Status == "Processing")
                    {
                        row.Status = "Cancelled";
                    }
                }

                ResetProgressBar();
                UpdateStatus("Cancelling...");
                LogEngine("Conversion cancelled by user.");
            }
            catch (Exception ex)
            {
                logger.Log($"btnCancel_Click error: {ex}", "INFO");
            }
        }

        /// <summary>
        /// Shifts every selected row by direction, where 1 moves down and -1 moves up. Each move is
        /// applied to mediaRows and to mediaFiles at the same indices.
        /// </summary>
        private void MoveSelectedItems(int direction)
        {
            try
            {
                // Cast throws if a selected item is not a MediaFileRowItem. The catch then shows
                // an error and nothing is moved.
                var selectedRows = listViewMedia.SelectedItems.Cast<MediaFileRowItem>().ToList();
                if (selectedRows.Count == 0) return;

                var indices = selectedRows
                    .Select(item => new { Item = item, Index = mediaRows.IndexOf(item) })
                    .Where(pair => pair.Index >= 0)
                    .ToList();

                // Moving down processes the highest index first, and moving up processes the
                // lowest first. This way a move never shifts a selected row that has not been
                // handled yet.
                if (direction > 0)
                {
                    indices = indices.OrderByDescending(p => p.Index).ToList();
                }
                else
                {
                    indices = indices.OrderBy(p => p.Index).ToList();
                }

                var movedRows = new List<MediaFileRowItem>();
                // A row at the top or bottom, or next to a selected row that stayed, is left where
                // it is and stays selected, so adjacent selected rows keep their order.
                int blockedIndex = direction > 0 ? mediaRows.Count : -1;
                foreach (var pair in indices)
                {
                    int oldIndex = pair.Index;
                    int newIndex = oldIndex + direction;
                    var item = mediaRows[oldIndex];
                    // Example: five rows with 3 and 4 selected, moving down. Row 4 would go to 5,
                    // which is blocked, so it stays, and 4 becomes the blocked index. Row 3 would
                    // then go to 4 and also stays. The rows cannot jump over each other.
                    if (newIndex == blockedIndex) { blockedIndex = oldIndex; movedRows.Add(item); continue; }

                    mediaRows.RemoveAt(oldIndex);
                    mediaRows.Insert(newIndex, item);

                    // Uses the row's index in mediaFiles, which only picks the matching file while
                    // both lists are in the same order.
                    var mfItem = mediaFiles[oldIndex];
                    mediaFiles.RemoveAt(oldIndex);
                    mediaFiles.Insert(newIndex, mfItem);

                    movedRows.Add(item);
                }

                // Removing and reinserting drops the rows from the selection, so the rows are
                // selected again.
                listViewMedia.SelectedItems.Clear();
                foreach (var row in movedRows)
                {
                    listViewMedia.SelectedItems.Add(row);
                }

                // The count includes selected rows that were blocked and did not move.
                UpdateStatus($"Moved {selectedRows.Count} item(s) {(direction > 0 ? "down" : "up")}");
            }
            catch (Exception ex)
            {
                ShowCustomMessageBox("Error moving items: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                logger.Log($"MoveSelectedItems error: {ex}", "INFO");
            }
        }
        #endregion

        private void OpenTrimFormForMedia(MediaFile mf)
        {
            try
            {
                // Prevent reopening too quickly or if already open
                if ((DateTime.Now - _lastTrimFormCloseTime).TotalMilliseconds < 500 || _trimDialogOpen)
                {
                    return;
                }

                if (mf.MediaType != "Video" && mf.MediaType != "Audio" && mf.MediaType != "Image")
                {
                    ShowCustomMessageBox("Trim/Crop is only available for Video, Audio and Image files.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _trimDialogOpen = true;
                
                // Lock the UI while the window is open to prevent background click conflicts
                btnTrimMedia.IsEnabled = false;
                Cursor = Cursors.Wait;

                try
                {
                    var trimWindow = new TrimMediaWindow(mf);
                    trimWindow.Owner = this;
                    // Values are copied back only when the dialog returns true. Cancelling leaves
                    // the MediaFile untouched.
                    if (trimWindow.ShowDialog() == true)
                    {
                        // Temporarily suppress events while updating from the trim window
                        _suppressSelectionEvent = true;
                        try
                        {
                            mf.StartTime = trimWindow.StartTime;
                            mf.EndTime = trimWindow.EndTime;
                            mf.IsReverseTrim = trimWindow.IsReverseTrim;
                            mf.CropX = trimWindow.CropX;
                            mf.CropY = trimWindow.CropY;
                            // CropWidth and CropHeight set here replace the source size in
                            // CalculateNewSize when both are positive.
                            mf.CropWidth = trimWindow.CropWidth;
                            mf.CropHeight = trimWindow.CropHeight;
                            mf.CropPreset = trimWindow.CropPreset;
                        }
                        finally
                        {
                            _suppressSelectionEvent = false;
                        }
                    }
                    
                    // Refresh the UI labels of the edited item
                    var row = mediaRows.FirstOrDefault(r => r.MediaFile == mf);
                    // The row refresh and the size preview run whether the dialog was accepted or
                    // cancelled.
                    row?.NotifyAllPropertiesChanged();
                    UpdateNewSizePreview();
                }
                finally
                {
                    // These always run, even if the window throws. The reopen flag is cleared, the
                    // 500 ms guard restarts, and the trim button is re-enabled whatever the
                    // current selection.
                    _trimDialogOpen = false;
                    _lastTrimFormCloseTime = DateTime.Now;
                    
                    // Re-enable UI
                    btnTrimMedia.IsEnabled = true;
                    Cursor = Cursors.Arrow;
                }
            }
            catch (Exception ex)
            {
                ShowCustomMessageBox("Error opening trim window: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                logger.Log($"OpenTrimFormForMedia error: {ex}", "INFO");
            }
        }

        #region Theme Toggle
        private void btnThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            // The value saved below is read from _isDarkMode after SetTheme runs.
            SetTheme(!_isDarkMode);
            
            // Save theme choice
            AppSettings appSettings = SettingsManager.Load();
            appSettings.IsDarkMode = _isDarkMode;
            SettingsManager.Save(appSettings);
        }
        #endregion
    }
}
