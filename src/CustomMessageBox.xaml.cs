/*
 * A themed replacement for MessageBox with one to three buttons and optional custom labels. The
 * static Show methods choose an owner, run the window modally and return Result, which the click
 * handlers set. The first button serves as both OK and Yes, and its label decides which of the two
 * it reports. Closing the window without pressing a button leaves Result as None.
 */
using System.Windows;
using System.Windows.Input;

namespace FLEXConvertor
{
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// The result of the dialog interaction (OK, Yes, No, Cancel)
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        public CustomMessageBox(string message, string title = "Notification", MessageBoxButton button = MessageBoxButton.OK,
                                string okText = null, string noText = null, string cancelText = null)
        {
            InitializeComponent();
            txtMessage.Text = message;
            txtTitle.Text = title;

            // Customize button text
            btnOK.Content = okText ?? (button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel ? "Yes" : "OK");
            // Yes/No layouts label the first button "Yes" unless okText is given; btnOK_Click
            // later reads that label to choose between OK and Yes.
            btnNo.Content = noText ?? "No";
            btnCancel.Content = cancelText ?? "Cancel";

            // Adjust visibility based on message button types
            switch (button)
            {
                // Each of the four layouts sets all three buttons, and the OK/Yes button is
                // visible in every one.
                case MessageBoxButton.OK:
                    btnOK.Visibility = Visibility.Visible;
                    btnNo.Visibility = Visibility.Collapsed;
                    btnCancel.Visibility = Visibility.Collapsed;
                    break;

                case MessageBoxButton.OKCancel:
                    btnOK.Visibility = Visibility.Visible;
                    btnNo.Visibility = Visibility.Collapsed;
                    btnCancel.Visibility = Visibility.Visible;
                    break;

                case MessageBoxButton.YesNo:
                    btnOK.Visibility = Visibility.Visible;
                    btnNo.Visibility = Visibility.Visible;
                    btnCancel.Visibility = Visibility.Collapsed;
                    break;

                case MessageBoxButton.YesNoCancel:
                    btnOK.Visibility = Visibility.Visible;
                    btnNo.Visibility = Visibility.Visible;
                    btnCancel.Visibility = Visibility.Visible;
                    break;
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

        /// <summary>
        /// Convenience factory method to show a standard OK/Cancel question
        /// Returns TRUE if user confirms (clicked OK), false if they cancel
        /// </summary>
        public static bool Show(Window owner, string message, string title = "Notification", bool showCancel = false)
        {
            // Only OK or Yes counts as confirmation; Cancel, or closing the window, returns false.
            var result = Show(owner, message, title, showCancel ? MessageBoxButton.OKCancel : MessageBoxButton.OK);
            return result == MessageBoxResult.OK || result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Factory method supporting standard MessageBoxButton configurations
        /// </summary>
        public static MessageBoxResult Show(Window owner, string message, string title, MessageBoxButton button,
                                            string okText = null, string noText = null, string cancelText = null)
        {
            var dialog = new CustomMessageBox(message, title, button, okText, noText, cancelText);
            // The owner is the given window if it is visible, otherwise a visible main window,
            // otherwise none; a hidden window is never used as owner.
            if (owner != null && owner.IsVisible)
            {
                dialog.Owner = owner;
            }
            else if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                dialog.Owner = Application.Current.MainWindow;
            }
            // Else: No owner — shows as standalone modal dialog without parent

            dialog.ShowDialog();
            return dialog.Result;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            var contentStr = btnOK.Content?.ToString();
            // The labels "Yes" and "Overwrite", and any label starting with "Yes", report Yes;
            // every other label, for example a custom "Replace", reports OK. okText "Yes, replace"
            // therefore gives Yes.
            Result = (contentStr == "Yes" || contentStr == "Overwrite" || (contentStr?.StartsWith("Yes") ?? false))
                     ? MessageBoxResult.Yes : MessageBoxResult.OK;
            // Setting DialogResult closes the modal window and makes ShowDialog return.
            DialogResult = true;
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            // No also sets DialogResult to true, so callers must read Result to tell it apart from
            // OK.
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            // Cancel closes the window with DialogResult set to false.
            DialogResult = false;
        }
    }
}
