/*
 * Sets up the main window's shared state and its startup. The constructor loads the saved settings
 * into the output controls while selection handling is switched off, binds the list view to
 * mediaRows, starts GPU detection, and starts the update check once the window has loaded. The
 * _last* fields hold a snapshot of the controls so later edits can be compared against it. The
 * status and progress methods move themselves onto the UI thread before they touch any control.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FLEXConvertor
{
    public partial class MainWindow : Window
    {
        private Logger logger;
        /// <summary>
        /// Parallel to mediaRows: entry i here is the file shown in row i, so every add, insert and
        /// remove must change both lists at the same index.
        /// </summary>
        private readonly List<MediaFile> mediaFiles = new List<MediaFile>();
        /// <summary>
        /// Bound as the list view's ItemsSource in the constructor, so adding or removing a row
        /// here updates the list on screen.
        /// </summary>
        private readonly ObservableCollection<MediaFileRowItem> mediaRows = new ObservableCollection<MediaFileRowItem>();
        private string outputFolder;
        private string currentSessionName;

        /// <summary>
        /// While true, the selection handler and the output-control handlers return at once, so
        /// controls filled by code are not taken as user edits.
        /// </summary>
        private bool _suppressSelectionEvent;
        /// <summary>
        /// Cleared each time the list selection changes.
        /// </summary>
        private bool _warnedForCurrentSelection;
        private bool _trimDialogOpen;
        private bool _isDarkMode;
        private DateTime _lastTrimFormCloseTime = DateTime.MinValue;

        // Snapshot of the output controls, taken by SaveCurrentUIValues and compared by
        // ApplySettingsToSelectedMedia.
        private string _lastFormat;
        private string _lastQuality;
        private string _lastFps;
        private string _lastRatio;
        private string _lastRotateFlip;
        private string _lastPercentage;
        private string _lastCustomHeightValue;
        private string _lastTargetSizeValue;
        private string _lastTargetSizeUnit;
        /// <summary>
        /// Nullable because CheckBox.IsChecked is bool?, and the snapshot keeps it as it is.
        /// </summary>
        private bool? _lastIsCustomHeight;
        private bool? _lastIsTargetSize;

        // ffmpeg's "time=HH:MM:SS.xx": groups 1-3 are hours, minutes and seconds, group 4 the
        // optional fraction, as ParseProgressPercent reads them.
        private readonly Regex _ffmpegProgressRegex = new Regex(@"time=(\d+):(\d{2}):(\d{2})(?:\.(\d+))?", RegexOptions.Compiled);

        public MainWindow()
        {
            logger = new Logger();
            // The controls get their first values here; none of that is a user's edit of a file.
            _suppressSelectionEvent = true;
            InitializeComponent();

            // Settings are read once here for the controls; AddMediaFilesAsync reads them again
            // for each batch of added files.
            AppSettings settings = SettingsManager.Load();
            SetTheme(settings.IsDarkMode);
            outputFolder = settings.DefaultOutputFolder;
            txtOutputFolder.Text = outputFolder;

            cbQuality.SelectedItem = settings.DefaultQuality;
            cbRatio.SelectedItem = settings.DefaultRatio;
            // The fps combo holds ComboBoxItems, so the saved value is matched against each item's
            // text; when nothing matches, the combo keeps the selection it already had.
            foreach (ComboBoxItem item in cbFps.Items)
            {
                if (item.Content.ToString() == settings.DefaultFps)
                {
                    cbFps.SelectedItem = item;
                    break;
                }
            }
            cbRotate.SelectedIndex = 0;
            cbFlip.SelectedIndex = 0;
            cbPercentage.SelectedIndex = 0;
            cbTargetSizeUnit.SelectedIndex = 0;

            listViewMedia.ItemsSource = mediaRows;
            UpdateFormatListForMediaType("All");
            // Suppression is lifted only after every control holds its start value, so
            // UpdateUIState runs with all the values in place.
            _suppressSelectionEvent = false;
            UpdateUIState();

            // Mouse-wheel support and the update check wait for Loaded, while the GPU probe below
            // starts during construction; both tasks are discarded, so nothing here awaits them or
            // sees their exceptions.
            Loaded += (s, e) =>
            {
                App.RegisterMouseWheelSupport(this);
                _ = CheckForUpdatesOnStartupAsync();
            };
            _ = DetectGpuEncoderAsync();
        }

        /// <summary>
        /// Safe from any thread: ffmpeg's output handlers call it off the UI thread.
        /// </summary>
        public void UpdateStatus(string message, string mediaFileId = null, double? progress = null)
        {
            // On a worker thread the call is posted to the dispatcher with the same arguments and
            // returns at once, so the status text changes later, in the order the calls were
            // posted.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateStatus(message, mediaFileId, progress)));
                return;
            }
            txtStatus.Text = message;
            if (progress.HasValue)
            {
                UpdateProgressBar(progress.Value);
            }
        }

        public void UpdateProgressBar(double value)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateProgressBar(value)));
                return;
            }
            // Clamped to 0–100, so 103.5 shows as 100 and -2 as 0; every update also makes the bar
            // visible.
            progressBar.Value = Math.Max(0, Math.Min(100, value));
            progressBar.Visibility = Visibility.Visible;
        }

        private void ResetProgressBar()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ResetProgressBar));
                return;
            }
            // Only the value is zeroed, so a bar that has been shown stays visible at 0.
            progressBar.Value = 0;
        }

        private void LogEngine(string message)
        {
            logger.Log(message, "ENGINE");
        }

        private MessageBoxResult ShowCustomMessageBox(string message, string title, MessageBoxButton button, MessageBoxImage icon)
        {
            // The result is passed straight back; btnClear_Click treats either Yes or OK as
            // consent.
            return CustomMessageBox.Show(this, message, title, button);
        }

        /// <summary>
        /// Sets the window's look and the application brushes that dialogs read, e.g.
        /// DonateDialog's AccentBrush.
        /// </summary>
        private void SetTheme(bool isDark)
        {
            _isDarkMode = isDark;
            var resources = Application.Current.Resources;
            // Each brush is replaced with a new instance in the application resources, and the
            // window's own Background and Foreground are then read back from those same entries.
            resources["WindowBackgroundBrush"] = new SolidColorBrush(isDark ? Color.FromRgb(30, 30, 36) : Color.FromRgb(245, 245, 248));
            resources["ForegroundBrush"] = new SolidColorBrush(isDark ? Color.FromRgb(230, 230, 235) : Color.FromRgb(20, 20, 24));
            resources["AccentBrush"] = new SolidColorBrush(isDark ? Color.FromRgb(0, 173, 181) : Color.FromRgb(0, 120, 215));
            Background = (Brush)resources["WindowBackgroundBrush"];
            Foreground = (Brush)resources["ForegroundBrush"];
        }

        private void btnDonate_Click(object sender, RoutedEventArgs e)
        {
            logger.LogUserAction("Button Clicked", "Donate clicked");
            // A failure to open the dialog is only logged, at INFO level, and the window carries
            // on; the feedback and queue buttons below follow the same pattern.
            try
            {
                new DonateDialog { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                logger.Log($"btnDonate_Click error: {ex}", "INFO");
            }
        }

        private void btnFeedback_Click(object sender, RoutedEventArgs e)
        {
            logger.LogUserAction("Button Clicked", "Feedback clicked");
            try
            {
                new FeedbackDialog { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                logger.Log($"btnFeedback_Click error: {ex}", "INFO");
            }
        }

        private void btnQueue_Click(object sender, RoutedEventArgs e)
        {
            logger.LogUserAction("Button Clicked", "Queue clicked");
            try
            {
                new QueueListDialog(this) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                logger.Log($"btnQueue_Click error: {ex}", "INFO");
            }
        }
    }
}
