using IxveLor.Infrastructure.ApiClient;

namespace Syberio.Commands.User;

/// <summary>
/// Решения экрана «Команда и запросы».
///
/// Что решается здесь:
///
/// 1. <b>Куда ведёт вход в раздел «Команда».</b> Пути запросов ведут на вкладку
///    запросов, все прочие — в состав.
///
/// 2. <b>Подпись человека в колонке «Места».</b> Места группируются по Id учётки;
///    у каждого человека — названия продуктов его лицензий без повторов.
///
/// 3. <b>Доли мест по лицензиям.</b> Карточка показывает занятые и свободные места
///    лицензии и имена держателей.
/// </summary>
public static class TeamPicture
{
    /// <summary>
    /// На какую вкладку «Команда» ведёт вход в раздел: пути запросов — на запросы,
    /// остальные — в состав.
    /// </summary>
    public static TeamTab TabFor(UserRoute route) =>
        route is UserRoute.MyRequests or UserRoute.AssignmentRequests
            ? TeamTab.Requests
            : TeamTab.Members;

    /// <summary>
    /// Для каждой учётки — названия продуктов лицензий, на которых она занимает место.
    /// Записи без владельца пропускаются.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<
            System.Guid,
            System.Collections.Generic.IReadOnlyList<string>>
        SeatsByUser(System.Collections.Generic.IEnumerable<UserLicenseDto> licenses)
    {
        // A null sequence throws at once; a license with no assigned machines adds nothing, so a
        // user with no seats gets no key at all.
        System.ArgumentNullException.ThrowIfNull(licenses);

        // Names are deduplicated by exact culture comparison but sorted ignoring case, so "Foo"
        // and "foo" both stay and sit next to each other.
        return licenses
            .SelectMany(l => (l.AssignedMachines ?? new List<AssignedMachineDto>())
                .Where(m => m.UserId is not null)
                .Select(m => (UserId: m.UserId!.Value, Product: l.ProductName)))
            .GroupBy(x => x.UserId)
            .ToDictionary(
                g => g.Key,
                // Отдельно от карточки сиденья: та обязана держать ВСЕ занятые места,
                // колонка «Места» — лишь про учётки.
                g => (IReadOnlyList<string>)g.Select(x => x.Product)
                    .Distinct(StringComparer.CurrentCulture)
                    .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                    .ToList());
    }

    /// <summary>Подпись ячейки «Места» — та же у выбранной строки и у нарисованной.</summary>
    public static string SeatsCell(
        System.Collections.Generic.IReadOnlyDictionary<
            System.Guid,
            System.Collections.Generic.IReadOnlyList<string>>? seats,
        System.Guid userId,
        string unknownMark,
        string noneMark)
    {
        // A null map means seats were never loaded, which is shown differently from a user who
        // holds no seats.
        if (seats is null)
        {
            return unknownMark;
        }

        // A missing key and an empty list both mean no seats, so either shape of data gives the
        // same cell.
        return seats.TryGetValue(userId, out var names) && names.Count > 0
            ? string.Join(", ", names)
            : noneMark;
    }

    /// <summary>
    /// Дата входа — <b>локальная</b>, в формате дат кабинета; приходит она в UTC.
    /// Входа могло не быть — тогда даты нет и подпись своя.
    /// </summary>
    public static string LastLoginCell(
        System.DateTime? lastLoginUtc,
        string noData) =>
        lastLoginUtc is { } at
            ? System.DateTime.SpecifyKind(at, System.DateTimeKind.Utc)
                .ToLocalTime()
                .ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : noData;

    /// <summary>
    /// Карточки мест — только для лицензий больше чем на одно место. Порядок — по
    /// названию продукта, иначе карточки прыгают при каждом обновлении.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<SeatCard> SeatCards(
        System.Collections.Generic.IEnumerable<UserLicenseDto> licenses)
    {
        // Licenses with one seat or fewer in total are dropped, so a single-seat license never
        // gets a card.
        System.ArgumentNullException.ThrowIfNull(licenses);

        return licenses
            .Select(l => new
            {
                License = l,
                Total = l.MaxSeats + l.AddOnSeats,
            })
            .Where(x => x.Total > 1)
            .Select(x =>
            {
                // Every assigned machine counts as taken, including those without a user; the
                // column built by SeatsByUser counts only machines that have a user.
                var assigned = x.License.AssignedMachines ?? new List<AssignedMachineDto>();
                // A holder is named by the user display name, or by the machine name when that is
                // blank; when both are blank the seat still counts but has no name, so Holders can
                // be shorter than Assigned.
                var holders = assigned
                    .Select(m => string.IsNullOrWhiteSpace(m.UserDisplayName)
                        ? m.MachineName
                        : m.UserDisplayName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => n!)
                    .ToList();
                // Free never drops below zero: with 3 seats in total (2 + 1 add-on) and 4
                // assigned, Free is 0 and Assigned stays 4.
                return new SeatCard(
                    x.License.LicenseId,
                    x.License.ProductName,
                    x.Total,
                    assigned.Count,
                    System.Math.Max(0, x.Total - assigned.Count),
                    holders);
            })
            .OrderBy(c => c.ProductName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Решения одной карточки мест лицензии.</summary>
    public sealed record SeatCard(
        System.Guid LicenseId,
        string ProductName,
        int Total,
        int Assigned,
        int Free,
        System.Collections.Generic.IReadOnlyList<string> Holders);
}
