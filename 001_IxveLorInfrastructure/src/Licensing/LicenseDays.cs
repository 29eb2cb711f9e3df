namespace IxveLor.Infrastructure.Licensing;

/// <summary>Целые дни до конца срока лицензии.</summary>
public static class LicenseDays
{
    /// <summary>
    /// Дни до <paramref name="expiresAt"/>: неполный день считается целым, прошедший срок даёт 0,
    /// без даты — <c>null</c>. Местное время переводится в UTC, прочее считается UTC.
    /// </summary>
    public static int? Until(DateTime? expiresAt, DateTime nowUtc)
    {
        if (expiresAt is not { } end)
        {
            return null;
        }

        var endUtc = end.Kind == DateTimeKind.Local ? end.ToUniversalTime() : end;
        var left = (endUtc - nowUtc).TotalDays;
        return left > 0 ? (int)Math.Ceiling(left) : 0;
    }
}
