/*
 * Keeps the settings panel and the per-file settings in the media list in step, in both
 * directions. When the user edits a control, ApplySettingsToSelectedMedia copies every control
 * value into the MediaFile of each selected row. When several rows are selected it asks first, and
 * it records the values in the _last* fields so that a later call can tell what changed and roll
 * back. When exactly one row is selected, LoadSettingsFromSelectedMedia fills the controls from
 * that file, and the format helpers rebuild the output format list from the media types in the
 * selection. ApplySettingsToSelectedMedia returns at once while _suppressSelectionEvent is set, so
 * changes the code makes to the controls are not written back to rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using LibVLCSharp.Shared;
using Microsoft.Win32;

namespace FLEXConvertor
{
    public partial class MainWindow : Window
    {
        // --- Apply settings to selected media rows ---
        private void ApplySettingsToSelectedMedia()
        {
            // Skip while the SelectionChanged handlers are suppressed.
            if (_suppressSelectionEvent) return;

            // Make sure every UI element used below has been created.
            if (cmbOutputFormat == null || cbQuality == null || cbFps == null || cbRatio == null ||
                cbRotate == null || cbFlip == null || cbPercentage == null || chkCustomHeight == null ||
                txtHeight == null || chkTargetSize == null || txtTargetSize == null || cbTargetSizeUnit == null)
            {
                // If any element is missing, leave to avoid a NullReferenceException
                return;
            }

            // --- Warning for multiple file selection ---
            bool isMultipleSelection = listViewMedia.SelectedItems.Count > 1;
            // Compares each control with the value saved by the last SaveCurrentUIValues call. A
            // single selection never counts as changed, so it never brings up the prompt. FPS,
            // percentage and target size unit are read through ComboBoxItem.Content, while format,
            // quality and ratio compare the selected item's ToString directly.
            bool valuesChanged = isMultipleSelection &&
                (
                    (cmbOutputFormat.SelectedItem?.ToString() != _lastFormat) ||
                    (cbQuality.SelectedItem?.ToString() != _lastQuality) ||
                    ((cbFps.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() != _lastFps) ||
                    (cbRatio.SelectedItem?.ToString() != _lastRatio) ||
                    (GetCurrentRotateFlipValue() != _lastRotateFlip) ||
                    ((cbPercentage.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() != _lastPercentage) ||
                    (chkCustomHeight.IsChecked != _lastIsCustomHeight) ||
                    (txtHeight.Text != _lastCustomHeightValue) ||
                    (chkTargetSize.IsChecked != _lastIsTargetSize) ||
                    (txtTargetSize.Text != _lastTargetSizeValue) ||
                    ((cbTargetSizeUnit.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() != _lastTargetSizeUnit)
                );

            // The prompt is skipped while _warnedForCurrentSelection is true, and the OK branch
            // below sets that flag, so one confirmation covers later edits.
            if (isMultipleSelection && valuesChanged && !_warnedForCurrentSelection)
            {
                var res = ShowCustomMessageBox(
                    "You have multiple media items selected. Changing this setting will apply to all selected items. Do you want to proceed?",
                    "Confirm Settings Change",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning
                );

                // Any result other than OK counts as a cancel. The cancel path puts every changed
                // control back to its _last* value and leaves _warnedForCurrentSelection unset, so
                // the next edit on the same selection prompts again.
                if (res != MessageBoxResult.OK)
                {
                    // --- Cancel: restore last values ---
                    _suppressSelectionEvent = true;

                    // The format list holds plain strings, as UpdateFormatListForMediaType shows,
                    // so the saved string can be assigned as SelectedItem directly.
                    if (cmbOutputFormat.SelectedItem?.ToString() != _lastFormat)
                        cmbOutputFormat.SelectedItem = _lastFormat;

                    if (cbQuality.SelectedItem?.ToString() != _lastQuality)
                        cbQuality.SelectedItem = _lastQuality;

                    // FPS entries are iterated as ComboBoxItem objects and matched on their
                    // Content text, and the first equal item is selected. If none matches, the
                    // current selection stays.
                    if ((cbFps.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() != _lastFps)
                    {
                        foreach (System.Windows.Controls.ComboBoxItem item in cbFps.Items)
                        {
                            if (item.Content.ToString() == _lastFps)
                            {
                                cbFps.SelectedItem = item;
                                break;
                            }
                        }
                    }
                    if (cbRatio.SelectedItem?.ToString() != _lastRatio)
                        cbRatio.SelectedItem = _lastRatio;

                    if (GetCurrentRotateFlipValue() != _lastRotateFlip)
                    {
                        // Splits the combined rotate/flip string back into the two combo boxes by
                        // substring search. "90 CW" is tested before "90 CCW", which is sound
                        // because "90 CCW" does not contain "90 CW". Example: a saved value
                        // containing "180" and "Flip-V" selects 180 in cbRotate and Flip-V in
                        // cbFlip, and with no match both look for "None".
                        string rotateVal = "None";
                        if (_lastRotateFlip.Contains("90 CW")) rotateVal = "90 CW";
                        else if (_lastRotateFlip.Contains("90 CCW")) rotateVal = "90 CCW";
                        else if (_lastRotateFlip.Contains("180")) rotateVal = "180";

                        foreach (System.Windows.Controls.ComboBoxItem item in cbRotate.Items)
                        {
                            if (item.Content.ToString() == rotateVal)
                            {
                                cbRotate.SelectedItem = item;
                                break;
                            }
                        }

                        string flipVal = "None";
                        // Flip-H is tested first, so a value naming both flips restores only
                        // Flip-H.
                        if (_lastRotateFlip.Contains("Flip-H")) flipVal = "Flip-H";
                        else if (_lastRotateFlip.Contains("Flip-V")) flipVal = "Flip-V";

                        foreach (System.Windows.Controls.ComboBoxItem item in cbFlip.Items)
                        {
                            if (item.Content.ToString() == flipVal)
                            {
                                cbFlip.SelectedItem = item;
                                break;
                            }
                        }
                    }
                    if ((cbPercentage.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() != _lastPercentage)
                    {
                        foreach (System.Windows.Controls.ComboBoxItem item in cbPercentage.Items)
                        {
                            if (item.Content.ToString() == _lastPercentage)
                            {
                                cbPercentage.SelectedItem = item;
                                break;
                            }
                        }
                    }
                    // IsChecked is a bool?, so it is compared and assigned as is rather than
                    // collapsed to false.
                    if (chkCustomHeight.IsChecked != _lastIsCustomHeight)
                        chkCustomHeight.IsChecked = _lastIsCustomHeight;
                    if (txtHeight.Text != _lastCustomHeightValue)
                        txtHeight.Text = _lastCustomHeightValue;

                    if (chkTargetSize.IsChecked != _lastIsTargetSize)
                        chkTargetSize.IsChecked = _lastIsTargetSize;
                    if (txtTargetSize.Text != _lastTargetSizeValue)
                        txtTargetSize.Text = _lastTargetSizeValue;
                    if ((cbTargetSizeUnit.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() != _lastTargetSizeUnit)
                    {
                        foreach (System.Windows.Controls.ComboBoxItem item in cbTargetSizeUnit.Items)
                        {
                            if (item.Content.ToString() == _lastTargetSizeUnit)
                            {
                                cbTargetSizeUnit.SelectedItem = item;
                                break;
                            }
                        }
                    }

                    // The flag is lowered only after all restores, so none of the reassignments
                    // above is copied into the rows. The return then leaves the rows and the
                    // _last* values untouched.
                    _suppressSelectionEvent = false;
                    return;
                }
                else
                {
                    // --- Ok: save new values and suppress repeated warning for this selection ---
                    _warnedForCurrentSelection = true;
                }
            }

            // Apply the settings to the selected rows
            foreach (MediaFileRowItem item in listViewMedia.SelectedItems)
            {
                // Each selected row gets the full set of values, not just the one that changed, so
                // after a multiple selection every selected file has identical settings.
                var row = item.MediaFile;
                row.OutputFormat = cmbOutputFormat.SelectedItem?.ToString();
                row.OutputQuality = cbQuality.SelectedItem?.ToString();
                // When a list has no selection, null is stored for format, quality, FPS, ratio and
                // percentage.
                row.OutputFps = (cbFps.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
                row.OutputRatio = cbRatio.SelectedItem?.ToString();
                row.OutputRotateFlip = GetCurrentRotateFlipValue();
                row.OutputPercentage = (cbPercentage.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
            
                // A null checkbox state is stored as false, and text box contents are stored as
                // raw text without validation here.
                row.OutputIsCustomHeight = chkCustomHeight.IsChecked ?? false;
                row.OutputCustomHeightValue = txtHeight.Text;

                row.OutputIsTargetSize = chkTargetSize.IsChecked ?? false;
                row.OutputTargetSizeValue = txtTargetSize.Text;
                // Unlike the other lists, the unit falls back to "MB" when nothing is selected,
                // which matches the default LoadSettingsFromSelectedMedia uses.
                row.OutputTargetSizeUnit = (cbTargetSizeUnit.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "MB";
            }
        
            // Save the values for the next comparisons
            SaveCurrentUIValues();

            // The size preview is refreshed once, after every selected row has been updated.
            UpdateNewSizePreview(); // Refresh the preview after applying the settings
        }


        // Loads UI settings from selected media
        private void LoadSettingsFromSelectedMedia()
        {
            // Fills the controls only when exactly one row is selected.
            MediaFileRowItem row = null;

            // Check that exactly one item is selected
            if (listViewMedia.SelectedItems.Count == 1)
            {
                row = listViewMedia.SelectedItem as MediaFileRowItem;
                // Setting the flag before any control changes makes ApplySettingsToSelectedMedia
                // return at once if one of these assignments triggers it. A half-loaded set of
                // controls is therefore not written back to this row.
                if (row != null)
                {
                    // Suppress the SelectionChanged handlers BEFORE touching any UI
                    _suppressSelectionEvent = true;

                    // When a field is null or empty, format, quality, FPS, ratio and percentage
                    // keep showing the previous value. Rotate/flip instead resets to index 0, and
                    // the unit resets to "MB".
                    var media = row.MediaFile;

                    // Set every UI field from the MediaFile object
                    // Output Format
                    if (!string.IsNullOrEmpty(media.OutputFormat))
                        cmbOutputFormat.SelectedItem = media.OutputFormat;

                    // Quality
                    if (!string.IsNullOrEmpty(media.OutputQuality))
                        cbQuality.SelectedItem = media.OutputQuality;

                    // FPS
                    if (!string.IsNullOrEmpty(media.OutputFps))
                    {
                        foreach (System.Windows.Controls.ComboBoxItem item in cbFps.Items)
                        {
                            if (item.Content.ToString() == media.OutputFps)
                            {
                                cbFps.SelectedItem = item;
                                break;
                            }
                        }
                    }

                    // Aspect Ratio
                    if (!string.IsNullOrEmpty(media.OutputRatio))
                        cbRatio.SelectedItem = media.OutputRatio;

                    // Rotate & Flip
                    if (!string.IsNullOrEmpty(media.OutputRotateFlip))
                    {
                        // Parse the RotateFlip string
                        string rotateVal = "None";
                        // Same parsing as the cancel path of ApplySettingsToSelectedMedia, so
                        // change both together or saved values will be restored differently in the
                        // two places.
                        if (media.OutputRotateFlip.Contains("90 CW")) rotateVal = "90 CW";
                        else if (media.OutputRotateFlip.Contains("90 CCW")) rotateVal = "90 CCW";
                        else if (media.OutputRotateFlip.Contains("180")) rotateVal = "180";

                        foreach (System.Windows.Controls.ComboBoxItem item in cbRotate.Items)
                        {
                            if (item.Content.ToString() == rotateVal)
                            {
                                cbRotate.SelectedItem = item;
                                break;
                            }
                        }

                        string flipVal = "None";
                        if (media.OutputRotateFlip.Contains("Flip-H")) flipVal = "Flip-H";
                        else if (media.OutputRotateFlip.Contains("Flip-V")) flipVal = "Flip-V";

                        foreach (System.Windows.Controls.ComboBoxItem item in cbFlip.Items)
                        {
                            if (item.Content.ToString() == flipVal)
                            {
                                cbFlip.SelectedItem = item;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Reset to the first item when nothing is saved
                        cbRotate.SelectedIndex = 0;
                        cbFlip.SelectedIndex = 0;
                    }

                    // Percentage
                    if (!string.IsNullOrEmpty(media.OutputPercentage))
                    {
                        foreach (System.Windows.Controls.ComboBoxItem item in cbPercentage.Items)
                        {
                            if (item.Content.ToString() == media.OutputPercentage)
                            {
                                cbPercentage.SelectedItem = item;
                                break;
                            }
                        }
                    }
                
                    // Custom Height
                    chkCustomHeight.IsChecked = media.OutputIsCustomHeight;
                    // ?? replaces only null, so a saved empty value stays empty rather than
                    // becoming "1080" or "10".
                    txtHeight.Text = media.OutputCustomHeightValue ?? "1080"; // Default if null

                    // Target Size
                    chkTargetSize.IsChecked = media.OutputIsTargetSize;
                    txtTargetSize.Text = media.OutputTargetSizeValue ?? "10"; // Default if null

                    // Target Size Unit
                    if (!string.IsNullOrEmpty(media.OutputTargetSizeUnit))
                    {
                        foreach (System.Windows.Controls.ComboBoxItem item in cbTargetSizeUnit.Items)
                        {
                            if (item.Content.ToString() == media.OutputTargetSizeUnit)
                            {
                                cbTargetSizeUnit.SelectedItem = item;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // With no value saved in the MediaFile, "MB" is selected by default
                        foreach (System.Windows.Controls.ComboBoxItem item in cbTargetSizeUnit.Items)
                        {
                            if (item.Content.ToString() == "MB")
                            {
                                cbTargetSizeUnit.SelectedItem = item;
                                break;
                            }
                        }
                    }

                    // Quality is always re-enabled. The target size input and its unit are enabled
                    // only when the file uses target size mode, and the custom height box's
                    // enabled state is not touched here.
                    cbQuality.IsEnabled = true;
                    txtTargetSize.IsEnabled = media.OutputIsTargetSize;
                    cbTargetSizeUnit.IsEnabled = media.OutputIsTargetSize;

                    // From here on, edits to the controls are written back to the selected row
                    // again.
                    _suppressSelectionEvent = false;
                }
            }
            // With other than one item selected (0 or > 1), the UI stays as it is.
        }


        /// <summary>
        /// Chooses how to rebuild the format list from the number of selected rows. Errors are
        /// logged with level "INFO" and leave the list as it was when the exception occurred.
        /// </summary>
        private void UpdateFormatListForSelectedMedia()
        {
            try
            {
                // The cast throws if a selected item is not a MediaFileRowItem, and the catch
                // below logs that.
                var selectedItems = listViewMedia.SelectedItems.Cast<MediaFileRowItem>().ToList();

                if (selectedItems.Count == 1)
                {
                    // One file selected: show the formats that suit it
                    var mediaType = selectedItems[0].MediaFile.MediaType;
                    UpdateFormatListForMediaType(mediaType);
                }
                else if (selectedItems.Count > 1)
                {
                    // Several files selected: show only the formats they share
                    DetermineCompatibleFormatsForMultipleSelection();
                }
                else
                {
                    // Nothing selected: show every format
                    UpdateFormatListForMediaType("All");
                }
            }
            catch (Exception ex)
            {
                logger.Log($"UpdateFormatListForSelectedMedia error: {ex}", "INFO");
            }
        }

        /// <summary>
        /// Rebuilds the format list for one media type and tries to keep the format that was
        /// selected. "Image", "Video" and "Audio" each get their own list; "All" and any other
        /// value, including null, fall to the default, which lists all ten formats.
        /// </summary>
        private void UpdateFormatListForMediaType(string mediaType)
        {
            try
            {
                // Read before Items.Clear, which removes the selection along with the items.
                var currentFormat = cmbOutputFormat.SelectedItem?.ToString();
                cmbOutputFormat.Items.Clear();

                List<string> formats;

                switch (mediaType)
                {
                    case "Image":
                        formats = new List<string> { "PNG", "JPEG" };
                        break;
                    case "Video":
                        formats = new List<string> { "MP4", "MOV", "AVI", "MKV", "GIF", "PNG Sequence" };
                        break;
                    case "Audio":
                        formats = new List<string> { "MP3", "WAV" };
                        break;
                    default:
                        // Show every format
                        formats = new List<string>
                        {
                            "MP4", "MOV", "AVI", "MKV", "GIF", "PNG Sequence",
                            "MP3", "WAV",
                            "PNG", "JPEG"
                        };
                        break;
                }

                // Add the matching formats
                foreach (var format in formats)
                {
                    cmbOutputFormat.Items.Add(format);
                }

                // Re-enables the list, which DetermineCompatibleFormatsForMultipleSelection may
                // have disabled.
                cmbOutputFormat.IsEnabled = true;

                // Restore the selected format if the list has it
                if (!string.IsNullOrEmpty(currentFormat) && formats.Contains(currentFormat))
                {
                    // Example: switching from a video to an image while MOV is selected finds MOV
                    // missing from {PNG, JPEG}, so index 0 selects PNG. Staying on a video keeps
                    // MOV.
                    cmbOutputFormat.SelectedItem = currentFormat;
                }
                else if (formats.Count > 0)
                {
                    // formats is never empty here, so this branch runs whenever the previous
                    // format is not in the new list.
                    cmbOutputFormat.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                logger.Log($"UpdateFormatListForMediaType error: {ex}", "INFO");
            }
        }

        /// <summary>
        /// Builds the format list for a multiple selection from the media types found among the
        /// selected files.
        /// </summary>
        private void DetermineCompatibleFormatsForMultipleSelection()
        {
            try
            {
                // Read before Items.Clear, which removes the selection along with the items.
                var currentFormat = cmbOutputFormat.SelectedItem?.ToString();
                cmbOutputFormat.Items.Clear();
                var selectedItems = listViewMedia.SelectedItems.Cast<MediaFileRowItem>().ToList();

                // These flags mean "at least one file of this type", since each is only ever set
                // to true. Files whose type is none of the three set no flag.
                bool allImages = false;
                bool allVideos = false;
                bool allAudios = false;

                foreach (var item in selectedItems)
                {
                    var mediaType = item.MediaFile.MediaType;

                    if (mediaType == "Image")
                    {
                        allImages = true;
                    }
                    else if (mediaType == "Video")
                    {
                        allVideos = true;
                    }
                    else if (mediaType == "Audio")
                    {
                        allAudios = true;
                    }

                }

                // Work out the suitable formats
                List<string> compatibleFormats = new List<string>();

                // Example: two videos and an audio file set allVideos and allAudios, which gives
                // MP3 and WAV. An image mixed with any other type gives an empty list, and so does
                // a selection whose files all have unrecognised types.
                if (allImages && !allVideos && !allAudios)
                {
                    compatibleFormats = new List<string> { "PNG", "JPEG" };
                }
                else if (allVideos && !allImages && !allAudios)
                {
                    compatibleFormats = new List<string> { "MP4", "MOV", "AVI", "MKV", "GIF", "PNG Sequence" };
                }
                else if (allAudios && !allImages && !allVideos)
                {
                    compatibleFormats = new List<string> { "MP3", "WAV" };
                }
                else if (allVideos && allAudios && !allImages)
                {
                    // Mixed audio and video files keep only the audio formats
                    compatibleFormats = new List<string> { "MP3", "WAV" };
                }
                // Any other mix of types adds no format

                // Add the compatible formats
                foreach (var format in compatibleFormats)
                {
                    cmbOutputFormat.Items.Add(format);
                }

                // Set whether the format list is enabled and what it selects
                if (compatibleFormats.Count > 0)
                {
                    // Enabled only when at least one format remains. Otherwise the else branch
                    // disables the list with no selection, so SelectedItem is null and a following
                    // ApplySettingsToSelectedMedia would write a null OutputFormat to every
                    // selected row.
                    cmbOutputFormat.IsEnabled = true;

                    // Restore the selected format if it is still possible
                    if (!string.IsNullOrEmpty(currentFormat) && compatibleFormats.Contains(currentFormat))
                    {
                        cmbOutputFormat.SelectedItem = currentFormat;
                    }
                    else
                    {
                        // The previous format is no longer offered, so the first compatible format
                        // is chosen.
                        cmbOutputFormat.SelectedIndex = 0;
                    }
                }
                else
                {
                    // No compatible formats
                    cmbOutputFormat.IsEnabled = false;
                }

            }
            catch (Exception ex)
            {
                // Logged with level "INFO", like the other format helpers, and the list stays as
                // it was when the exception occurred.
                logger.Log($"DetermineCompatibleFormatsForMultipleSelection error: {ex}", "INFO");
            }
        }
    }
}
