/*
 * A WPF dialog that gathers the settings for merging media files: aspect ratio, output resolution,
 * frame rate, quality, fades, crossfade, image duration and auto-trim. The constructor shows or
 * hides option panels from its flags, then measures every video or image file's effective size
 * (crop and 90-degree rotation applied) to preselect a ratio and resolution. Changing the ratio
 * combo refills the resolution combo through UpdateResolutionComboBox, which uses the fixed table
 * for known ratio names and generates a list otherwise; _isInitializing keeps that handler quiet
 * during setup. Once ShowDialog returns true, callers read the choices through the public
 * properties and Get methods, and AddToQueueOnly tells the queue button apart from OK.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace FLEXConvertor
{
    public partial class VideoMergeSettingsDialog : Window
    {
        /// <summary>
        /// Resolution lists for the six standard ratio names, largest first. Any ratio name found
        /// here uses its list as is, and the default picks at the switch in
        /// UpdateResolutionComboBox must be entries of these lists to be selected.
        /// </summary>
        private static readonly Dictionary<string, List<string>> RatioToResolutions = new Dictionary<string, List<string>>
        {
            { "16:9", new List<string> { "3840x2160", "2560x1440", "1920x1080", "1280x720", "854x480", "640x360" } },
            { "9:16", new List<string> { "2160x3840", "1440x2560", "1080x1920", "720x1280", "480x854", "360x640" } },
            { "1:1", new List<string> { "2160x2160", "1440x1440", "1080x1080", "720x720", "600x600", "480x480" } },
            { "3:4", new List<string> { "1080x1440", "720x960", "480x640", "240x320" } },
            { "4:3", new List<string> { "1440x1080", "960x720", "640x480", "320x240" } },
            { "21:9", new List<string> { "5120x2160", "3440x1440", "2560x1080", "1680x720" } }
        };

        /// <summary>
        /// Returns the StandardRatios name whose numeric ratio is nearest to width/height, or
        /// "16:9" for a non-positive side. Example: 1366x768 gives 1.7786, only 0.0008 from 16:9,
        /// so "16:9". Because the comparison is strict, a tie keeps the entry listed first.
        /// </summary>
        public static string GetClosestAspectRatio(System.Drawing.Size size)
        {
            if (size.Width <= 0 || size.Height <= 0) return "16:9";
            double ratio = (double)size.Width / size.Height;
            string closest = "16:9";
            double min = double.MaxValue;
            foreach (var pair in StandardRatios)
            {
                double diff = Math.Abs(ratio - pair.ratio);
                if (diff < min)
                {
                    min = diff;
                    closest = pair.name;
                }
            }
            return closest;
        }

        /// <summary>
        /// The crop replaces the original size only when both crop sides are positive. A rotation
        /// text containing "90 CW" or "90 CCW" swaps the sides, so 1920x1080 with "90 CW" becomes
        /// 1080x1920, while other rotation texts leave the size unchanged.
        /// </summary>
        public static System.Drawing.Size GetEffectiveSize(MediaFile mf)
        {
            int w = (mf.CropWidth > 0 && mf.CropHeight > 0) ? mf.CropWidth : mf.OriginalSize.Width;
            int h = (mf.CropHeight > 0 && mf.CropWidth > 0) ? mf.CropHeight : mf.OriginalSize.Height;

            if (!string.IsNullOrEmpty(mf.OutputRotateFlip) && (mf.OutputRotateFlip.Contains("90 CW") || mf.OutputRotateFlip.Contains("90 CCW")))
            {
                int temp = w;
                w = h;
                h = temp;
            }
            return new System.Drawing.Size(w, h);
        }

        /// <summary>
        /// Falls back to 16:9 when the effective height is not positive; a zero width still yields
        /// 0.
        /// </summary>
        public static double GetEffectiveRatio(MediaFile mf)
        {
            var size = GetEffectiveSize(mf);
            if (size.Height <= 0) return 16.0 / 9.0;
            return (double)size.Width / size.Height;
        }

        /// <summary>
        /// Euclid's algorithm. Callers must pass positive values, as GetAspectRatioName does after
        /// its guard. Example: GetGcd(2000, 1000) returns 1000.
        /// </summary>
        private static int GetGcd(int a, int b) => b == 0 ? a : GetGcd(b, a % b);

        /// <summary>
        /// Gives a standard name when the ratio is within 0.01 of one, else the reduced fraction if
        /// both terms are at most 50, else a two-decimal "N.NN:1" form. Examples: 1000x999 gives
        /// "1:1", 2000x1000 gives "2:1", and 1001x700 reduces to 143:100, so it gives "1.43:1".
        /// Every result has one ':', so UpdateResolutionComboBox can split it back into a number.
        /// </summary>
        public static string GetAspectRatioName(int width, int height)
        {
            if (width <= 0 || height <= 0) return "16:9";
            double ratio = (double)width / height;
            foreach (var pair in StandardRatios)
            {
                if (Math.Abs(ratio - pair.ratio) < 0.01)
                {
                    return pair.name;
                }
            }

            int gcd = GetGcd(width, height);
            int rw = width / gcd;
            int rh = height / gcd;

            if (rw <= 50 && rh <= 50)
            {
                return $"{rw}:{rh}";
            }

            return $"{ratio:F2}:1";
        }

        private static readonly (string name, double ratio)[] StandardRatios = new[]
        {
            ("16:9", 16.0 / 9.0),
            ("9:16", 9.0 / 16.0),
            ("1:1", 1.0),
            ("3:4", 3.0 / 4.0),
            ("4:3", 4.0 / 3.0),
            ("21:9", 21.0 / 9.0)
        };

        /// <summary>
        /// Builds one resolution per short side. For landscape or square ratios the short side is
        /// the height, and the width is rounded and then truncated to an even number. For portrait
        /// ratios the roles swap. Example: ratio 2.0 yields 4320x2160, 2880x1440, 2160x1080,
        /// 1440x720, 960x480 and 720x360. Index 2 is the entry with a 1080 short side, and that
        /// index is the default used elsewhere. Entries already in the list are skipped.
        /// </summary>
        private static List<string> GenerateResolutionsForRatio(double ratio)
        {
            var list = new List<string>();
            int[] shortSides = { 2160, 1440, 1080, 720, 480, 360 };

            if (ratio >= 1.0)
            {
                foreach (var shortSide in shortSides)
                {
                    int w = (int)Math.Round(shortSide * ratio);
                    w = (w / 2) * 2;
                    int h = (shortSide / 2) * 2;
                    string res = $"{w}x{h}";
                    if (!list.Contains(res))
                    {
                        list.Add(res);
                    }
                }
            }
            else
            {
                foreach (var shortSide in shortSides)
                {
                    int h = (int)Math.Round(shortSide / ratio);
                    h = (h / 2) * 2;
                    int w = (shortSide / 2) * 2;
                    string res = $"{w}x{h}";
                    if (!list.Contains(res))
                    {
                        list.Add(res);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Only the queue button sets this. OK also closes with DialogResult true, so callers must
        /// check this flag to tell the two apart.
        /// </summary>
        public bool AddToQueueOnly { get; set; } = false;

        /// <summary>
        /// Stays true while InitializeRatioAndResolution sets the combos, so
        /// cmbAspectRatio_SelectionChanged cannot refill the resolutions before the intended one is
        /// chosen.
        /// </summary>
        private bool _isInitializing = false;
        /// <summary>
        /// Holds the common effective resolution when all visual files share one. It is null when
        /// sizes differ.
        /// </summary>
        private string _originalResolution = null;
        /// <summary>
        /// Holds the ratio name the files share. When the user reselects this ratio,
        /// UpdateResolutionComboBox restores _originalResolution.
        /// </summary>
        private string _originalRatioName = null;
        /// <summary>
        /// Reentrancy guard shared by the two fade checkbox handlers.
        /// </summary>
        private bool _updatingChecks = false;

        public VideoMergeSettingsDialog(List<MediaFile> mediaFiles, bool hasTrimmed, bool hasImages, bool hasVideoTrimmed, bool hasVideos)
        {
            InitializeComponent();

            // When visible, merging only trimmed parts starts checked.
            chkMergeTrimmed.Visibility = hasTrimmed ? Visibility.Visible : Visibility.Collapsed;
            if(hasTrimmed)
            {
                chkMergeTrimmed.IsChecked = true;
            }
            panelImageDuration.Visibility = hasImages ? Visibility.Visible : Visibility.Collapsed;
            // Show AutoTrim only if there are videos and none of them is trimmed
            panelAutoTrim.Visibility = !hasVideoTrimmed && hasVideos ? Visibility.Visible : Visibility.Collapsed;

            // Must follow InitializeComponent because it reads and fills the named combo boxes.
            InitializeRatioAndResolution(mediaFiles);

            this.Loaded += (s, e) => App.RegisterMouseWheelSupport(this);
        }

        private void InitializeRatioAndResolution(List<MediaFile> mediaFiles)
        {
            _isInitializing = true;
            try
            {
                string ratioName = "16:9";
                string selectRes = "1920x1080";

                // Only Video and Image entries count. A null or empty list leaves the 16:9 and
                // 1920x1080 defaults.
                var visualFiles = mediaFiles?.Where(m => m.MediaType == "Video" || m.MediaType == "Image").ToList() ?? new List<MediaFile>();

                if (visualFiles.Count > 0)
                {
                    // Check if all have the same effective ratio
                    bool sameRatio = true;
                    // Each file is compared with the first file, not with its neighbour, using the
                    // same 0.01 tolerance as the ratio naming.
                    double firstRatio = GetEffectiveRatio(visualFiles[0]);
                    foreach (var vf in visualFiles)
                    {
                        if (Math.Abs(GetEffectiveRatio(vf) - firstRatio) > 0.01)
                        {
                            sameRatio = false;
                            break;
                        }
                    }

                    // Check if all have the same effective resolution
                    bool sameRes = true;
                    var firstSize = GetEffectiveSize(visualFiles[0]);
                    foreach (var vf in visualFiles)
                    {
                        var size = GetEffectiveSize(vf);
                        if (size.Width != firstSize.Width || size.Height != firstSize.Height)
                        {
                            sameRes = false;
                            break;
                        }
                    }

                    if (sameRatio)
                    {
                        // Same aspect ratio for all
                        ratioName = GetAspectRatioName(firstSize.Width, firstSize.Height);
                        
                        if (sameRes)
                        {
                            selectRes = $"{firstSize.Width}x{firstSize.Height}";
                            _originalResolution = selectRes;
                            _originalRatioName = ratioName;
                        }
                        else
                        {
                            // Same AR but different sizes. Default to 1080p
                            var resList = GenerateResolutionsForRatio(firstRatio);
                            // Example: files of 1280x720 and 2560x1440 share 16:9, and the
                            // generated list for 1.7778 starts 3840x2160, 2560x1440, 1920x1080, so
                            // index 2 selects 1920x1080. The Math.Min keeps the index valid for
                            // shorter lists.
                            int defaultIdx = Math.Min(2, resList.Count - 1); // 1080p is index 2
                            selectRes = resList.Count > 0 ? resList[defaultIdx] : "1920x1080";
                            _originalResolution = null;
                            _originalRatioName = ratioName;
                        }
                    }
                    else
                    {
                        // Different aspect ratios. Default to 16:9 and 1080p.
                        ratioName = "16:9";
                        // The frame rate is forced to 25 by matching the item text "25". If no
                        // such item exists, the selection stays unchanged.
                        selectRes = "1920x1080";
                        _originalResolution = null;
                        _originalRatioName = null;

                        // Force frame rate to 25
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

                bool ratioFound = false;
                foreach (ComboBoxItem item in cmbAspectRatio.Items)
                {
                    if (item.Content.ToString() == ratioName)
                    {
                        cmbAspectRatio.SelectedItem = item;
                        ratioFound = true;
                        break;
                    }
                }
                // A ratio name missing from the combo, such as "2:1" or "1.43:1", is added as a
                // new item and selected. Because _isInitializing is set, this selection does not
                // trigger a refill.
                if (!ratioFound)
                {
                    var customItem = new ComboBoxItem { Content = ratioName };
                    cmbAspectRatio.Items.Add(customItem);
                    cmbAspectRatio.SelectedItem = customItem;
                }

                UpdateResolutionComboBox(ratioName, selectRes);
            }
            finally
            {
                _isInitializing = false;
            }
        }

        /// <summary>
        /// Refills the resolution list for a ratio name and selects a resolution in this order: the
        /// explicit selectRes, then the original resolution if the ratio is the original one, then
        /// a per-ratio default, then the first item.
        /// </summary>
        private void UpdateResolutionComboBox(string ratioName, string selectRes = null)
        {
            // Guards against calls made before the XAML controls exist.
            if (cmbResolution == null) return;

            cmbResolution.Items.Clear();

            // Only applies when no resolution is passed, as when the user switches back to the
            // files' own ratio. If _originalResolution is null, the default path is used.
            if (string.IsNullOrEmpty(selectRes) && ratioName == _originalRatioName)
            {
                selectRes = _originalResolution;
            }

            List<string> resList = null;
            // The empty branch is intentional, because TryGetValue has already filled resList.
            if (RatioToResolutions.TryGetValue(ratioName, out resList))
            {
                // standard mapping
            }
            else
            {
                // Dynamic generation
                double ratio = 16.0 / 9.0;
                // Parses "W:H" names, including the "N.NN:1" form. Example: "2:1" gives 2.0. Names
                // that fail to parse, or that have a zero height, fall back to 16:9.
                var parts = ratioName.Split(':');
                if (parts.Length == 2 && double.TryParse(parts[0], out double w) && double.TryParse(parts[1], out double h) && h > 0)
                {
                    ratio = w / h;
                }
                resList = GenerateResolutionsForRatio(ratio);
            }

            foreach (var res in resList)
            {
                cmbResolution.Items.Add(new ComboBoxItem { Content = res });
            }

            // Select specific resolution requested
            if (!string.IsNullOrEmpty(selectRes))
            {
                bool found = false;
                foreach (ComboBoxItem item in cmbResolution.Items)
                {
                    if (item.Content.ToString() == selectRes)
                    {
                        cmbResolution.SelectedItem = item;
                        found = true;
                        break;
                    }
                }
                // A wanted size outside the list is inserted at the top and selected. Example:
                // 1366x768 files are named "16:9", but "1366x768" is not in that table, so it
                // becomes the first item.
                if (!found)
                {
                    // Keep original resolution as first option if non-standard ratio but uses original res
                    var customItem = new ComboBoxItem { Content = selectRes };
                    cmbResolution.Items.Insert(0, customItem);
                    cmbResolution.SelectedItem = customItem;
                }
            }
            else
            {
                string defaultRes = null;
                if (RatioToResolutions.ContainsKey(ratioName))
                {
                    // Each value here is an entry of the matching RatioToResolutions list, so the
                    // search below finds it.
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
                // Generated lists default to index 2, the 1080 short side, or to their last entry
                // if shorter.
                if (defaultRes == null && resList != null && resList.Count > 0)
                {
                    int idx = Math.Min(2, resList.Count - 1);
                    defaultRes = resList[idx];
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

                // Last resort: select the first item so that a resolution is always selected
                // whenever the list is non-empty.
                if (cmbResolution.SelectedItem == null && cmbResolution.Items.Count > 0)
                    cmbResolution.SelectedIndex = 0;
            }
        }

        private void cmbAspectRatio_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores programmatic changes during setup, and changes raised before both combos
            // exist.
            if (_isInitializing) return;
            if (cmbAspectRatio == null || cmbResolution == null) return;

            if (cmbAspectRatio.SelectedItem is ComboBoxItem selectedItem)
            {
                string ratioName = selectedItem.Content.ToString();
                UpdateResolutionComboBox(ratioName);
            }
        }

        public double ImageDuration => sliderImageDuration.Value;
        public bool MergeTrimmedOnly => chkMergeTrimmed.IsChecked ?? false;
        public bool ZoomEffect => chkZoomEffect.IsChecked ?? false;
        public bool CropToFit => chkCropToFit.IsChecked ?? false;
        public bool AutoTrim => chkAutoTrim.IsChecked ?? false;
        public double AutoTrimDuration => sliderAutoTrim.Value;
        /// <summary>
        /// These four fixed values do not read any control.
        /// </summary>
        public bool FadeInIndividual => false;
        public double FadeInIndividualDuration => 1.0;
        public bool FadeOutIndividual => false;
        public double FadeOutIndividualDuration => 1.0;

        public bool FadeInOutIndividual => chkFadeInOutIndividual.IsChecked ?? false;
        public double FadeInOutIndividualDuration
        {
            get {
                // A comma is turned into a dot and the text is parsed with the invariant culture,
                // so "1,5" and "1.5" both give 1.5. Empty or unparsable text gives 1.0, and the
                // parsed value is returned as is.
                if (double.TryParse(txtFadeInOutIndividualDuration.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
                return 1.0;
            }
        }

        public System.Drawing.Size GetSelectedResolution()
        {
            // Parses the "WxH" item text, including custom items inserted at the top. A missing
            // selection or unparsable text gives 1920x1080.
            string resStr = (cmbResolution.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "1920x1080";
            var parts = resStr.Split('x');
            if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h))
                return new System.Drawing.Size(w, h);
            return new System.Drawing.Size(1920, 1080);
        }

        public int GetFrameRate()
        {
            // Parses the selected item text as whole frames per second, with 25 when nothing
            // parses.
            string frStr = (cmbFrameRate.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "25";
            if (int.TryParse(frStr, out int fr)) return fr;
            return 25;
        }

        /// <summary>
        /// The cast truncates any fractional slider value.
        /// </summary>
        public int GetQuality() => (int)sliderQuality.Value;

        public bool FadeIn => chkFadeIn.IsChecked ?? false;
        public double FadeInDuration
        {
            get {
                // Uses the same comma-tolerant invariant parse as the individual fade duration,
                // with a default of 1.0.
                if (double.TryParse(txtFadeInDuration.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
                return 1.0;
            }
        }

        public bool FadeOut => chkFadeOut.IsChecked ?? false;
        public double FadeOutDuration
        {
            get {
                if (double.TryParse(txtFadeOutDuration.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
                return 1.0;
            }
        }

        public bool Crossfade => chkCrossfade.IsChecked ?? false;
        public double CrossfadeDuration
        {
            get {
                if (double.TryParse(txtCrossfadeDuration.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
                return 1.0;
            }
        }

        /// <summary>
        /// Per-clip fade in/out and the global fade in, fade out and crossfade are made mutually
        /// exclusive. The flag is held while the other boxes change, so any of these handlers
        /// raised meanwhile returns at once.
        /// </summary>
        private void chkFadeInOutIndividual_Checked(object sender, RoutedEventArgs e)
        {
            if (_updatingChecks) return;
            _updatingChecks = true;
            chkFadeIn.IsChecked = false;
            chkFadeOut.IsChecked = false;
            chkCrossfade.IsChecked = false;
            _updatingChecks = false;
        }

        /// <summary>
        /// Checking a box wired here clears the per-clip fade option, which is the reverse of
        /// chkFadeInOutIndividual_Checked.
        /// </summary>
        private void chkOther_Checked(object sender, RoutedEventArgs e)
        {
            if (_updatingChecks) return;
            _updatingChecks = true;
            chkFadeInOutIndividual.IsChecked = false;
            _updatingChecks = false;
        }

        private void btnAddToQueue_Click(object sender, RoutedEventArgs e)
        {
            AddToQueueOnly = true;
            // Setting DialogResult closes the modal dialog. The caller then reads the settings
            // along with AddToQueueOnly.
            this.DialogResult = true;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // A false result closes the dialog, and the caller does not read the settings.
            this.DialogResult = false;
        }
    }
}
