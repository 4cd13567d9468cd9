/*
 * Shows the owning MainWindow's conversion queue as a list and lets the user remove jobs from it.
 * LoadQueueItems runs once from the constructor. It asks the main window for its current job,
 * listed first as Processing, and its queued jobs, listed as Pending, and wraps each job in a
 * QueueItemDisplay whose title, details and type badge depend on the job's concrete type.
 * Deleting, by button or the Delete key, asks for confirmation and passes the selected jobs to
 * MainWindow.DeleteJobs. It then filters the rows already shown instead of asking the main window
 * again. The delete button is enabled only while rows are selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FLEXConvertor
{
    public partial class QueueListDialog : Window
    {
        /// <summary>
        /// The source of the jobs and the target of deletions. The dialog keeps no job list of its
        /// own beyond the displayed rows.
        /// </summary>
        private readonly MainWindow _mainWindow;

        /// <summary>
        /// Display row for one job. Job keeps the original job object so that deletion can hand it
        /// back to the main window.
        /// </summary>
        public class QueueItemDisplay
        {
            public MainWindow.ConversionJob Job { get; set; }
            public string JobType { get; set; }
            public Brush TypeBadgeBg { get; set; }
            public Brush TypeBadgeFg { get; set; }
            public string JobTitle { get; set; }
            public string JobDetails { get; set; }
            public string Status { get; set; }
            public Brush BadgeBackground { get; set; }
        }

        public QueueListDialog(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            LoadQueueItems();
            Loaded += (s, e) => App.RegisterMouseWheelSupport(this);
            MouseDown += (s, e) => { if (e.ChangedButton == MouseButton.Left) DragMove(); };
        }

        private void LoadQueueItems()
        {
            var items = new List<QueueItemDisplay>();

            var currentJob = _mainWindow.GetCurrentJob();
            // A null current job means nothing is running, so the list starts with the pending
            // jobs.
            if (currentJob != null)
            {
                var displayItem = new QueueItemDisplay
                {
                    Job = currentJob,
                    JobTitle = GetJobTitle(currentJob),
                    JobDetails = GetJobDetails(currentJob),
                    Status = "Processing",
                    BadgeBackground = new SolidColorBrush(Color.FromRgb(30, 58, 95))
                };
                SetJobTypeBadge(currentJob, displayItem);
                items.Add(displayItem);
            }

            var queuedJobs = _mainWindow.GetQueuedJobs();
            foreach (var job in queuedJobs)
            {
                var displayItem = new QueueItemDisplay
                {
                    Job = job,
                    JobTitle = GetJobTitle(job),
                    JobDetails = GetJobDetails(job),
                    Status = "Pending",
                    BadgeBackground = new SolidColorBrush(Color.FromRgb(51, 51, 51))
                };
                SetJobTypeBadge(job, displayItem);
                items.Add(displayItem);
            }

            // A new list replaces any earlier source. btnDeleteQueue_Click only updates the rows
            // when the source is this List type.
            lstQueue.ItemsSource = items;

            if (btnDeleteQueue != null)
            {
                btnDeleteQueue.IsEnabled = false; // Default no selection
            }

            int count = items.Count;
            // Counts the running job together with the pending ones, e.g. one running and two
            // pending give "3 Jobs Active".
            lblQueueSummary.Text = count == 0 ? "Queue Empty" : (count == 1 ? "1 Job Active" : $"{count} Jobs Active");
        }

        /// <summary>
        /// Convert jobs get a fixed teal badge with dark text. Merge jobs use their upper-cased
        /// MediaType as the label: blue for VIDEO, green for AUDIO and purple for anything else,
        /// including a null type, which shows an empty label. Any other job type gets a gray JOB
        /// badge.
        /// </summary>
        private void SetJobTypeBadge(MainWindow.ConversionJob job, QueueItemDisplay displayItem)
        {
            if (job is MainWindow.BatchConvertJob)
            {
                displayItem.JobType = "CONVERT";
                displayItem.TypeBadgeBg = new SolidColorBrush(Color.FromRgb(0, 173, 181));
                displayItem.TypeBadgeFg = new SolidColorBrush(Color.FromRgb(13, 13, 17));
            }
            else if (job is MainWindow.MergeJob mergeJob)
            {
                string type = (mergeJob.MediaType ?? "").ToUpper();
                displayItem.JobType = type;
                displayItem.TypeBadgeFg = Brushes.White;
                if (type == "VIDEO")
                {
                    displayItem.TypeBadgeBg = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                }
                else if (type == "AUDIO")
                {
                    displayItem.TypeBadgeBg = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                }
                else
                {
                    displayItem.TypeBadgeBg = new SolidColorBrush(Color.FromRgb(139, 92, 246));
                }
            }
            else
            {
                displayItem.JobType = "JOB";
                displayItem.TypeBadgeBg = Brushes.Gray;
                displayItem.TypeBadgeFg = Brushes.White;
            }
        }

        private string GetJobTitle(MainWindow.ConversionJob job)
        {
            if (job is MainWindow.BatchConvertJob batchJob)
            {
                // More than one item gives a file count, exactly one item gives its file name, and
                // an empty batch gives the generic title.
                if (batchJob.Items.Count > 1)
                {
                    return $"Convert Media ({batchJob.Items.Count} files)";
                }
                else if (batchJob.Items.Count == 1)
                {
                    return "Convert: " + batchJob.Items[0].Item1.FileName;
                }
                return "Convert Media";
            }
            else if (job is MainWindow.MergeJob mergeJob)
            {
                // The title names the merge output file, e.g. an output path ending in clip.mp4
                // with four inputs becomes "clip.mp4 (4 files)".
                string fileName = System.IO.Path.GetFileName(mergeJob.OutputPath);
                int count = mergeJob.OrderedMedia.Count;
                return $"{fileName} ({count} files)";
            }
            return "Conversion Job";
        }

        /// <summary>
        /// For a batch, only the first item's settings are described, and each setting appears only
        /// when it differs from its default. A batch at MP4 with Original ratio, 100%, quality 80
        /// and 25 fps therefore reads just "Target: MP4". An empty batch and any other job type
        /// give an empty string.
        /// </summary>
        private string GetJobDetails(MainWindow.ConversionJob job)
        {
            if (job is MainWindow.BatchConvertJob batchJob)
            {
                if (batchJob.Items.Count > 0)
                {
                    var firstItem = batchJob.Items[0].Item1;
                    // A null output format is shown as MP4.
                    string targetFormat = firstItem.OutputFormat ?? "MP4";
                    var parts = new System.Collections.Generic.List<string>();
                    parts.Add("Target: " + targetFormat);
                    if (!string.IsNullOrEmpty(firstItem.OutputRatio) && firstItem.OutputRatio != "Original") parts.Add("Ratio: " + firstItem.OutputRatio);
                    if (!string.IsNullOrEmpty(firstItem.OutputPercentage) && firstItem.OutputPercentage != "100%") parts.Add("Scale: " + firstItem.OutputPercentage);
                    if (!string.IsNullOrEmpty(firstItem.OutputRotateFlip) && firstItem.OutputRotateFlip != "None") parts.Add("Rotate/Flip: " + firstItem.OutputRotateFlip);
                    if (firstItem.OutputIsCustomHeight && !string.IsNullOrEmpty(firstItem.OutputCustomHeightValue)) parts.Add("Height Limit: " + firstItem.OutputCustomHeightValue + "px");
                    if (firstItem.OutputIsTargetSize && !string.IsNullOrEmpty(firstItem.OutputTargetSizeValue)) parts.Add("Size Limit: " + firstItem.OutputTargetSizeValue + " " + firstItem.OutputTargetSizeUnit);
                    if (!string.IsNullOrEmpty(firstItem.OutputQuality) && firstItem.OutputQuality != "80") parts.Add("Quality: " + firstItem.OutputQuality + "%");
                    // The frame rate is listed only for video items.
                    if (firstItem.MediaType == "Video" && !string.IsNullOrEmpty(firstItem.OutputFps) && firstItem.OutputFps != "25") parts.Add("Fps: " + firstItem.OutputFps);
                    return string.Join(" | ", parts);
                }
            }
            else if (job is MainWindow.MergeJob mergeJob)
            {
                // Media of any other type is not counted and does not appear in the summary.
                int videoCount = 0, imageCount = 0, audioCount = 0;
                foreach (var m in mergeJob.OrderedMedia)
                {
                    if (m.MediaType == "Video") videoCount++;
                    else if (m.MediaType == "Image") imageCount++;
                    else if (m.MediaType == "Audio") audioCount++;
                }

                var typeParts = new System.Collections.Generic.List<string>();
                if (videoCount > 0) typeParts.Add($"{videoCount} Videos");
                if (imageCount > 0) typeParts.Add($"{imageCount} Images");
                if (audioCount > 0) typeParts.Add($"{audioCount} Audios");
                string filesSummary = string.Join(", ", typeParts);

                string format = mergeJob.MergeSettings.OutputFormat ?? "MP4";
                // A width that is not positive means Original, and the resolution is then left
                // out. Frame rate and quality are likewise left out when they are not positive.
                string resolution = mergeJob.MergeSettings.Resolution.Width > 0 ? $"{mergeJob.MergeSettings.Resolution.Width}x{mergeJob.MergeSettings.Resolution.Height}" : "Original";
                string fps = mergeJob.MergeSettings.FrameRate > 0 ? $"{mergeJob.MergeSettings.FrameRate} fps" : "";
                string quality = mergeJob.MergeSettings.Quality > 0 ? $"{mergeJob.MergeSettings.Quality}% Quality" : "";

                var parts = new System.Collections.Generic.List<string>();
                parts.Add($"Format: " + format);
                if (resolution != "Original") parts.Add(resolution);
                if (!string.IsNullOrEmpty(fps)) parts.Add(fps);
                if (!string.IsNullOrEmpty(quality)) parts.Add(quality);

                string specsSummary = string.Join(" | ", parts);
                // Example: 2 videos and 1 image at 1920x1080, 30 fps and quality 90 in MP4 give "2
                // Videos, 1 Images | Format: MP4 | 1920x1080 | 30 fps | 90% Quality".
                return filesSummary + " | " + specsSummary;
            }
            return "";
        }

        private void btnDeleteQueue_Click(object sender, RoutedEventArgs e)
        {
            // Acts on every selected row, so several jobs can go in one confirmation. With nothing
            // selected, as when Delete is pressed on an empty selection, nothing happens.
            var selectedItems = lstQueue.SelectedItems.Cast<QueueItemDisplay>().ToList();
            if (selectedItems.Count == 0) return;

            var result = CustomMessageBox.Show(this,
                selectedItems.Count == 1
                    ? "Are you sure you want to delete the selected job?"
                    : $"Are you sure you want to delete the {selectedItems.Count} selected jobs?",
                "Delete Job(s)", MessageBoxButton.YesNo,
                okText: "Yes, Delete", noText: "No");

            // Both Yes and OK count as confirmation.
            if (result == MessageBoxResult.Yes || result == MessageBoxResult.OK)
            {
                // Rows without a job object are left out of the list sent to the main window.
                var jobsToDelete = selectedItems.Select(x => x.Job).Where(j => j != null).ToList();
                _mainWindow.DeleteJobs(jobsToDelete);

                if (lstQueue.ItemsSource is List<QueueItemDisplay> allItems)
                {
                    // Removes the deleted rows by reference from the current list. It then
                    // rebuilds the count text with the same wording as LoadQueueItems.
                    var remainingItems = allItems.Where(item => !selectedItems.Contains(item)).ToList();
                    lstQueue.ItemsSource = remainingItems;
                    
                    if (btnDeleteQueue != null)
                        btnDeleteQueue.IsEnabled = false;

                    int remainingCount = remainingItems.Count;
                    lblQueueSummary.Text = remainingCount == 0 ? "Queue Empty" : (remainingCount == 1 ? "1 Job Active" : $"{remainingCount} Jobs Active");
                }
            }
        }

        private void lstQueue_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (btnDeleteQueue != null)
            {
                btnDeleteQueue.IsEnabled = lstQueue.SelectedItems.Count > 0;
            }
        }

        private void lstQueue_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                // The Delete key runs the same handler, including its confirmation.
                btnDeleteQueue_Click(sender, e);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
