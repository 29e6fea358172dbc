// Stands in for the launcher's WPF application, which cannot load here: only its Log, forwarding
// to Logger.Write exactly as App.Log does.
namespace MilaTix
{
    public static class App
    {
        public static void Log(string message)
        {
            Logger.Write(message);
        }
    }
}
