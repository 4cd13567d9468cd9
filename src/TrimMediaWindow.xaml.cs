/*
 * Modal dialog that edits one media file's trim range, reverse-trim flag and crop rectangle, and
 * hands them back through its public properties once OK sets DialogResult to true. The constructor
 * reads MediaType to choose the panels: video and audio get a timeline and a VLC preview, and
 * anything else gets a still image preview. Video and images also get the crop boxes. The slider
 * is both playhead and a zoomable view of the duration. ShowPosition and SetViewWindow move it
 * under _updatingSlider, so only moves by the user reach the player through
 * sliderTimeline_ValueChanged. After Window_Loaded loads the media, a 200 ms timer polls the
 * player, and Window_Closed stops the timer and disposes the player. ClampCrop keeps the crop
 * boxes inside the source size, and _updatingCrop stops the crop handlers from re-entering each
 * other.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace FLEXConvertor
{
    public partial class TrimMediaWindow : Window
    {
        /// <summary>
        /// Only btnOK_Click writes these results. After Cancel they keep their defaults (zero,
        /// false, null).
        /// </summary>
        public TimeSpan StartTime { get; private set; }
        public TimeSpan EndTime { get; private set; }
        public bool IsReverseTrim { get; private set; }
        public int CropX { get; private set; }
        public int CropY { get; private set; }
        public int CropWidth { get; private set; }
        public int CropHeight { get; private set; }
        public string CropPreset { get; private set; }

        /// <summary>
        /// TimeSpan custom format: 65.25 s is shown as "00:01:05.250".
        /// </summary>
        private const string TimeFormat = @"hh\:mm\:ss\.fff";
        // Ctrl+wheel stops zooming in at this window width, so the slider never becomes a point.
        private const double MinZoomRangeSeconds = 2.0;

        /// <summary>
        /// Supplies the starting values and the file path. It is only read here, never written.
        /// </summary>
        private readonly MediaFile _mediaFile;
        /// <summary>
        /// Video sets both _hasTimeline and _hasCrop, Audio sets only _hasTimeline and _isAudio,
        /// and Image sets only _hasCrop.
        /// </summary>
        private readonly bool _hasTimeline;
        private readonly bool _hasCrop;
        private readonly bool _isAudio;
        /// <summary>
        /// Clamped at zero in the constructor, so a negative media duration never reaches the
        /// slider or waveform math.
        /// </summary>
        private readonly double _durationSeconds;
        private readonly int _sourceWidth;
        private readonly int _sourceHeight;
        /// <summary>
        /// Null when there is no timeline, when the provider failed to start or load, or after the
        /// window closed. Every method that uses it checks for null first.
        /// </summary>
        private VlcPlaybackProvider _player;
        private DispatcherTimer _positionTimer;
        /// <summary>
        /// The working trim range. It is copied to StartTime and EndTime only when OK passes
        /// validation.
        /// </summary>
        private TimeSpan _start;
        private TimeSpan _end;
        // Set while code moves the slider or fills the crop boxes, so the change handlers do not
        // take it for the user's edit.
        private bool _updatingSlider;
        private bool _updatingCrop;
        // LibVLC ignores a seek before playback runs, so a position chosen then is applied by the
        // timer once the player is playing.
        private double? _pendingSeekSeconds;

        /// <summary>
        /// InitializeComponent must run first, because every later step touches named controls. The
        /// timeline is built before StartPlayer, and the media itself is loaded later in
        /// Window_Loaded.
        /// </summary>
        public TrimMediaWindow(MediaFile mf)
        {
            InitializeComponent();
            _mediaFile = mf;
            _hasTimeline = mf.MediaType == "Video" || mf.MediaType == "Audio";
            _hasCrop = mf.MediaType == "Video" || mf.MediaType == "Image";
            _isAudio = mf.MediaType == "Audio";
            _durationSeconds = Math.Max(0, mf.Duration.TotalSeconds);
            _sourceWidth = Math.Max(0, mf.OriginalSize.Width);
            _sourceHeight = Math.Max(0, mf.OriginalSize.Height);

            // Video gives "Trim / Crop", audio gives "Trim" and images give "Crop".
            Title = _hasTimeline && _hasCrop ? "Trim / Crop" : (_hasTimeline ? "Trim" : "Crop");
            txtTitle.Text = Title;
            txtFileName.Text = Path.GetFileName(mf.FilePath);
            panelTrim.Visibility = _hasTimeline ? Visibility.Visible : Visibility.Collapsed;
            panelCrop.Visibility = _hasCrop ? Visibility.Visible : Visibility.Collapsed;

            // Any type without a timeline, images included, gets the still preview instead of a
            // player.
            if (_hasTimeline)
            {
                InitializeTimeline();
                StartPlayer();
            }
            else
            {
                ShowImage();
            }
            if (_hasCrop)
            {
                InitializeCrop();
            }

            Loaded += (s, e) => App.RegisterMouseWheelSupport(this);
            // A left-button press that reaches the window unhandled starts moving the window.
            MouseDown += (s, e) =>
            {
                if (e.ChangedButton == MouseButton.Left)
                    DragMove();
            };
        }

        /// <summary>
        /// Example with a 60 s duration: a StartTime of -3 s becomes 0, and an EndTime of 90 s
        /// becomes 60 s.
        /// </summary>
        private void InitializeTimeline()
        {
            TimeSpan duration = TimeSpan.FromSeconds(_durationSeconds);
            _start = ClampToDuration(_mediaFile.StartTime, duration);
            // An EndTime of zero means "to the end", so the full duration is shown.
            _end = _mediaFile.EndTime <= TimeSpan.Zero ? duration : ClampToDuration(_mediaFile.EndTime, duration);
            chkReverseTrim.IsChecked = _mediaFile.IsReverseTrim;
            // CommandBuilder.BuildReverseTrim splits the picture stream, so only video offers it.
            chkReverseTrim.Visibility = _isAudio ? Visibility.Collapsed : Visibility.Visible;

            // The full duration is set as the view before ShowPosition. ShowPosition only shifts
            // the view when the position lies outside the current bounds.
            SetViewWindow(0, _durationSeconds);
            ShowPosition(_start.TotalSeconds);
            UpdateTrimLabels();

            // The waveform is optional. On a load failure the error is only logged and
            // borderWaveform stays hidden.
            if (!string.IsNullOrEmpty(_mediaFile.WaveformPath) && File.Exists(_mediaFile.WaveformPath))
            {
                try
                {
                    imgWaveform.Source = LoadBitmap(_mediaFile.WaveformPath);
                    borderWaveform.Visibility = Visibility.Visible;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"TrimMediaWindow waveform error: {ex}");
                }
            }
        }

        /// <summary>
        /// Limits value to 0..duration. For example, -2 s gives 0, and 75 s with a 60 s duration
        /// gives 60 s.
        /// </summary>
        private static TimeSpan ClampToDuration(TimeSpan value, TimeSpan duration)
        {
            if (value < TimeSpan.Zero) return TimeSpan.Zero;
            return value > duration ? duration : value;
        }

        /// <summary>
        /// Only builds the playback provider on gridPlayback. If construction throws, Play is
        /// disabled and a message replaces the preview, but the timeline stays usable.
        /// </summary>
        private void StartPlayer()
        {
            if (_isAudio)
            {
                // Audio has no picture, so the video surface is hidden and the area kept small.
                gridPreviewHost.Height = 100;
                gridPlayback.Visibility = Visibility.Collapsed;
                ShowPreviewMessage("Audio preview: press Play or Space to listen.");
            }

            try
            {
                _player = new VlcPlaybackProvider(gridPlayback);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"TrimMediaWindow player error: {ex}");
                _player = null;
                btnPlayPause.IsEnabled = false;
                gridPlayback.Visibility = Visibility.Collapsed;
                ShowPreviewMessage("Preview unavailable: the VLC player could not start.\nTrim and crop still work; set the positions with the timeline.");
            }
        }

        private void ShowImage()
        {
            gridPlayback.Visibility = Visibility.Collapsed;
            imgPreview.Visibility = Visibility.Visible;
            try
            {
                imgPreview.Source = LoadBitmap(_mediaFile.FilePath);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"TrimMediaWindow image error: {ex}");
                ShowPreviewMessage("Preview unavailable: the image could not be loaded.");
            }
        }

        /// <summary>
        /// Path.GetFullPath makes the Uri absolute, because a plain relative path string is not
        /// accepted by the Uri constructor.
        /// </summary>
        private static BitmapImage LoadBitmap(string path)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file now, so the file is not kept locked while the window is
            // open.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(Path.GetFullPath(path));
            bitmap.EndInit();
            return bitmap;
        }

        private void ShowPreviewMessage(string message)
        {
            txtPreviewMessage.Text = message;
            txtPreviewMessage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// async void handler, so every exception is caught and logged here. The position timer
        /// starts only after a successful load, so its ticks never query a player with no media.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_player == null) return;
            try
            {
                bool loaded = await _player.LoadMedia(_mediaFile.FilePath, _isAudio);
                // The window may have been closed while the media was loading.
                if (_player == null) return;
                // A failed load disposes the player and falls back to the same disabled state as a
                // failed start.
                if (!loaded)
                {
                    _player.Dispose();
                    _player = null;
                    btnPlayPause.IsEnabled = false;
                    gridPlayback.Visibility = Visibility.Collapsed;
                    ShowPreviewMessage("Preview unavailable: the file could not be opened by the player.");
                    return;
                }

                _positionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                _positionTimer.Tick += positionTimer_Tick;
                _positionTimer.Start();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Window_Loaded error: {ex}");
            }
        }

        /// <summary>
        /// The timer is stopped before the player is disposed, so no tick runs against a disposed
        /// player. Setting _player to null also ends a LoadMedia await that is still pending in
        /// Window_Loaded.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                _positionTimer?.Stop();
                _positionTimer = null;
                _player?.Dispose();
                _player = null;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Window_Closed error: {ex}");
            }
        }

        /// <summary>
        /// The button text is refreshed on every tick, so it follows playback that stops by itself.
        /// While paused the slider is left alone, so positions the user picks are not overwritten.
        /// </summary>
        private void positionTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (_player == null) return;
                bool playing = _player.IsPlaying;
                btnPlayPause.Content = playing ? "Pause" : "Play";
                if (!playing) return;

                // The first tick after playback starts only applies the pending seek. The tick
                // after it reads the new time back.
                if (_pendingSeekSeconds.HasValue)
                {
                    _player.Seek(TimeSpan.FromSeconds(_pendingSeekSeconds.Value));
                    _pendingSeekSeconds = null;
                    return;
                }
                // The thumb holds the mouse capture while dragged; the user's position wins then.
                if (sliderTimeline.IsMouseCaptureWithin) return;
                // GetTime is used in milliseconds, so it is divided by 1000 to get slider seconds.
                ShowPosition(_player.GetTime() / 1000.0);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"positionTimer_Tick error: {ex}");
            }
        }

        /// <summary>
        /// Example: with the slider at 12.0 s and the player still at 0, the gap exceeds 0.3 s. So
        /// 12.0 becomes the pending seek, and the timer applies it once playback runs.
        /// </summary>
        private void TogglePlayback()
        {
            if (_player == null) return;
            if (_player.IsPlaying)
            {
                _player.Pause();
                btnPlayPause.Content = "Play";
            }
            else
            {
                // Before the first play, or after the end was reached, the player's own position
                // is not the slider's.
                if (Math.Abs(_player.GetTime() / 1000.0 - sliderTimeline.Value) > 0.3)
                {
                    _pendingSeekSeconds = sliderTimeline.Value;
                }
                _player.Play();
                btnPlayPause.Content = "Pause";
            }
        }

        /// <summary>
        /// Rounds the slider value to whole milliseconds. For example, 12.3456 s gives 12346 ms,
        /// which is what the I/O keys and trim buttons store.
        /// </summary>
        private TimeSpan CurrentPosition()
        {
            return TimeSpan.FromMilliseconds(Math.Round(sliderTimeline.Value * 1000));
        }

        /// <summary>
        /// Moves the slider to the position without seeking the player. A zoomed window slides
        /// along so the position stays visible.
        /// </summary>
        private void ShowPosition(double seconds)
        {
            // Clamped to the duration first. Example: with the view zoomed to 10–20 s, a position
            // of 35 calls SetViewWindow(30, 10), so the view becomes 30–40 and the thumb sits in
            // its middle.
            seconds = Math.Max(0, Math.Min(_durationSeconds, seconds));
            // The previous flag value is restored instead of simply cleared. A nested call such as
            // SetViewWindow therefore never clears the flag that an outer caller still relies on.
            bool wasUpdating = _updatingSlider;
            _updatingSlider = true;
            try
            {
                double range = sliderTimeline.Maximum - sliderTimeline.Minimum;
                if (seconds < sliderTimeline.Minimum || seconds > sliderTimeline.Maximum)
                {
                    SetViewWindow(seconds - range / 2, range);
                }
                sliderTimeline.Value = seconds;
            }
            finally
            {
                _updatingSlider = wasUpdating;
            }
            UpdatePositionLabels();
        }

        /// <summary>
        /// The player gets the slider value after ShowPosition has clamped it, so the player never
        /// seeks outside 0..duration.
        /// </summary>
        private void SeekTo(double seconds)
        {
            ShowPosition(seconds);
            SeekPlayer(sliderTimeline.Value);
        }

        /// <summary>
        /// While a seek is still waiting for playback to start, a new position replaces it. This
        /// way the timer applies only the latest one.
        /// </summary>
        private void SeekPlayer(double seconds)
        {
            if (_player == null) return;
            if (_pendingSeekSeconds.HasValue)
            {
                _pendingSeekSeconds = seconds;
            }
            else
            {
                _player.Seek(TimeSpan.FromSeconds(seconds));
            }
        }

        /// <summary>
        /// Shows the part of the duration from min to min + range on the slider, kept within
        /// 0..Duration.
        /// </summary>
        private void SetViewWindow(double min, double range)
        {
            // Example with a 60 s duration: SetViewWindow(55, 10) keeps the range at 10 but lowers
            // min to 50, so the view is 50–60 s.
            range = Math.Max(0, Math.Min(range, _durationSeconds));
            min = Math.Max(0, Math.Min(min, _durationSeconds - range));
            bool wasUpdating = _updatingSlider;
            _updatingSlider = true;
            try
            {
                // Widening first means neither bound is ever set past the other.
                sliderTimeline.Minimum = 0;
                sliderTimeline.Maximum = _durationSeconds;
                sliderTimeline.Minimum = min;
                sliderTimeline.Maximum = min + range;
            }
            finally
            {
                _updatingSlider = wasUpdating;
            }
            // The labels show the current view bounds, not the trim range.
            txtViewStart.Text = TimeSpan.FromSeconds(sliderTimeline.Minimum).ToString(TimeFormat);
            txtViewEnd.Text = TimeSpan.FromSeconds(sliderTimeline.Maximum).ToString(TimeFormat);
            UpdateWaveformView();
        }

        /// <summary>
        /// Halves or doubles the visible range around the thumb. The result is kept between min(2
        /// s, duration) and the duration. For example, with a 60 s file, zooming in from 3 s gives
        /// 1.5 s, which is raised to 2 s.
        /// </summary>
        private void ZoomTimeline(bool zoomIn)
        {
            double range = sliderTimeline.Maximum - sliderTimeline.Minimum;
            double newRange = zoomIn ? range / 2 : range * 2;
            newRange = Math.Max(Math.Min(MinZoomRangeSeconds, _durationSeconds), Math.Min(_durationSeconds, newRange));
            SetViewWindow(sliderTimeline.Value - newRange / 2, newRange);
        }

        /// <summary>
        /// Stretches and shifts the waveform so it lines up with the zoomed slider window.
        /// </summary>
        private void UpdateWaveformView()
        {
            // The waveform image spans the whole duration, so it is stretched and shifted until
            // the viewed seconds fill the border. Example: width 600, duration 60 and view 15–30
            // give fullWidth 2400 and a left margin of -600. The early return also covers a hidden
            // border, a border not yet measured, and an empty range.
            double width = borderWaveform.ActualWidth;
            double range = sliderTimeline.Maximum - sliderTimeline.Minimum;
            if (borderWaveform.Visibility != Visibility.Visible || width <= 0 || range <= 0) return;
            double fullWidth = width * _durationSeconds / range;
            imgWaveform.Width = fullWidth;
            imgWaveform.Margin = new Thickness(-fullWidth * sliderTimeline.Minimum / _durationSeconds, 0, 0, 0);
        }

        private void UpdatePositionLabels()
        {
            txtCurrentTime.Text = $"{CurrentPosition().ToString(TimeFormat)} / {TimeSpan.FromSeconds(_durationSeconds).ToString(TimeFormat)}";
        }

        private void UpdateTrimLabels()
        {
            txtStartTime.Text = _start.ToString(TimeFormat);
            txtEndTime.Text = _end.ToString(TimeFormat);
            // The slider's selection band highlights the trim range.
            sliderTimeline.SelectionStart = _start.TotalSeconds;
            sliderTimeline.SelectionEnd = _end.TotalSeconds;
        }

        /// <summary>
        /// Only changes the user makes, by dragging or clicking, get here with the flag clear.
        /// Programmatic moves are flagged and skipped, so the player is not seeked twice.
        /// </summary>
        private void sliderTimeline_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updatingSlider) return;
            try
            {
                UpdatePositionLabels();
                SeekPlayer(e.NewValue);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"sliderTimeline_ValueChanged error: {ex}");
            }
        }

        private void borderTimeline_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Handled on the Border, before the event tunnels on to the slider, so the slider
            // stepping of App.RegisterMouseWheelSupport does not act as well.
            e.Handled = true;
            try
            {
                // Ctrl+wheel zooms. Otherwise the wheel moves 1 s, or 10 s with Shift, forward for
                // wheel-up.
                if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                {
                    ZoomTimeline(e.Delta > 0);
                    return;
                }
                double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
                SeekTo(sliderTimeline.Value + (e.Delta > 0 ? step : -step));
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"borderTimeline_PreviewMouseWheel error: {ex}");
            }
        }

        private void borderWaveform_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateWaveformView();
        }

        /// <summary>
        /// A preview handler, so these keys are seen at window level before the focused control
        /// gets them. Handled keys are marked so that control does not act on them too.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_hasTimeline) return;
            try
            {
                ModifierKeys modifiers = Keyboard.Modifiers;
                switch (e.Key)
                {
                    case Key.Space:
                        TogglePlayback();
                        e.Handled = true;
                        break;
                    case Key.I:
                        SetStartFromPosition();
                        e.Handled = true;
                        break;
                    case Key.O:
                        SetEndFromPosition();
                        e.Handled = true;
                        break;
                    case Key.Left:
                    case Key.Right:
                        // The arrows keep moving the caret inside the crop boxes.
                        if (Keyboard.FocusedElement is TextBox) return;
                        double step = 1;
                        // Ctrl+Shift steps 60 s and Shift steps 10 s. Any other combination, Ctrl
                        // alone included, steps 1 s.
                        if ((modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift))
                            step = 60;
                        else if ((modifiers & ModifierKeys.Shift) != 0)
                            step = 10;
                        SeekTo(sliderTimeline.Value + (e.Key == Key.Left ? -step : step));
                        e.Handled = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Window_PreviewKeyDown error: {ex}");
            }
        }

        /// <summary>
        /// No ordering check is made against the other end here. btnOK_Click rejects a start that
        /// is not before the end.
        /// </summary>
        private void SetStartFromPosition()
        {
            _start = CurrentPosition();
            UpdateTrimLabels();
        }

        private void SetEndFromPosition()
        {
            _end = CurrentPosition();
            UpdateTrimLabels();
        }

        private void btnPlayPause_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TogglePlayback();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"btnPlayPause_Click error: {ex}");
            }
        }

        private void btnSetStart_Click(object sender, RoutedEventArgs e)
        {
            SetStartFromPosition();
        }

        private void btnSetEnd_Click(object sender, RoutedEventArgs e)
        {
            SetEndFromPosition();
        }

        /// <summary>
        /// Typing in a box would start the clamping handlers, so the flag is held while the stored
        /// values are loaded. ClampCrop runs only for a known source size, since with zero sizes it
        /// would force every value to 0.
        /// </summary>
        private void InitializeCrop()
        {
            txtSourceSize.Text = $"Source: {_sourceWidth} x {_sourceHeight}";
            // Without a known source size no rectangle fits inside it.
            if (_sourceWidth <= 0 || _sourceHeight <= 0)
            {
                txtSourceSize.Text = "Source size unknown";
                cmbCropPreset.IsEnabled = false;
                txtCropX.IsEnabled = txtCropY.IsEnabled = txtCropWidth.IsEnabled = txtCropHeight.IsEnabled = false;
            }

            _updatingCrop = true;
            try
            {
                // Index 0 is the fallback when the stored preset text matches no item. It is the
                // same entry the text handler switches to on a typed value.
                cmbCropPreset.SelectedIndex = 0;
                foreach (ComboBoxItem item in cmbCropPreset.Items)
                {
                    if (item.Content.ToString() == _mediaFile.CropPreset)
                    {
                        cmbCropPreset.SelectedItem = item;
                        break;
                    }
                }
                txtCropX.Text = _mediaFile.CropX.ToString(CultureInfo.InvariantCulture);
                txtCropY.Text = _mediaFile.CropY.ToString(CultureInfo.InvariantCulture);
                txtCropWidth.Text = _mediaFile.CropWidth.ToString(CultureInfo.InvariantCulture);
                txtCropHeight.Text = _mediaFile.CropHeight.ToString(CultureInfo.InvariantCulture);
                if (_sourceWidth > 0 && _sourceHeight > 0)
                {
                    ClampCrop(null);
                }
            }
            finally
            {
                _updatingCrop = false;
            }
        }

        /// <summary>
        /// A missing selection or content counts as "Free".
        /// </summary>
        private string SelectedCropPreset()
        {
            return (cmbCropPreset.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Free";
        }

        /// <summary>
        /// Text that is empty or not an integer reads as 0. For example, " 120 " gives 120 and
        /// "abc" gives 0.
        /// </summary>
        private static int ReadBox(TextBox box)
        {
            return int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        }

        private static void WriteBox(TextBox box, int value)
        {
            // An emptied box is left empty so the user can type a new number into it.
            if (value == 0 && box.Text.Trim().Length == 0) return;
            string text = value.ToString(CultureInfo.InvariantCulture);
            // Text is written only when it differs, which avoids needless change events. When it
            // is rewritten, the caret goes to the end so typing can continue.
            if (box.Text != text)
            {
                box.Text = text;
                box.CaretIndex = text.Length;
            }
        }

        /// <summary>
        /// Keeps the rectangle inside the source. Editing X or Y moves the rectangle and keeps its
        /// size; editing Width or Height keeps its position. Callers set _updatingCrop.
        /// </summary>
        private void ClampCrop(TextBox edited)
        {
            // Each value is first limited to 0..source size. Example with a 1920-wide source, X =
            // 1800 and W = 400: after editing W it becomes 120, and after editing X it becomes
            // 1520.
            int w = Math.Max(0, Math.Min(_sourceWidth, ReadBox(txtCropWidth)));
            int h = Math.Max(0, Math.Min(_sourceHeight, ReadBox(txtCropHeight)));
            int x = Math.Max(0, Math.Min(_sourceWidth, ReadBox(txtCropX)));
            int y = Math.Max(0, Math.Min(_sourceHeight, ReadBox(txtCropY)));
            if (x + w > _sourceWidth)
            {
                if (edited == txtCropX) x = _sourceWidth - w; else w = _sourceWidth - x;
            }
            if (y + h > _sourceHeight)
            {
                if (edited == txtCropY) y = _sourceHeight - h; else h = _sourceHeight - y;
            }
            WriteBox(txtCropX, x);
            WriteBox(txtCropY, y);
            WriteBox(txtCropWidth, w);
            WriteBox(txtCropHeight, h);
        }

        /// <summary>
        /// The flag is set here, so the SelectedIndex change and the writes made by ClampCrop do
        /// not come back into this handler or the preset handler.
        /// </summary>
        private void txtCrop_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updatingCrop) return;
            _updatingCrop = true;
            try
            {
                // A typed value makes the rectangle free-form, so a ratio preset no longer
                // describes it.
                cmbCropPreset.SelectedIndex = 0;
                ClampCrop(sender as TextBox);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"txtCrop_TextChanged error: {ex}");
            }
            finally
            {
                _updatingCrop = false;
            }
        }

        /// <summary>
        /// Parses a "W:H" preset and centres the largest even-sized rectangle of that ratio.
        /// Example with a 1920x1080 source and 9:16: height 1080 and width 607, made even to 606,
        /// give X 657 and Y 0. A parse failure is only logged. The long products avoid int
        /// overflow.
        /// </summary>
        private void cmbCropPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingCrop) return;
            string preset = SelectedCropPreset();
            if (preset == "Free") return;
            _updatingCrop = true;
            try
            {
                string[] parts = preset.Split(':');
                int ratioW = int.Parse(parts[0], CultureInfo.InvariantCulture);
                int ratioH = int.Parse(parts[1], CultureInfo.InvariantCulture);

                // The largest rectangle of the ratio fills the source's height when the source is
                // wider than the ratio, and its width otherwise.
                int w, h;
                if ((long)_sourceWidth * ratioH >= (long)_sourceHeight * ratioW)
                {
                    h = _sourceHeight;
                    w = (int)((long)_sourceHeight * ratioW / ratioH);
                }
                else
                {
                    w = _sourceWidth;
                    h = (int)((long)_sourceWidth * ratioH / ratioW);
                }
                // Even sizes, because common encoders (4:2:0 chroma) reject odd frame dimensions.
                w -= w % 2;
                h -= h % 2;

                txtCropX.Text = ((_sourceWidth - w) / 2).ToString(CultureInfo.InvariantCulture);
                txtCropY.Text = ((_sourceHeight - h) / 2).ToString(CultureInfo.InvariantCulture);
                txtCropWidth.Text = w.ToString(CultureInfo.InvariantCulture);
                txtCropHeight.Text = h.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"cmbCropPreset_SelectionChanged error: {ex}");
            }
            finally
            {
                _updatingCrop = false;
            }
        }

        /// <summary>
        /// Writes zeros under the flag, so ClampCrop does not run and the preset stays at index 0.
        /// </summary>
        private void btnResetCrop_Click(object sender, RoutedEventArgs e)
        {
            _updatingCrop = true;
            try
            {
                cmbCropPreset.SelectedIndex = 0;
                txtCropX.Text = "0";
                txtCropY.Text = "0";
                txtCropWidth.Text = "0";
                txtCropHeight.Text = "0";
            }
            finally
            {
                _updatingCrop = false;
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (_hasTimeline)
            {
                // Equal times are rejected too, so the range always has a length.
                if (_start >= _end)
                {
                    CustomMessageBox.Show(this, "The start time must be before the end time.", "Invalid Trim", MessageBoxButton.OK);
                    return;
                }
                StartTime = _start;
                EndTime = _end;
                // For audio the checkbox is hidden, so the stored flag is passed back unchanged.
                IsReverseTrim = _isAudio ? _mediaFile.IsReverseTrim : chkReverseTrim.IsChecked == true;
            }
            else
            {
                // Images have no timeline, so their trim values go back unchanged.
                StartTime = _mediaFile.StartTime;
                EndTime = _mediaFile.EndTime;
                IsReverseTrim = _mediaFile.IsReverseTrim;
            }

            if (_hasCrop)
            {
                // The boxes are read as typed. With a known source size they were already clamped
                // on every edit.
                CropX = ReadBox(txtCropX);
                CropY = ReadBox(txtCropY);
                CropWidth = ReadBox(txtCropWidth);
                CropHeight = ReadBox(txtCropHeight);
                CropPreset = SelectedCropPreset();
            }
            else
            {
                CropX = _mediaFile.CropX;
                CropY = _mediaFile.CropY;
                CropWidth = _mediaFile.CropWidth;
                CropHeight = _mediaFile.CropHeight;
                CropPreset = _mediaFile.CropPreset;
            }

            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
