// Stand-in for the maker's toast notifications (FENDALIO.Notification.ToastNotification and
// FENDALIO.Interfaces.ToastNotificationType): a toast is printed on stdout with its type.
using System;
using FENDALIO.Interfaces;

namespace FENDALIO.Interfaces
{
    public enum ToastNotificationType
    {
        Default,
        Warning,
        Danger
    }
}

namespace FENDALIO.Notification.ToastNotification
{
    public sealed class ToastNotificationManager
    {
        public static ToastNotificationManager Instance { get; } = new ToastNotificationManager();

        public void Show(string message, ToastNotificationType type)
        {
            Console.Out.WriteLine("Toast (" + type + "): " + message);
        }
    }
}
