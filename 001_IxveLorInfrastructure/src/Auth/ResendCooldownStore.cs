namespace IxveLor.Infrastructure.Auth;

/// <summary>
/// The pause before another password-reset code may be sent to the same address. The send times
/// are kept for the whole run of the program, so leaving the page and coming back does not start
/// the pause over.
/// </summary>
public sealed class ResendCooldownStore
{
    /// <summary>How long after a sent code another one may be asked for.</summary>
    public static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(60);

    private static readonly Dictionary<string, DateTime> SentAtUtc = new(StringComparer.Ordinal);
    private static readonly object Gate = new();

    /// <summary>Time left before a code may be sent to <paramref name="email"/> again; zero when it may.</summary>
    public TimeSpan GetRemaining(string email)
    {
        var key = Key(email);
        lock (Gate)
        {
            if (key.Length == 0 || !SentAtUtc.TryGetValue(key, out var sentAt))
                return TimeSpan.Zero;
            var left = sentAt + Cooldown - DateTime.UtcNow;
            if (left > TimeSpan.Zero)
                return left;
            SentAtUtc.Remove(key);
            return TimeSpan.Zero;
        }
    }

    /// <summary>Starts the pause for <paramref name="email"/> now.</summary>
    public void MarkSent(string email)
    {
        var key = Key(email);
        if (key.Length == 0)
            return;
        lock (Gate)
            SentAtUtc[key] = DateTime.UtcNow;
    }

    /// <summary>Whole seconds left, a part second counted as a full one.</summary>
    public static string FormatSeconds(TimeSpan remaining)
    {
        var seconds = remaining <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(remaining.TotalSeconds);
        return seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    // Addresses differ only in case or surrounding spaces are the same mailbox.
    private static string Key(string? email) => (email ?? string.Empty).Trim().ToLowerInvariant();
}
