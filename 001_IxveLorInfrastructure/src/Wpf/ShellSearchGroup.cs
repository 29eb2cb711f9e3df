using System.Collections.Generic;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Группа результатов поиска.
/// </summary>
public sealed record ShellSearchGroup(
    string Key,
    string Title,
    IReadOnlyList<ShellSearchItem> Items,
    int Total,
    bool Restricted = false);
