// Stand-in for Hardcodet.NotifyIcon.Wpf, which no registry here serves: its TaskbarIcon under the
// name the launcher uses, with every member the launcher calls taken from H.NotifyIcon.Wpf.
namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
    }
}
