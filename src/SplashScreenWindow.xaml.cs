using System.Windows;

namespace FLEXConvertor
{
    public partial class SplashScreenWindow : Window
    {
        public SplashScreenWindow()
        {
            InitializeComponent();
            txtVersion.Text = "Version " + AppVersionInfo.CurrentVersion;
        }

        /// <summary>
        /// The main window is shown and made the application's main window before this one
        /// closes, so the app never runs out of windows and shuts down in between.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await VlcPlaybackProvider.PreloadAsync();
            var mainWindow = new MainWindow();
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            Close();
        }
    }
}
