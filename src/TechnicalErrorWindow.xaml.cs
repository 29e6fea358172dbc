/*
 * Shows a generic technical-error message naming the failed operation. Its buttons open the log
 * folder in Explorer, copy the log file's text, open a Discord invite or close the window. Any
 * failure in these actions is passed to App.LogException instead of being shown to the user.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
namespace MilaTix;

public partial class TechnicalErrorWindow
{
    public TechnicalErrorWindow(string operation, string error)
    {
        InitializeComponent();
        // Apply runs first, so the two texts assigned below replace whatever it set on those
        // blocks.
        Localization.Apply(this, SettingsManager.Load().Language);
        OperationText.Text = "Не удалось выполнить: " + operation + ".\nСоздайте тикет в техническом разделе и приложите лог.";
        ErrorText.Text = "Попробуйте повторить действие. Если ошибка повторяется, отправьте диагностический лог специалистам.";
    }
    private void OpenLogsButton_Click(object sender, RoutedEventArgs e)
    {
        // The directory is created first so Explorer always opens an existing folder; the quotes
        // keep a path with spaces as one argument.
        try { Directory.CreateDirectory(Logger.LogDirectory); Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + Logger.LogDirectory + "\"", UseShellExecute = true }); }
        catch (Exception exception) { App.LogException("открытие папки логов", exception); }
    }
    private void CopyLogButton_Click(object sender, RoutedEventArgs e)
    {
        // Copies the whole log file, or a "log is still empty" note when no file exists yet.
        try { Clipboard.SetText(File.Exists(Logger.LogFilePath) ? File.ReadAllText(Logger.LogFilePath) : "Лог пока пуст."); MessageBox.Show("Безопасный лог скопирован. Вставьте его в технический тикет.", "Лог скопирован", MessageBoxButton.OK, MessageBoxImage.Information); }
        catch (Exception exception) { App.LogException("копирование лога", exception); }
    }
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    private void OpenDiscordButton_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("https://discord.gg/example-invite") { UseShellExecute = true }); }
        catch (Exception exception) { App.LogException("открытие Discord", exception); }
    }
}
