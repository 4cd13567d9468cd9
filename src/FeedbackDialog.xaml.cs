/*
 * Shows a feedback window with one button that opens a fixed web link in the default browser and
 * another that closes the window, which can be dragged with the left mouse button.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FLEXConvertor;

/// <summary>
/// Interaction logic for FeedbackDialog.xaml
/// </summary>
public partial class FeedbackDialog : Window
{
    public FeedbackDialog()
    {
        InitializeComponent();
        Loaded += delegate(object s, RoutedEventArgs e)
        {
            App.RegisterMouseWheelSupport(this);
        };
        MouseDown += delegate(object s, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        };
    }

    private void btnOpenLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string url = "https://discord.com/channels/000000000000000000/000000000000000000";
            // UseShellExecute must be true so the URL is handed to the shell's default handler
            // instead of being started as a program; any failure is shown in a message box instead
            // of being thrown.
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not open the link: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
