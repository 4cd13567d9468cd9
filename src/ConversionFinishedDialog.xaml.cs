/*
 * A result window shown after a conversion, with buttons to open the produced file, reveal it or
 * its folder in Explorer, or close. Show runs it modally over an optional owner and gives focus
 * back to that owner afterwards. The file and folder paths are stored at construction and checked
 * again when a button is clicked.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace FLEXConvertor
{
    public partial class ConversionFinishedDialog : Window
    {
        private readonly string _filePath;
        private readonly string _folderPath;

        public ConversionFinishedDialog(string message, string filePath, string folderPath, string title = "Process Completed")
        {
            InitializeComponent();
            txtMessage.Text = message;
            txtTitle.Text = title;
            _filePath = filePath;
            _folderPath = folderPath;

            // Hide Open File button if no file path is provided (e.g. when saving multiple files)
            if (string.IsNullOrEmpty(_filePath) || !File.Exists(_filePath))
            {
                btnOpenFile.Visibility = Visibility.Collapsed;
            }

            Loaded += (s, e) => App.RegisterMouseWheelSupport(this);
            // Dragging with the left mouse button anywhere on the window moves it.
            MouseDown += (s, e) =>
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    DragMove();
                }
            };
        }

        public static void Show(Window owner, string message, string filePath, string folderPath, string title = "Process Completed")
        {
            var dialog = new ConversionFinishedDialog(message, filePath, folderPath, title);
            if (owner != null)
            {
                dialog.Owner = owner;
            }
            dialog.ShowDialog();
            if (owner != null)
            {
                // Any exception from reactivating the owner is swallowed.
                try { owner.Activate(); } catch { }
            }
        }

        private void btnOpenFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(_filePath) && File.Exists(_filePath))
                {
                    // With UseShellExecute, Windows opens the file in the program associated with
                    // its type.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = _filePath,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                // Failures are reported in a CustomMessageBox instead of propagating.
                CustomMessageBox.Show(this, "Could not open file: " + ex.Message, "Error");
            }
        }

        private void btnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If a specific file was selected, focus it inside Windows Explorer
                if (!string.IsNullOrEmpty(_filePath) && File.Exists(_filePath))
                {
                    // /select opens Explorer with the file highlighted. If neither the file nor
                    // the folder exists, the click does nothing.
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _filePath + "\"");
                }
                else if (!string.IsNullOrEmpty(_folderPath) && Directory.Exists(_folderPath))
                {
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + _folderPath + "\"");
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, "Could not open folder: " + ex.Message, "Error");
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Focus goes back to the owner before closing, as Show also does.
            if (Owner != null)
            {
                try { Owner.Activate(); } catch { }
            }
            Close();
        }
    }
}
