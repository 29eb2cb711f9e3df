using System;
using System.Globalization;
using System.Linq;
using static IxveLor.Infrastructure.Diagnostics.SupportBundleBuilder;

namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// Что именно попадёт в пакет поддержки — вычислено ДО выбора файла, чтобы
/// диалог показал состав, а не пугающее "будет создан ZIP".
/// </summary>
public sealed class SupportBundlePreview
{
    public SupportBundleState State { get; }

    public long ArchiveBytes { get; }

    public long CeilingBytes { get; }

    public int IncludedCount { get; }

    public int SkippedCount { get; }

    /// <summary>
    /// Можно ли приложить пакет: он собран целиком или частично.
    /// </summary>
    public bool MayAttach => State is SupportBundleState.Ready or SupportBundleState.Partial;

    public bool CeilingWasReached { get; }

    private SupportBundlePreview(
        SupportBundleState state,
        long archiveBytes,
        long ceilingBytes,
        int includedCount,
        int skippedCount,
        bool ceilingWasReached)
    {
        State = state;
        ArchiveBytes = archiveBytes;
        CeilingBytes = ceilingBytes;
        IncludedCount = includedCount;
        SkippedCount = skippedCount;
        CeilingWasReached = ceilingWasReached;
    }

    public static SupportBundlePreview From(SupportBundleResult result)
    {
        // A null result yields Unavailable with zero sizes and counts, so MayAttach is false.
        if (result is null)
        {
            // Нет совсем никаких сведений о пакете.
            return new SupportBundlePreview(SupportBundleState.Unavailable, 0, 0, 0, 0, false);
        }

        // Count() walks each sequence once. With no included files the state is Unavailable even
        // when some were skipped.
        var included = result.Included.Count();
        var skipped = result.Skipped.Count();

        // Нулевой состав означает, что пакета нет; пропущенные файлы делают
        // его частичным.
        var state =
            included == 0 ? SupportBundleState.Unavailable :
            skipped > 0 ? SupportBundleState.Partial :
            SupportBundleState.Ready;

        // Из тех не попавших, кто не попал из-за ПОТОЛКА размера.
        var ceilingReached = result.Skipped.Any(entry => entry.ExcludedByCeiling);

        // Only skipped entries can set the ceiling flag, so a complete bundle never reports that
        // the ceiling was reached.
        return new SupportBundlePreview(state, result.ArchiveBytes, result.CeilingBytes, included, skipped, ceilingReached);
    }

    /// <summary>
    /// Размеры архива нельзя разместить в <see cref="int"/>: представляет
    /// объём произвольного каталога стенда, так что 32-битные рамки здесь
    /// сломались бы молча.
    /// </summary>
    public static (double Value, bool Mebibytes) ToUnits(long bytes)
    {
        if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));

        // The 1048576-byte (1 MiB) threshold picks the unit. For example, 512 bytes gives (0.5,
        // false) and 1572864 gives (1.5, true).
        return bytes < 1048576
            ? (bytes / 1024.0, false) // КиБ: дробь важна — полкиби уже больше нуля
            : (bytes / 1048576.0, true);
    }

    public static string FormatSize(long bytes)
    {
        if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));

        var m = bytes / 1048576.0;
        // Always MiB. A value within 0.05 of a whole number prints without decimals: 1.02 MiB
        // shows "1" and 1.5 MiB shows "1.5". Anything under about 52 KB shows "0".
        return Math.Abs(m - Math.Round(m)) < 0.05
            ? Math.Round(m).ToString("F0", CultureInfo.CurrentCulture)
            : m.ToString("F1", CultureInfo.CurrentCulture);
    }
}
