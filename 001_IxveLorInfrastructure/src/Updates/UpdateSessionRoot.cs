using IxveLor.Infrastructure.Security;

namespace IxveLor.Infrastructure.Updates;

/// <summary>Решение о корне сессии обновления: машинный каталог или временный.</summary>
public static class UpdateSessionRoot
{
    /// <summary>Машинный корень обновлений в CommonApplicationData.</summary>
    public static string MachineRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "IxveLor",
        "Updates");

    /// <summary>
    /// Выбирает корень: без повышения — <paramref name="tempRoot"/>; иначе машинный корень, если
    /// <paramref name="ensureMachineOnly"/> признала его пригодным.
    /// </summary>
    public static UpdateRootChoice Choose(
        bool isElevated,
        string machineRoot,
        string tempRoot,
        Func<string, SecureDirectoryState> ensureMachineOnly)
    {
        ArgumentNullException.ThrowIfNull(machineRoot);
        ArgumentNullException.ThrowIfNull(tempRoot);
        ArgumentNullException.ThrowIfNull(ensureMachineOnly);
        // A non-elevated process always uses the temporary root, and the machine-root check is not
        // even called.
        if (!isElevated)
            return new UpdateRootChoice(tempRoot, false, "процесс не повышен");

        SecureDirectoryState ensured = ensureMachineOnly(machineRoot);
        // If the machine root is unfit, the fallback is still the temporary root, and the reason
        // text carries the check's explanation.
        if (!ensured.IsFit)
            return new UpdateRootChoice(tempRoot, false, "машинный каталог непригоден: " + ensured.Reason);
        // When the check reports an owner risk, that text becomes the reason even though the
        // machine root is chosen.
        return new UpdateRootChoice(machineRoot, true, ensured.OwnerRisk ?? "машинный каталог пригоден");
    }
}

/// <summary>
/// Результат <see cref="UpdateSessionRoot.Choose"/>: выбранный каталог, признак машинного корня и причина выбора.
/// </summary>
public sealed record UpdateRootChoice(string Directory, bool IsMachine, string Reason);
