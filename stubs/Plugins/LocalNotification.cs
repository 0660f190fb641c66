// Stand-in for Plugin.LocalNotification (no registry here serves it): a shown notification is
// recorded and handed to whoever runs the app (a phone host or a test); permission is granted
// when asked.
namespace Plugin.LocalNotification;

public class NotificationRequest
{
    public int NotificationId { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public int BadgeNumber { get; set; }
}

public class LocalNotificationCenter
{
    private bool _enabled;

    public static LocalNotificationCenter Current { get; } = new();

    public List<NotificationRequest> Shown { get; } = new();

    public event Action<NotificationRequest>? Notified;

    public Task<bool> AreNotificationsEnabled() => Task.FromResult(_enabled);

    public Task<bool> RequestNotificationPermission() => Task.FromResult(_enabled = true);

    public Task<bool> Show(NotificationRequest request)
    {
        lock (Shown) Shown.Add(request);
        Notified?.Invoke(request);
        return Task.FromResult(true);
    }
}
