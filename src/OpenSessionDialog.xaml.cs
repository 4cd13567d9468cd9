/*
 * Lets the user pick or delete a saved session from a folder of JSON files. The constructor fills
 * the list through LoadSessions, which turns each file into a SessionItem and sorts the rows
 * newest first. Open and double-click store the selected file path in SelectedSessionPath and
 * close with a true result. Delete removes the selected file and rebuilds the list, and Cancel
 * closes with false. Any left mouse press drags the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;

namespace FLEXConvertor
{
    /// <summary>
    /// One row of the session list. Its values come from the file name, the file's JSON content
    /// and, as a fallback, the file's last write time.
    /// </summary>
    public class SessionItem
    {
        public string Name { get; set; }
        public string FilePath { get; set; }
        public int FileCount { get; set; }
        public DateTime SavedDate { get; set; }
        public string SavedDateFormatted => SavedDate.ToString("yyyy-MM-dd HH:mm:ss");
    }

    public partial class OpenSessionDialog : Window
    {
        private readonly string _sessionsFolder;
        public string SelectedSessionPath { get; private set; }

        public OpenSessionDialog(string sessionsFolder)
        {
            InitializeComponent();
            _sessionsFolder = sessionsFolder;
            // The folder is assigned before LoadSessions runs because that method reads
            // _sessionsFolder.
            LoadSessions();
            Loaded += (s, e) => App.RegisterMouseWheelSupport(this);
            MouseDown += (s, e) => { if (e.ChangedButton == MouseButton.Left) DragMove(); };
        }

        /// <summary>
        /// Rebuilds the list from scratch on each call. A missing folder yields an empty list. A
        /// file that cannot be read or parsed is silently left out, while any other failure shows
        /// an error box.
        /// </summary>
        private void LoadSessions()
        {
            try
            {
                var items = new List<SessionItem>();
                if (Directory.Exists(_sessionsFolder))
                {
                    var files = Directory.GetFiles(_sessionsFolder, "*.json");
                    foreach (var file in files)
                    {
                        try
                        {
                            string json = File.ReadAllText(file);
                            using JsonDocument doc = JsonDocument.Parse(json);
                            var root = doc.RootElement;
                            
                            string name = Path.GetFileNameWithoutExtension(file);
                            // MinValue marks "no usable date". It stays when SavedAt is absent or
                            // not a string, and TryParse also sets it when the text does not
                            // parse. Both cases fall back to the file's last write time below.
                            DateTime savedAt = DateTime.MinValue;
                            if (root.TryGetProperty("SavedAt", out JsonElement savedAtElem) && savedAtElem.ValueKind == JsonValueKind.String)
                            {
                                DateTime.TryParse(savedAtElem.GetString(), out savedAt);
                            }
                            int fileCount = 0;
                            if (root.TryGetProperty("MediaFiles", out JsonElement mediaFiles) && mediaFiles.ValueKind == JsonValueKind.Array)
                            {
                                // Only an array counts, so a missing MediaFiles entry or one of
                                // another kind gives a count of 0.
                                fileCount = mediaFiles.GetArrayLength();
                            }
                            
                            items.Add(new SessionItem
                            {
                                Name = name,
                                FilePath = file,
                                FileCount = fileCount,
                                SavedDate = savedAt == DateTime.MinValue ? File.GetLastWriteTime(file) : savedAt
                            });
                        }
                        catch { /* Skip invalid sessions */ }
                    }
                }
                
                // Sorted by the resolved date, so a session without SavedAt sorts by its file
                // write time.
                lstSessions.ItemsSource = items.OrderByDescending(s => s.SavedDate).ToList();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, "Error loading sessions: " + ex.Message, "Error", MessageBoxButton.OK);
            }
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            if (lstSessions.SelectedItem is SessionItem selectedSession)
            {
                SelectedSessionPath = selectedSession.FilePath;
                // Setting DialogResult closes a dialog opened with ShowDialog and makes ShowDialog
                // return true. The caller reads SelectedSessionPath afterwards.
                DialogResult = true;
            }
            else
            {
                CustomMessageBox.Show(this, "Please select a session to open.", "Selection Error", MessageBoxButton.OK);
            }
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (lstSessions.SelectedItem is SessionItem selectedSession)
            {
                var result = CustomMessageBox.Show(this, 
                    $"Are you sure you want to delete session '{selectedSession.Name}'?", 
                    "Confirm Delete", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // A file that is already gone is not treated as an error. The list is
                        // still reloaded, so the stale row disappears.
                        if (File.Exists(selectedSession.FilePath))
                        {
                            File.Delete(selectedSession.FilePath);
                        }
                        LoadSessions();
                    }
                    catch (Exception ex)
                    {
                        CustomMessageBox.Show(this, "Error deleting session file: " + ex.Message, "Error", MessageBoxButton.OK);
                    }
                }
            }
            else
            {
                CustomMessageBox.Show(this, "Please select a session to delete.", "Selection Error", MessageBoxButton.OK);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void lstSessions_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opens only when a row is selected, so a double-click with no selection shows no
            // warning.
            if (lstSessions.SelectedItem is SessionItem)
            {
                btnOpen_Click(sender, e);
            }
        }
    }
}
