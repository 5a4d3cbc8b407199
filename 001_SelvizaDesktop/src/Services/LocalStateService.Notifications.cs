/*
 * Keeps two per-child sets of notification IDs, shown and dismissed, each saved in its own file
 * under Root. Every read and update holds Gate, so concurrent adds are not lost.
 */
using System.IO;

namespace Selviza.Desktop.Services;

public static partial class LocalStateService
{
    /// <summary>
    /// Returns true only the first time an ID is recorded for the child, so callers can show each
    /// notification once. Non-positive IDs are rejected.
    /// </summary>
    public static bool TryMarkNotificationShown(int childId, int notificationId)
    {
        if (childId <= 0 || notificationId <= 0)
            return false;
        lock (Gate)
        {
            var set = ReadIntSet(NotificationHistoryPath(childId));
            if (set.Contains(notificationId))
                return false;
            set.Add(notificationId);
            SaveIntSet(NotificationHistoryPath(childId), set, 500);
            return true;
        }
    }

    // Kapatilan bildirim ayni ID ile polling'de geri gelmesin; bu cocuk icin kalici olarak gizlenir.
    public static bool WasNotificationDismissed(int childId, int notificationId)
    {
        if (childId <= 0 || notificationId <= 0)
            return false;
        lock (Gate)
        {
            return ReadIntSet(DismissedNotificationPath(childId)).Contains(notificationId);
        }
    }

    public static void DismissNotification(int childId, int notificationId)
    {
        if (childId <= 0 || notificationId <= 0)
            return;
        lock (Gate)
        {
            var set = ReadIntSet(DismissedNotificationPath(childId));
            set.Add(notificationId);
            SaveIntSet(DismissedNotificationPath(childId), set, 500);
        }
    }

    private static string DismissedNotificationPath(int childId)
    {
        // The path is keyed by child ID; for example, child 7 uses dismissed_notifications_7.json.
        return Path.Combine(Root, $"dismissed_notifications_{childId}.json");
    }
}
