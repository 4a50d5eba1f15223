// Stand-in for Stan's Assets Android Native (local notifications): the scheduled notifications are kept in a list.
using System.Collections.Generic;
using SA.Android.Notifications;

namespace SA.Android.Notifications
{
    public class AndroidNotificationBuilder
    {
        public class NotificationColor
        {
            public UnityEngine.Color Value { get; private set; }

            public NotificationColor(UnityEngine.Color color)
            {
                Value = color;
            }
        }

        public int Id { get; private set; }
        public string Title { get; private set; }
        public string Message { get; private set; }
        public int Time { get; private set; }
        public string IconName { get; private set; }
        public NotificationColor Color { get; private set; }

        public AndroidNotificationBuilder(int id, string title, string message, int time)
        {
            Id = id;
            Title = title;
            Message = message;
            Time = time;
        }

        public void SetIconName(string iconName)
        {
            IconName = iconName;
        }

        public void SetColor(NotificationColor color)
        {
            Color = color;
        }
    }
}

public class AndroidNotificationManager : SA_Singleton<AndroidNotificationManager>
{
    readonly List<AndroidNotificationBuilder> _scheduled = new List<AndroidNotificationBuilder>();

    public IReadOnlyList<AndroidNotificationBuilder> ScheduledNotifications { get { return _scheduled; } }

    // A notification replaces the one scheduled with the same id.
    public void ScheduleLocalNotification(AndroidNotificationBuilder builder)
    {
        _scheduled.RemoveAll(n => n.Id == builder.Id);
        _scheduled.Add(builder);
    }

    public void CancelLocalNotification(int id, bool clearFromPrefs = true)
    {
        _scheduled.RemoveAll(n => n.Id == id);
    }

    // Nothing is shown in a tray here, so there is nothing to hide.
    public void HideAllNotifications() { }

    public void CancelAllLocalNotifications()
    {
        _scheduled.Clear();
    }
}
