/*
 * Tunes WPF rendering and process priority at startup, starts LibVLC initialization on a worker
 * thread, and on close shuts the VLC provider down and forces the process to exit. It also offers
 * a helper that lets the mouse wheel step combo boxes, sliders and numeric text boxes. Windows
 * call that helper once their visual tree exists, as the merge dialog does from its Loaded event.
 * The static batch counters are shared state that other code sets and reads; nothing here changes
 * them.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Diagnostics;
using System.Threading.Tasks;
using LibVLCSharp.Shared;

namespace FLEXConvertor
{
    public partial class App : Application
    {
        // The running batch's position, read by the progress text of each ffmpeg run.
        public static int CurrentFileIndex;
        public static int TotalSelectedFiles;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            RenderOptions.ProcessRenderMode = RenderMode.Default;
            // Raises the default frame rate of every animation timeline from WPF's 60 to 144, so
            // animations without their own DesiredFrameRate are drawn more often.
            Timeline.DesiredFrameRateProperty.OverrideMetadata(typeof(Timeline), new FrameworkPropertyMetadata { DefaultValue = 144 });
            // The OS can refuse the priority change; the empty catch lets startup go on at normal
            // priority.
            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal; } catch { }
            
            // Warm up LibVLC in background
            Task.Run(() =>
            {
                try
                {
                    // Loads LibVLC's native libraries off the UI thread so startup is not held up;
                    // a failure here is swallowed.
                    Core.Initialize();
                }
                catch { }
            });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Runs before the forced exit so VLC can release its resources; any error is ignored
            // so the exit still happens.
            try { VlcPlaybackProvider.Shutdown(); } catch { }
            Environment.Exit(0);
            base.OnExit(e);
        }

        /// <summary>
        /// Walks the visual tree depth first and hooks PreviewMouseWheel on each ComboBox, Slider
        /// and TextBox, without descending into those controls. Each call adds new handlers, so
        /// calling it twice on one tree makes one notch act twice.
        /// </summary>
        public static void RegisterMouseWheelSupport(DependencyObject root)
        {
            if (root == null) return;
            int childrenCount = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is System.Windows.Controls.ComboBox cb)
                {
                    cb.PreviewMouseWheel += (s, e) =>
                    {
                        if (cb.IsEnabled && cb.IsMouseOver)
                        {
                            e.Handled = true;
                            // Negative Delta (wheel toward the user) selects the next item,
                            // stopping at the last; with nothing selected (index -1) it picks the
                            // first item, while wheel up does nothing.
                            if (e.Delta < 0)
                            {
                                if (cb.SelectedIndex < cb.Items.Count - 1)
                                    cb.SelectedIndex++;
                            }
                            else
                            {
                                if (cb.SelectedIndex > 0)
                                    cb.SelectedIndex--;
                            }
                        }
                    };
                }
                else if (child is System.Windows.Controls.Slider slider)
                {
                    slider.PreviewMouseWheel += (s, e) =>
                    {
                        if (slider.IsEnabled && slider.IsMouseOver)
                        {
                            e.Handled = true;
                            // Step is SmallChange, or one hundredth of the range when SmallChange
                            // is zero: a 0 to 100 slider with SmallChange 0 moves by 1. A zero
                            // range gives 0, which becomes 1.
                            double step = slider.SmallChange > 0 ? slider.SmallChange : (slider.Maximum - slider.Minimum) / 100.0;
                            if (step <= 0) step = 1;
                            
                            if (e.Delta < 0)
                            {
                                slider.Value = Math.Max(slider.Minimum, slider.Value - step);
                            }
                            else
                            {
                                slider.Value = Math.Min(slider.Maximum, slider.Value + step);
                            }
                        }
                    };
                }
                else if (child is System.Windows.Controls.TextBox textBox)
                {
                    textBox.PreviewMouseWheel += (s, e) =>
                    {
                        if (textBox.IsEnabled && !textBox.IsReadOnly && textBox.IsMouseOver)
                        {
                            double val;
                            // Text such as "1,5" fails the invariant parse, so the event stays
                            // unhandled and the wheel scrolls as usual.
                            if (Double.TryParse(textBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val))
                            {
                                e.Handled = true;
                                double step = 1.0;
                                // A dot switches to tenths: "2.5" becomes "2.6" or "2.4", while
                                // "3" becomes "4" or "2"; the result is written back with one or
                                // zero decimals to match.
                                if (textBox.Text.Contains(".")) step = 0.1;
                                
                                if (e.Delta < 0)
                                    val -= step;
                                else
                                    val += step;
                                
                                if (step == 0.1)
                                    textBox.Text = val.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                                else
                                    textBox.Text = val.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                    };
                }
                else
                {
                    RegisterMouseWheelSupport(child);
                }
            }
        }
    }
}
