/*
 * Shows a donation window with three text fields that each copy a fixed value to the clipboard
 * when clicked. Each click handler writes its value, briefly replaces the field's text with a
 * status word, and after two seconds restores the value and the accent brush taken from
 * application resources. The window can be dragged with the left mouse button and is closed by its
 * close button.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FLEXConvertor;

/// <summary>
/// Interaction logic for DonateDialog.xaml
/// </summary>
public partial class DonateDialog : Window
{
    public DonateDialog()
    {
        InitializeComponent();
        // Mouse wheel registration waits for Loaded so that it runs after the window's content has
        // been built and laid out.
        Loaded += delegate(object s, RoutedEventArgs e)
        {
            App.RegisterMouseWheelSupport(this);
        };
        MouseDown += delegate(object s, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so presses of other buttons are ignored
            // rather than starting a drag.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        };
    }

    private async void txtUpiId_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // SetText runs first, so if it throws, the field is never turned green and the catch
            // only shows the failure text.
            Clipboard.SetText("donate@examplebank");
            txtUpiId.Text = "Copied!";
            txtUpiId.Foreground = Brushes.LightGreen;
            // Awaiting the delay keeps the UI thread free and then resumes on it, so the field can
            // be reset directly after two seconds.
            await Task.Delay(2000);
            txtUpiId.Text = "donate@examplebank";
            txtUpiId.Foreground = (Brush)Application.Current.Resources["AccentBrush"];
        }
        catch (Exception)
        {
            txtUpiId.Text = "Failed";
            await Task.Delay(2000);
            txtUpiId.Text = "donate@examplebank";
            txtUpiId.Foreground = (Brush)Application.Current.Resources["AccentBrush"];
        }
    }

    private async void txtAccountNo_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            Clipboard.SetText("000123456789");
            txtAccountNo.Text = "Copied!";
            txtAccountNo.Foreground = Brushes.LightGreen;
            await Task.Delay(2000);
            txtAccountNo.Text = "000123456789";
            txtAccountNo.Foreground = (Brush)Application.Current.Resources["AccentBrush"];
        }
        catch (Exception)
        {
            txtAccountNo.Text = "Failed";
            await Task.Delay(2000);
            txtAccountNo.Text = "000123456789";
            txtAccountNo.Foreground = (Brush)Application.Current.Resources["AccentBrush"];
        }
    }

    private async void txtIfsc_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            Clipboard.SetText("EXMP0000001");
            txtIfsc.Text = "Copied!";
            txtIfsc.Foreground = Brushes.LightGreen;
            await Task.Delay(2000);
            txtIfsc.Text = "EXMP0000001";
            txtIfsc.Foreground = (Brush)Application.Current.Resources["AccentBrush"];
        }
        catch (Exception)
        {
            txtIfsc.Text = "Failed";
            await Task.Delay(2000);
            txtIfsc.Text = "EXMP0000001";
            txtIfsc.Foreground = (Brush)Application.Current.Resources["AccentBrush"];
        }
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
