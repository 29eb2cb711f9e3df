using IxveLor.Contracts.Notifications;
using System;
using System.ComponentModel;

namespace IxveLor.Infrastructure.Wpf.Bell;

/// <summary>
/// One notification as the bell's popup sees it. Immutable apart from read state, which is
/// interactive, so exactly that raises <see cref="PropertyChanged"/>.
/// </summary>
public sealed class BellItem : INotifyPropertyChanged
{
    private bool read;

    internal BellItem(Guid id, UserNotificationKind kind, UserNotificationSeverity severity,
        UserNotificationTarget target, DateTime createdAt, string title, string? subtitle)
    {
        Id = id;
        Kind = kind;
        Severity = severity;
        Target = target;
        CreatedAt = createdAt;
        Title = title;
        Subtitle = subtitle;
    }

    /// <summary>
    /// Only IsRead raises this event; all other properties are fixed at construction.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Id { get; }
    public UserNotificationKind Kind { get; }
    public UserNotificationSeverity Severity { get; }
    public UserNotificationTarget Target { get; }
    public DateTime CreatedAt { get; }

    /// <summary>Display-ready title; needs no key lookup here.</summary>
    public string Title { get; }

    /// <summary>Optional; null when the announcement carries none.</summary>
    public string? Subtitle { get; }

    public bool IsRead
    {
        get => read;
        // Only this assembly can change read state; outside code observes it only through
        // PropertyChanged.
        internal set
        {
            // Setting the same value raises no event, so repeated mark-as-read calls do not
            // trigger rebinding.
            if (read == value) return;
            read = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRead)));
        }
    }
}
