/*
 * Holds one process-wide Sentry user behind a lock: a placeholder fills the empty slot, while Set
 * replaces it and marks the user final.
 */
using Sentry;

namespace Saturn.Utilities;

public static class CurrentSentryUser
{
    private static readonly object Lock = new();
    private static SentryUser? current;
    
    public static SentryUser? User
    {
        get
        {
            lock (Lock)
            {
                return current;
            }
        }
    }

    public static bool IsPending { get; private set; } = true;
    
    public static void SetPlaceholder(SentryUser placeholder)
    {
        lock (Lock)
        {
            // Only the first placeholder is kept, and it never overwrites a user from Set.
            current ??= placeholder;
        }
    }
    
    public static void Set(SentryUser user)
    {
        lock (Lock)
        {
            current = user;
            IsPending = false;
        }
    }
}
