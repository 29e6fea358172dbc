using System;
using System.Windows;

namespace MilaTix
{
    public partial class BanWindow : Window
    {
        public BanWindow(string banReason)
        {
            InitializeComponent();
            Localization.Apply(this, SettingsManager.Load().Language);
            BanReasonText.Text = banReason;
        }

        private void CloseAppButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing via this button ends the whole application, not just this window.
            Application.Current.Shutdown();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }
    }
}
