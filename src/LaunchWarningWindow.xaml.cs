using System.Windows;

namespace MilaTix;

public partial class LaunchWarningWindow : Window
{
    public LaunchWarningWindow(string message)
    {
        InitializeComponent();
        // The walk runs once the window is loaded, after the message is set, so a message that is a
        // dictionary key is translated too.
        Localization.Apply(this, SettingsManager.Load().Language);
        WarningText.Text = message;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
