/*
 * Shows a modal window that asks for a merge output file name, prefilled with the default name
 * plus the extension. Save trims the text, rejects an empty name, adds the extension only when the
 * name has none, rejects characters not allowed in file names, then sets OutputName and closes
 * with DialogResult true. Cancel closes with false, and a left mouse press anywhere drags the
 * window.
 */
using System;
using System.IO;
using System.Windows;

namespace FLEXConvertor
{
    public partial class MergeOutputNameDialog : Window
    {
        public string OutputName { get; private set; }
        private readonly string _defaultName;
        private readonly string _extension;

        public MergeOutputNameDialog(string defaultName, string extension)
        {
            InitializeComponent();
            _defaultName = defaultName;
            // Makes sure the extension starts with a dot, so both "mp4" and ".mp4" become ".mp4".
            _extension = extension.StartsWith(".") ? extension : "." + extension;

            txtOutputName.Text = defaultName + _extension;
            txtOutputName.Focus();
            txtOutputName.SelectAll();

            Loaded += (s, e) => App.RegisterMouseWheelSupport(this);
            MouseDown += (s, e) =>
            {
                if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                    DragMove();
            };
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string name = txtOutputName.Text.Trim();

            if (string.IsNullOrEmpty(name))
            {
                CustomMessageBox.Show(this, "Output name cannot be empty.", "Error");
                return;
            }

            // A different extension typed by the user is kept, so "clip.avi" stays as it is, while
            // "clip" becomes "clip.mp4".
            if (!name.EndsWith(_extension, StringComparison.OrdinalIgnoreCase))
            {
                string currentExt = System.IO.Path.GetExtension(name);
                if (string.IsNullOrEmpty(currentExt))
                {
                    name += _extension;
                }
            }

            // This check runs after the extension is added, so it covers the final name.
            var invalidChars = System.IO.Path.GetInvalidFileNameChars();
            if (name.IndexOfAny(invalidChars) >= 0)
            {
                CustomMessageBox.Show(this, "Output name contains invalid characters.", "Error");
                return;
            }

            // OutputName is set only here, so it stays null after Cancel or a failed check.
            OutputName = name;
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
