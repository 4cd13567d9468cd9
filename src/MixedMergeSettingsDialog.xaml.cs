/*
 * Collects the settings for merging a mix of images, videos and audio into one output, in a modal
 * WPF window whose controls the caller reads back through public properties and getters after the
 * dialog closes. The constructor inspects the media list once. It picks an output aspect ratio and
 * resolution from the clips' effective sizes, with crop and quarter-turn rotation applied, and
 * hides or disables controls that don't apply. Changing the ratio rebuilds the resolution list,
 * and most option changes recompute the estimated total video and audio lengths shown in two
 * labels. Two flags, _isInitializing and _updatingChecks, stop selection and check events from
 * reacting to changes the code itself makes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace FLEXConvertor
{
    public partial class MixedMergeSettingsDialog : Window
    {
        private readonly List<MediaFile> _mediaFiles;
        /// <summary>
        /// Computed once in the constructor from the MediaType values "Image" and "Video". They
        /// decide which controls are shown and which fallbacks ImageDuration and the duration
        /// estimate use.
        /// </summary>
        private readonly bool _hasImages;
        private readonly bool _hasVideos;

        /// <summary>
        /// Set while InitializeRatioAndResolution selects combo items, so
        /// cmbAspectRatio_SelectionChanged ignores the programmatic change instead of rebuilding
        /// the resolution list with no requested selection.
        /// </summary>
        private bool _isInitializing = false;
        /// <summary>
        /// The ratio name is remembered only when every visual clip shares one ratio, and the
        /// resolution only when they also share one size. UpdateResolutionComboBox restores that
        /// resolution when the user switches back to that ratio name.
        /// </summary>
        private string? _originalResolution = null;
        private string? _originalRatioName = null;
        /// <summary>
        /// Re-entrancy guard for the mutually exclusive fade checkboxes, so a box cleared by one
        /// handler doesn't run its own clearing logic in turn.
        /// </summary>
        private bool _updatingChecks = false;

        /// <summary>
        /// Set by the Add to Queue button before the dialog closes, so the caller can tell it apart
        /// from OK; both give a true DialogResult.
        /// </summary>
        public bool AddToQueueOnly { get; set; } = false;

        /// <summary>
        /// hasTrimmed decides whether the trimmed-only merge box is shown and pre-checked.
        /// hasVideoTrimmed hides the auto-trim panel, as does the absence of videos.
        /// </summary>
        public MixedMergeSettingsDialog(List<MediaFile> mediaFiles, bool hasTrimmed, bool hasVideoTrimmed)
        {
            _mediaFiles = mediaFiles;
            _hasImages = mediaFiles.Any(m => m.MediaType == "Image");
            _hasVideos = mediaFiles.Any(m => m.MediaType == "Video");

            InitializeComponent();

            // Show the per-image duration only when there are images
            panelImageDuration.Visibility = _hasImages ? Visibility.Visible : Visibility.Collapsed;

            // Enable the mute box only when there are videos
            chkMuteVideoAudio.IsEnabled = _hasVideos;
            // Clearing the box as well means MuteVideoAudio reads false when there is nothing to
            // mute, whatever the XAML default is.
            if (!_hasVideos) chkMuteVideoAudio.IsChecked = false;

            // Offer the trimmed-only merge only when something is trimmed
            chkMergeTrimmed.Visibility = hasTrimmed ? Visibility.Visible : Visibility.Collapsed;
            if (hasTrimmed)
                chkMergeTrimmed.IsChecked = true;

            // Auto-trim only when there are videos and none of them is trimmed
            panelAutoTrim.Visibility = (hasVideoTrimmed || !_hasVideos) ? Visibility.Collapsed : Visibility.Visible;

            // Runs after InitializeComponent because it selects items in combo boxes that the XAML
            // creates.
            InitializeRatioAndResolution(mediaFiles);

            // Deferred to Loaded so the duration labels are filled once all named controls exist.
            Loaded += (s, e) => {
                App.RegisterMouseWheelSupport(this);
                UpdateDurations();
            };
        }

        /// <summary>
        /// Picks the StandardRatios entry whose value is nearest to width/height. Because the
        /// comparison is strict &lt;, the earlier entry wins a tie, and a non-positive side yields
        /// "16:9". Example: 1366x768 gives 1.7786, which is 0.0008 from 16:9, so the result is
        /// "16:9".
        /// </summary>
        public static string GetClosestAspectRatio(System.Drawing.Size size)
        {
            if (size.Width <= 0 || size.Height <= 0) return "16:9";

            double ratio = (double)size.Width / size.Height;
            string closestRatio = "16:9";
            double minDiff = double.MaxValue;

            foreach (var stdRatio in StandardRatios)
            {
                double diff = Math.Abs(ratio - stdRatio.Ratio);
                if (diff < minDiff)
                {
                    minDiff = diff;
                    closestRatio = stdRatio.Name;
                }
            }
            return closestRatio;
        }


        /// <summary>
        /// Returns the size the clip will have on output: the crop dimensions when both are
        /// positive, otherwise the original size, with width and height swapped for a 90-degree
        /// turn. Example: a 1000x500 crop with "90 CW" in OutputRotateFlip becomes 500x1000.
        /// </summary>
        public static System.Drawing.Size GetEffectiveSize(MediaFile mf)
        {
            int w = 0;
            int h = 0;

            if (mf.CropWidth > 0 && mf.CropHeight > 0)
            {
                w = mf.CropWidth;
                h = mf.CropHeight;
            }
            else
            {
                w = mf.OriginalSize.Width;
                h = mf.OriginalSize.Height;
            }

            // Only quarter turns swap the sides; any other OutputRotateFlip text leaves the size
            // as it is.
            if (!string.IsNullOrEmpty(mf.OutputRotateFlip) &&
                (mf.OutputRotateFlip.Contains("90 CW") || mf.OutputRotateFlip.Contains("90 CCW")))
            {
                int temp = w;
                w = h;
                h = temp;
            }

            return new System.Drawing.Size(w, h);
        }

        /// <summary>
        /// Falls back to 16:9 when the effective height is zero, which avoids a division by zero
        /// for clips with no known size.
        /// </summary>
        public static double GetEffectiveRatio(MediaFile mf)
        {
            var size = GetEffectiveSize(mf);
            return size.Height > 0 ? (double)size.Width / size.Height : 16.0 / 9.0;
        }

        /// <summary>
        /// Euclid's algorithm by repeated remainder: GetGcd(1920, 1080) steps through 840, 240, 120
        /// and 0 and returns 120.
        /// </summary>
        private static int GetGcd(int a, int b)
        {
            while (b != 0)
            {
                int temp = b;
                b = a % b;
                a = temp;
            }
            return a;
        }

        /// <summary>
        /// Names a size for the ratio combo. It uses a standard name when within 0.01, otherwise
        /// the reduced fraction, or a two-decimal ratio when a reduced term exceeds 50. Examples:
        /// 1920x1080 gives "16:9"; 1280x1024 reduces by 256 to "5:4"; 1000x701 cannot be reduced
        /// and gives "1.43:1".
        /// </summary>
        public static string GetAspectRatioName(int width, int height)
        {
            if (width <= 0 || height <= 0) return "16:9";

            double ratio = (double)width / height;

            // First look for a nearby standard ratio
            foreach (var stdRatio in StandardRatios)
            {
                // The tolerance lets near-standard sizes such as 1366x768 take the standard name
                // rather than an unwieldy fraction.
                if (Math.Abs(ratio - stdRatio.Ratio) < 0.01)
                {
                    return stdRatio.Name;
                }
            }

            // Reduce the fraction
            int divisor = GetGcd(width, height);
            int simpleW = width / divisor;
            int simpleH = height / divisor;

            // If the numbers are too large, return a decimal
            if (simpleW > 50 || simpleH > 50)
            {
                return $"{ratio:F2}:1";
            }

            return $"{simpleW}:{simpleH}";
        }

        // Suggested resolutions for each ratio
        private static readonly Dictionary<string, List<string>> RatioToResolutions = new()
        {
            { "16:9", new List<string> { "3840x2160", "2560x1440", "1920x1080", "1280x720", "854x480", "640x360" } },
            { "9:16", new List<string> { "2160x3840", "1440x2560", "1080x1920", "720x1280", "480x854", "360x640" } },
            { "1:1", new List<string> { "2160x2160", "1440x1440", "1080x1080", "720x720", "600x600", "480x480" } },
            { "3:4", new List<string> { "1080x1440", "720x960", "480x640", "240x320" } },
            { "4:3", new List<string> { "1440x1080", "960x720", "640x480", "320x240" } },
            { "21:9", new List<string> { "5120x2160", "3440x1440", "2560x1080", "1680x720" } }
        };

        // Standard ratios offered in the selector
        private static readonly (string Name, double Ratio)[] StandardRatios = new[]
        {
            ("16:9", 16.0 / 9.0),
            ("9:16", 9.0 / 16.0),
            ("1:1", 1.0),
            ("3:4", 3.0 / 4.0),
            ("4:3", 4.0 / 3.0),
            ("21:9", 21.0 / 9.0)
        };

        /// <summary>
        /// Builds "WxH" strings by holding the short side at each common value, scaling the long
        /// side by the ratio and truncating it to an even number. Example for 1.25: 2700x2160,
        /// 1800x1440, 1350x1080, 900x720, 600x480 and 450x360.
        /// </summary>
        private static List<string> GenerateResolutionsForRatio(double ratio)
        {
            var list = new List<string>();
            // Common standard short sides: heights for landscape, widths for portrait
            int[] shortSides = { 2160, 1440, 1080, 720, 480, 360 };

            // A ratio of 1 or more (landscape) computes the width from the height as its base;
            // a ratio below 1 (portrait) computes the height from the width.

            if (ratio >= 1.0)
            {
                foreach (var h in shortSides)
                {
                    // Example for a 1000:701 ratio at h = 1080: 1540.66 rounds to 1541, and (1541
                    // / 2) * 2 then gives 1540.
                    int w = (int)Math.Round(h * ratio);
                    w = (w / 2) * 2; // round to even
                    int evenH = (h / 2) * 2;
                    string res = $"{w}x{evenH}";
                    // Nearby ratios can round to the same string; this check keeps each entry
                    // once, in descending size order.
                    if (!list.Contains(res))
                    {
                        list.Add(res);
                    }
                }
            }
            else
            {
                foreach (var w in shortSides)
                {
                    // Portrait mirror of the loop above, with w as the short side; for example,
                    // ratio 0.8 at w = 1080 gives h = 1350.
                    int h = (int)Math.Round(w / ratio);
                    h = (h / 2) * 2; // round to even
                    int evenW = (w / 2) * 2;
                    string res = $"{evenW}x{h}";
                    if (!list.Contains(res))
                    {
                        list.Add(res);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Chooses the initial ratio and resolution from the visual clips only, ignoring audio. A
        /// shared ratio gives its name, and a shared size gives that exact resolution. Mixed sizes
        /// pick the third suggested resolution. Mixed ratios fall back to 16:9, 1920x1080 and a
        /// frame rate of 25. With no visual clips, the 16:9 and 1920x1080 defaults stand.
        /// </summary>
        private void InitializeRatioAndResolution(List<MediaFile> mediaFiles)
        {
            _isInitializing = true;
            // The finally block clears _isInitializing even if a step throws, so later user
            // selections are not ignored.
            try
            {
                string autoRatio = "16:9";
                string autoRes = "1920x1080";

                var visualMedia = mediaFiles?.Where(m => m.MediaType == "Video" || m.MediaType == "Image")?.ToList() ?? new List<MediaFile>();
                if (visualMedia.Count > 0)
                {
                    bool allSameRatio = true;
                    // Ratios are compared against the first clip with a 0.01 tolerance, so
                    // 1920x1080 and 1366x768 count as the same ratio although their sizes differ.
                    double firstRatio = GetEffectiveRatio(visualMedia[0]);

                    foreach (var mf in visualMedia)
                    {
                        double r = GetEffectiveRatio(mf);
                        if (Math.Abs(r - firstRatio) > 0.01)
                        {
                            allSameRatio = false;
                            break;
                        }
                    }

                    bool allSameRes = true;
                    var firstSize = GetEffectiveSize(visualMedia[0]);
                    foreach (var mf in visualMedia)
                    {
                        var size = GetEffectiveSize(mf);
                        if (size.Width != firstSize.Width || size.Height != firstSize.Height)
                        {
                            allSameRes = false;
                            break;
                        }
                    }

                    if (allSameRatio)
                    {
                        // The name comes from the first clip's size alone; other clips within the
                        // tolerance are treated as matching it.
                        autoRatio = GetAspectRatioName(firstSize.Width, firstSize.Height);
                        if (allSameRes)
                        {
                            autoRes = $"{firstSize.Width}x{firstSize.Height}";
                            _originalResolution = autoRes;
                            _originalRatioName = autoRatio;
                        }
                        else
                        {
                            // The suggested list comes from the first clip's exact ratio, and
                            // index 2 is its third entry, such as 1350x1080 for 1.25. The
                            // generated list is never empty, since its first candidate is always
                            // added.
                            var resList = GenerateResolutionsForRatio(firstRatio);
                            int midIdx = Math.Min(2, resList.Count - 1);
                            autoRes = resList.Count > 0 ? resList[midIdx] : "1920x1080";
                            // With no single source resolution, switching back to this ratio later
                            // picks the default instead of restoring a size.
                            _originalResolution = null;
                            _originalRatioName = autoRatio;
                        }
                    }
                    else
                    {
                        autoRatio = "16:9";
                        autoRes = "1920x1080";
                        _originalResolution = null;
                        _originalRatioName = null;

                        // The frame rate is set only on this mixed-ratio path, matching on item
                        // text; it stays unchanged if no item reads "25".
                        foreach (ComboBoxItem item in cmbFrameRate.Items)
                        {
                            if (item.Content.ToString() == "25")
                            {
                                cmbFrameRate.SelectedItem = item;
                                break;
                            }
                        }
                    }
                }

                // Select the detected aspect ratio
                bool ratioFound = false;
                foreach (ComboBoxItem item in cmbAspectRatio.Items)
                {
                    if (item.Content.ToString() == autoRatio)
                    {
                        cmbAspectRatio.SelectedItem = item;
                        ratioFound = true;
                        break;
                    }
                }

                // A detected name such as "5:4" may have no item, and adding one keeps the combo
                // showing the detected ratio. Example: clips all 1280x1024 add "5:4", and
                // UpdateResolutionComboBox then inserts 1280x1024 above the generated 5:4 sizes.
                if (!ratioFound)
                {
                    // If the detected ratio is not in the list, add it for now
                    var tempItem = new ComboBoxItem { Content = autoRatio };
                    cmbAspectRatio.Items.Add(tempItem);
                    cmbAspectRatio.SelectedItem = tempItem;
                }

                // Called while _isInitializing is still true, so the SelectedItem changes above
                // have not already rebuilt the list.
                UpdateResolutionComboBox(autoRatio, autoRes);
            }
            finally
            {
                _isInitializing = false;
            }
        }

        /// <summary>
        /// Rebuilds cmbResolution for a ratio name, using the fixed table for the six standard
        /// names and otherwise sizes generated from the parsed "W:H" name. It then selects
        /// selectRes, inserting it at the top when it isn't among the options, or else selects a
        /// default.
        /// </summary>
        private void UpdateResolutionComboBox(string ratioName, string? selectRes = null)
        {
            // The resolution combo may not be assigned yet when a selection event fires during
            // XAML loading.
            if (cmbResolution == null) return;
            cmbResolution.Items.Clear();

            // Switching back to the original ratio reselects the original resolution
            if (string.IsNullOrEmpty(selectRes) && ratioName == _originalRatioName)
            {
                // Only a null or empty request is restored, so an explicit selectRes wins. The
                // restored value is itself null when the source sizes differed, which leads to the
                // default branch.
                selectRes = _originalResolution;
            }

            List<string>? availableResolutions = null;

            if (RatioToResolutions.TryGetValue(ratioName, out var standardResList))
            {
                availableResolutions = standardResList;
            }
            else
            {
                // Generate proportional options
                double ratio = 16.0 / 9.0;
                var parts = ratioName.Split(':');
                // Example: "5:4" parses to 1.25. Anything that is not two numbers with a positive
                // second part keeps the 16:9 fallback.
                if (parts.Length == 2 && double.TryParse(parts[0], out double w) && double.TryParse(parts[1], out double h) && h > 0)
                {
                    ratio = w / h;
                }
                availableResolutions = GenerateResolutionsForRatio(ratio);
            }

            foreach (var res in availableResolutions)
            {
                cmbResolution.Items.Add(new ComboBoxItem { Content = res });
            }

            if (!string.IsNullOrEmpty(selectRes))
            {
                bool foundSel = false;
                foreach (ComboBoxItem item in cmbResolution.Items)
                {
                    if (item.Content.ToString() == selectRes)
                    {
                        cmbResolution.SelectedItem = item;
                        foundSel = true;
                        break;
                    }
                }
                // Inserting at index 0 makes an exact source resolution the first option, above
                // the suggested ones.
                if (!foundSel)
                {
                    var tempItem = new ComboBoxItem { Content = selectRes };
                    cmbResolution.Items.Insert(0, tempItem);
                    cmbResolution.SelectedItem = tempItem;
                }
            }
            else
            {
                string? defaultRes = null;
                // Standard ratios use fixed defaults taken from their own table lists; other
                // ratios fall through to the third generated size below.
                if (RatioToResolutions.ContainsKey(ratioName))
                {
                    // Known standard defaults
                    defaultRes = ratioName switch
                    {
                        "16:9" => "1920x1080",
                        "9:16" => "1080x1920",
                        "1:1" => "1080x1080",
                        "3:4" => "720x960",
                        "4:3" => "960x720",
                        "21:9" => "2560x1080",
                        _ => null
                    };
                }

                if (defaultRes == null && availableResolutions != null && availableResolutions.Count > 0)
                {
                    // Select the third generated option (or the last if there are fewer)
                    int pickIdx = Math.Min(2, availableResolutions.Count - 1);
                    defaultRes = availableResolutions[pickIdx];
                }

                if (defaultRes != null)
                {
                    foreach (ComboBoxItem item in cmbResolution.Items)
                    {
                        if (item.Content.ToString() == defaultRes)
                        {
                            cmbResolution.SelectedItem = item;
                            break;
                        }
                    }
                }

                // Last resort so the combo doesn't stay unselected while it has items; without a
                // selection, GetSelectedResolution would return 1920x1080.
                if (cmbResolution.SelectedItem == null && cmbResolution.Items.Count > 0)
                {
                    cmbResolution.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Passing null lets UpdateResolutionComboBox restore the detected resolution when the
        /// detected ratio is chosen again.
        /// </summary>
        private void cmbAspectRatio_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips changes made by InitializeRatioAndResolution, which fills the resolution list
            // itself.
            if (_isInitializing) return;
            if (cmbAspectRatio == null || cmbResolution == null) return;
            if (cmbAspectRatio.SelectedItem is ComboBoxItem item)
            {
                string ratio = item.Content.ToString()!;
                UpdateResolutionComboBox(ratio, null);
            }
        }


        public bool MergeTrimmedOnly => chkMergeTrimmed.IsChecked == true;
        public bool CropToFit => chkCropToFit.IsChecked == true;

        /// <summary>
        /// Parses the selected "WxH" text; no selection, or text that isn't two integers joined by
        /// 'x', yields 1920x1080.
        /// </summary>
        public System.Drawing.Size GetSelectedResolution()
        {
            string resText = (cmbResolution.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "1920x1080";
            string[] parts = resText.Split('x');
            if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h))
            {
                return new System.Drawing.Size(w, h);
            }
            return new System.Drawing.Size(1920, 1080);
        }

        public int GetFrameRate()
        {
            // Reads the frame rate from the selected item's text, returning 25 when nothing is
            // selected or the text isn't an integer.
            string fr = (cmbFrameRate.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "25";
            return int.TryParse(fr, out int val) ? val : 25;
        }

        /// <summary>
        /// The cast truncates the slider value, so 23.7 becomes 23.
        /// </summary>
        public int GetQuality() => (int)sliderQuality.Value;

        // Image duration
        public double ImageDuration => _hasImages ? sliderImageDuration.Value : 5.0;
        /// <summary>
        /// False whenever there are no images, even if the box is checked, since the image panel is
        /// hidden then.
        /// </summary>
        public bool ZoomEffect => _hasImages && chkZoomEffect.IsChecked == true;

        // Audio/video loop
        public bool MuteVideoAudio => chkMuteVideoAudio.IsChecked == true;

        /// <summary>
        /// These are named for what happens to the other stream: choosing full audio repeats the
        /// video to fill it, and choosing full video repeats the audio, matching the captions that
        /// UpdateDurations writes.
        /// </summary>
        public bool LoopVideo => rbUseFullAudio.IsChecked == true;
        public bool LoopAudio => rbUseFullVideo.IsChecked == true;

        // --- Update the total duration ---
        private void UpdateDurations()
        {
            // Estimates the merged lengths: each image counts the image duration, each video and
            // audio clip its full or trimmed span, minus auto-trim and crossfade overlaps. It then
            // shows the totals and relabels the two full-length options. The guard returns quietly
            // when a control it needs is not assigned yet, as when a change event fires during
            // InitializeComponent.
            if (lblTotalVideoDuration == null || lblTotalAudioDuration == null ||
                chkMergeTrimmed == null || sliderImageDuration == null ||
                rbUseFullVideo == null || rbUseFullAudio == null) return;

            bool useTrimmed = chkMergeTrimmed.IsChecked == true;
            double imgDur = _hasImages ? sliderImageDuration.Value : 5.0;

            double totalVideoSec = 0;
            double totalAudioSec = 0;

            int videoCount = 0;
            int imageCount = 0;
            int audioCount = 0;

            var visualDurationsList = new List<double>();
            var audioDurationsList = new List<double>();

            foreach (var mf in _mediaFiles)
            {
                if (mf.MediaType == "Image")
                {
                    double dur = imgDur;
                    totalVideoSec += dur;
                    visualDurationsList.Add(dur);
                    imageCount++;
                }
                else if (mf.MediaType == "Video")
                {
                    double start = mf.StartTime.TotalSeconds;
                    // An EndTime of zero means untrimmed, so the clip's own Duration serves as the
                    // end.
                    double end = (mf.EndTime > TimeSpan.Zero ? mf.EndTime : mf.Duration).TotalSeconds;
                    double origDur = mf.Duration.TotalSeconds;

                    double vDur = origDur;
                    if (useTrimmed)
                    {
                        // Example: a 60 s clip trimmed from 10 to 20 counts 10 s normally and 50 s
                        // when reverse-trimmed.
                        if (mf.IsReverseTrim)
                        {
                            // A reverse trim removes the span [start, end] and keeps the rest
                            vDur = origDur - (end - start);
                        }
                        else
                        {
                            vDur = end - start;
                        }
                    }

                    // Subtract auto-trim if enabled
                    if (chkAutoTrim != null && chkAutoTrim.IsChecked == true)
                    {
                        double autoTrimVal = sliderAutoTrim != null ? sliderAutoTrim.Value : 1.0;
                        // Auto-trim removes autoTrimVal from each end, so it applies only to clips
                        // longer than twice that amount. With 1 s, a 30 s clip counts 28 s but a
                        // 1.5 s clip keeps 1.5 s.
                        if (vDur > 2.0 * autoTrimVal)
                        {
                            vDur -= 2.0 * autoTrimVal;
                        }
                    }

                    totalVideoSec += vDur;
                    videoCount++;
                    visualDurationsList.Add(vDur); // Videos are visual clips for crossfade
                }
                else if (mf.MediaType == "Audio")
                {
                    double start = mf.StartTime.TotalSeconds;
                    double end = (mf.EndTime > TimeSpan.Zero ? mf.EndTime : mf.Duration).TotalSeconds;
                    double origDur = mf.Duration.TotalSeconds;

                    double aDur = origDur;
                    if (useTrimmed)
                    {
                        // Audio has no reverse trim or auto-trim; only the plain start-to-end span
                        // applies.
                        aDur = end - start;
                    }
                    totalAudioSec += aDur;
                    audioDurationsList.Add(aDur);
                    audioCount++;
                }
            }

            // Subtract overlaps for visual crossfade
            if (chkCrossfade != null && chkCrossfade.IsChecked == true && (videoCount + imageCount >= 2))
            {
                double xf = 1.0;
                // A comma is replaced by a dot and the text is parsed with the invariant culture,
                // so "1,5" and "1.5" both give 1.5; unparsable text keeps 1 s.
                if (txtCrossfadeDuration != null && double.TryParse(txtCrossfadeDuration.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                {
                    xf = val;
                }

                if (visualDurationsList.Count > 0)
                {
                    // Each overlap is capped at half the shortest clip, so no clip is swallowed by
                    // its two transitions. Example: two 5 s images and a 30 s video with a 1 s
                    // crossfade give 40 s minus two overlaps, which is 38 s.
                    double minDur = visualDurationsList.Min();
                    if (xf > minDur / 2.0) xf = minDur / 2.0;

                    // A crossfade of 0.01 s or less, including a negative entry, subtracts
                    // nothing.
                    if (xf > 0.01)
                    {
                        int numOverlaps = (videoCount + imageCount) - 1;
                        totalVideoSec -= (numOverlaps * xf);
                    }
                }
            }

            // Subtract overlaps for audio crossfade
            if (chkCrossfade != null && chkCrossfade.IsChecked == true && audioCount >= 2)
            {
                double xf = 1.0;
                if (txtCrossfadeDuration != null && double.TryParse(txtCrossfadeDuration.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                {
                    xf = val;
                }

                if (audioDurationsList.Count > 0)
                {
                    // Uses the same cap and overlap count as the visual track, applied to the
                    // audio clips alone.
                    double minDur = audioDurationsList.Min();
                    if (xf > minDur / 2.0) xf = minDur / 2.0;

                    if (xf > 0.01)
                    {
                        int numOverlaps = audioCount - 1;
                        totalAudioSec -= (numOverlaps * xf);
                    }
                }
            }

            // Clamped at zero before formatting, so the labels never show a negative length.
            if (totalVideoSec < 0) totalVideoSec = 0;
            if (totalAudioSec < 0) totalAudioSec = 0;

            lblTotalVideoDuration.Text = TimeSpan.FromSeconds(totalVideoSec).ToString(@"hh\:mm\:ss");
            lblTotalAudioDuration.Text = TimeSpan.FromSeconds(totalAudioSec).ToString(@"hh\:mm\:ss");

            // Update the duration options' captions by which total is shorter
            if (rbUseFullVideo != null && rbUseFullAudio != null)
            {
                // When the visual total is shorter, full audio loops the video and full video cuts
                // the audio; otherwise, ties included, the opposite pair of captions is shown.
                if (totalVideoSec < totalAudioSec)
                {
                    rbUseFullVideo.Content = "Use Full Video (Trim Out Audio)";
                    rbUseFullAudio.Content = "Use Full Audio (Loop Video)";
                }
                else
                {
                    rbUseFullVideo.Content = "Use Full Video (Loop Audio)";
                    rbUseFullAudio.Content = "Use Full Audio (Trim Out Video)";
                }
            }
        }

        // --- Change events ---
        private void sliderImageDuration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            => UpdateDurations();

        /// <summary>
        /// Toggling this switches every clip between its full and trimmed span, so the totals are
        /// recomputed.
        /// </summary>
        private void chkMergeTrimmed_Checked(object sender, RoutedEventArgs e) => UpdateDurations();
        private void chkMergeTrimmed_Unchecked(object sender, RoutedEventArgs e) => UpdateDurations();

        // --- Overlaps/transitions ---
        public bool FadeIn => chkFadeIn.IsChecked == true;
        /// <summary>
        /// Uses the same parsing as the crossfade entry, accepting a comma or a dot and returning
        /// 1.0 when the text isn't a number.
        /// </summary>
        public double FadeInDuration { get { if (double.TryParse(txtFadeInDuration.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return v; return 1.0; } }
        public bool FadeOut => chkFadeOut.IsChecked == true;
        public double FadeOutDuration { get { if (double.TryParse(txtFadeOutDuration.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return v; return 1.0; } }
        public bool AutoTrim => chkAutoTrim.IsChecked == true;
        public double AutoTrimDuration => sliderAutoTrim.Value;

        public bool FadeInIndividual => false;
        public double FadeInIndividualDuration => 1.0;
        public bool FadeOutIndividual => false;
        public double FadeOutIndividualDuration => 1.0;
        public bool FadeInOutIndividual => chkFadeInOutIndividual.IsChecked == true;
        public double FadeInOutIndividualDuration { get { if (double.TryParse(txtFadeInOutIndividualDuration.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return v; return 1.0; } }

        public bool Crossfade => chkCrossfade.IsChecked == true;
        /// <summary>
        /// Returns the parsed entry as typed; the cap at half the shortest clip exists only inside
        /// UpdateDurations' estimate.
        /// </summary>
        public double CrossfadeDuration { get { if (double.TryParse(txtCrossfadeDuration.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return v; return 1.0; } }

        /// <summary>
        /// Checking crossfade clears the per-clip fade. When _updatingChecks is already set,
        /// another handler caused this check, so nothing is done, not even the recalculation.
        /// </summary>
        private void chkCrossfade_Checked(object sender, RoutedEventArgs e)
        {
            if (_updatingChecks) return;
            _updatingChecks = true;
            chkFadeInOutIndividual.IsChecked = false;
            _updatingChecks = false;
            UpdateDurations();
        }

        private void chkCrossfade_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateDurations();
        }

        /// <summary>
        /// The per-clip fade excludes fade-in, fade-out and crossfade. Clearing chkCrossfade raises
        /// chkCrossfade_Unchecked, which recomputes once before this handler does so again.
        /// </summary>
        private void chkFadeInOutIndividual_Checked(object sender, RoutedEventArgs e)
        {
            if (_updatingChecks) return;
            _updatingChecks = true;
            chkFadeIn.IsChecked = false;
            chkFadeOut.IsChecked = false;
            chkCrossfade.IsChecked = false;
            _updatingChecks = false;
            UpdateDurations();
        }

        /// <summary>
        /// Shared Checked handler for whichever other fade boxes the XAML wires to it; like
        /// crossfade, checking one clears the per-clip fade.
        /// </summary>
        private void chkOther_Checked(object sender, RoutedEventArgs e)
        {
            if (_updatingChecks) return;
            _updatingChecks = true;
            chkFadeInOutIndividual.IsChecked = false;
            _updatingChecks = false;
            UpdateDurations();
        }

        /// <summary>
        /// Recomputes on each keystroke; text that doesn't parse counts as 1 s in UpdateDurations.
        /// </summary>
        private void txtCrossfadeDuration_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateDurations();
        }

        /// <summary>
        /// Auto-trim changes each video's counted length, so both the box and its slider refresh
        /// the totals.
        /// </summary>
        private void chkAutoTrim_Changed(object sender, RoutedEventArgs e) => UpdateDurations();
        private void sliderAutoTrim_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateDurations();

        // --- Buttons ---
        private void btnAddToQueue_Click(object sender, RoutedEventArgs e)
        {
            // Set before DialogResult, because assigning DialogResult closes the dialog and the
            // caller reads this flag afterwards.
            AddToQueueOnly = true;
            this.DialogResult = true;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
