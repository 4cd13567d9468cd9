/*
 * Modal settings form for merging audio: the caller shows it and, once DialogResult is true, reads
 * the chosen format, quality, fades and crossfade from its properties. Both confirm buttons close
 * it with true, and AddToQueueOnly tells the add-to-queue button apart from OK. The crossfade box
 * and the two per-file fade boxes exclude each other, and _updatingChecks stops one handler's
 * changes from setting off another.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace FLEXConvertor
{
    public partial class AudioMergeSettingsDialog : Window
    {
        private bool _updatingChecks = false;
        public bool AddToQueueOnly { get; set; } = false;
        public AudioMergeSettingsDialog(bool hasTrimmed)
        {
            InitializeComponent();
            
            // Show Merge Trimmed Only checkbox only when there's something trimmed
            chkMergeTrimmed.Visibility = hasTrimmed ? Visibility.Visible : Visibility.Collapsed;
            
            // Default ON when there are trimmed files
            if (hasTrimmed)
            {
                chkMergeTrimmed.IsChecked = true;
            }

            // Hooked to Loaded because the wheel helper walks the visual tree, which is built only
            // once the window has loaded.
            Loaded += (s, e) => App.RegisterMouseWheelSupport(this);
        }

        public bool MergeTrimmedOnly => chkMergeTrimmed.IsChecked ?? false;

        public string GetOutputFormat()
        {
            var item = cmbFormat.SelectedItem as ComboBoxItem;
            // Falls back to "MP3" when no item is selected or the item has no content.
            return item?.Content?.ToString() ?? "MP3";
        }

        public int GetQuality()
        {
            // The cast truncates toward zero, so a slider value of 79.9 gives 79.
            return (int)sliderQuality.Value;
        }

        public bool FadeIn => chkFadeIn.IsChecked ?? false;
        /// <summary>
        /// Unparsable text falls back to 1 second. The wheel writes invariant text, so a dot is
        /// always the decimal mark here; a typed comma is read as one too.
        /// </summary>
        public double FadeInDuration => double.TryParse(txtFadeInDuration.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double val) ? val : 1.0;
        public bool FadeOut => chkFadeOut.IsChecked ?? false;
        public double FadeOutDuration => double.TryParse(txtFadeOutDuration.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double val) ? val : 1.0;
        public bool FadeInIndividual => chkFadeInIndividual.IsChecked ?? false;
        public double FadeInIndividualDuration => double.TryParse(txtFadeInIndividualDuration.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double val) ? val : 1.0;
        public bool FadeOutIndividual => chkFadeOutIndividual.IsChecked ?? false;
        public double FadeOutIndividualDuration => double.TryParse(txtFadeOutIndividualDuration.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double val) ? val : 1.0;
        public bool Crossfade => chkCrossfade.IsChecked ?? false;
        public double CrossfadeDuration => double.TryParse(txtCrossfadeDuration.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double val) ? val : 1.0;

        private void chkCrossfade_Checked(object sender, RoutedEventArgs e)
        {
            // Checking crossfade clears both per-file fades. The flag makes any handler set off by
            // those changes return early, and it is reset afterwards so that later clicks are
            // handled again.
            if (_updatingChecks) return;
            _updatingChecks = true;
            chkFadeInIndividual.IsChecked = false;
            chkFadeOutIndividual.IsChecked = false;
            _updatingChecks = false;
        }
        
        private void chkCrossfade_Unchecked(object sender, RoutedEventArgs e) { }

        private void chkFadeInIndividual_Checked(object sender, RoutedEventArgs e)
        {
            if (_updatingChecks) return;
            _updatingChecks = true;
            // Either per-file fade turns crossfade off, so through these handlers crossfade and
            // per-file fades are never on together; unchecking a box changes nothing else.
            chkCrossfade.IsChecked = false;
            _updatingChecks = false;
        }
        
        private void chkFadeInIndividual_Unchecked(object sender, RoutedEventArgs e) { }

        private void chkFadeOutIndividual_Checked(object sender, RoutedEventArgs e)
        {
            if (_updatingChecks) return;
            _updatingChecks = true;
            chkCrossfade.IsChecked = false;
            _updatingChecks = false;
        }
        
        private void chkFadeOutIndividual_Unchecked(object sender, RoutedEventArgs e) { }

        private void btnAddToQueue_Click(object sender, RoutedEventArgs e)
        {
            AddToQueueOnly = true;
            // Setting DialogResult closes a window opened with ShowDialog, and that call then
            // returns true.
            DialogResult = true;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
