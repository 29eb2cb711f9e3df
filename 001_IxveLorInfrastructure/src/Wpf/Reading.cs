using System;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Одно показание: либо снятое значение, либо причина, почему его снять не удалось.
/// Отличает неудачное чтение от величины, которую не запрашивали.
/// </summary>
public readonly struct Reading<T>
{
    private readonly T? _value;

    private Reading(T? value, bool taken, string? reason)
    {
        _value = value;
        IsTaken = taken;
        Reason = reason;
    }

    /// <summary>снята ли величина</summary>
    public bool IsTaken { get; }

    /// <summary>почему не снято</summary>
    public string? Reason { get; }

    public T Value
    {
        get
        {
            if (!IsTaken)
            {
                // Both unread states throw, but the message tells a failed reading (with its
                // reason) apart from one never requested.
                throw new InvalidOperationException($"Показание не снято: {Reason ?? "величина не запрашивалась"}");
            }

            // The null-forgiving operator is sound here: a taken reading stores the exact value
            // passed to Taken, which may itself be null for reference types.
            return _value!;
        }
    }

    public static Reading<T> Taken(T value) => new(value, true, null);

    /// <summary>
    /// Failed and NotTaken differ only in Reason being non-null, so Reason is what separates a
    /// failure from a skipped reading.
    /// </summary>
    public static Reading<T> Failed(string reason) => new(default, false, reason);

    /// <summary>явное «не запрашивалась»</summary>
    public static Reading<T> NotTaken() => new(default, false, null);

    /// <summary>строка для вывода: отформатированное значение или <paramref name="unknown"/>, если не снято</summary>
    public string Format(Func<T, string> format, string unknown)
    {
        ArgumentNullException.ThrowIfNull(format);
        // Never touches Value, so formatting an untaken reading returns the fallback instead of
        // throwing.
        return IsTaken ? format(_value!) : unknown;
    }
}
