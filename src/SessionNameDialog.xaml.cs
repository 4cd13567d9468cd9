/*
 * Asks the user for a session name and returns it through SessionName with a true dialog result.
 * The text box starts with the given default name, focused and fully selected, so typing replaces
 * it. Save trims the text and refuses an empty name or one containing a character not allowed in a
 * file name. In that case it shows a message and keeps the dialog open.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace FLEXConvertor
{
    public partial class SessionNameDialog : Window
    {
        public string SessionName { get; private set; }

        public SessionNameDialog(string defaultName = "")
        {
            InitializeComponent();
            txtSessionName.Text = defaultName;
            txtSessionName.Focus();
            txtSessionName.SelectAll();
            Loaded += (s, e) => App.RegisterMouseWheelSupport(this);
            MouseDown += (s, e) => { if (e.ChangedButton == MouseButton.Left) DragMove(); };
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string name = txtSessionName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                CustomMessageBox.Show(this, "Session name cannot be empty.", "Error", MessageBoxButton.OK);
                return;
            }

            // Basic validation to ensure valid file name characters
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            if (name.IndexOfAny(invalid) >= 0)
            {
                CustomMessageBox.Show(this, "Session name contains invalid characters.", "Error", MessageBoxButton.OK);
                return;
            }

            // SessionName is set only on a valid save, so after Cancel it stays null.
            SessionName = name;
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
