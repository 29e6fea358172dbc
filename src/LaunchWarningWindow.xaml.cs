using System.Windows;

namespace MilaTix;

public partial class LaunchWarningWindow : Window
{
    public LaunchWarningWindow(string message)
    {
        InitializeComponent();
        // Applied before the message is set, so the caller's text is shown as given and not passed
        // through the dictionary.
        Localization.Apply(this, SettingsManager.Load().Language);
        WarningText.Text = message;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
