/*
 * Holds the processor, board and drive lists from one hardware probe and judges how complete it
 * is.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace App.Json;

internal sealed class ProbeResult
{
    private readonly IReadOnlyList<string> processors;

    private readonly IReadOnlyList<string> boards;

    private readonly IReadOnlyList<string> drives;

    [SpecialName]
    internal IReadOnlyList<string> Processors() => processors;

    [SpecialName]
    internal IReadOnlyList<string> Boards() => boards;

    [SpecialName]
    internal IReadOnlyList<string> Drives() => drives;

    /// <summary>
    /// A null list means that query gave no answer, such as after a transient WMI error, but a
    /// ProbeError still counts as data here.
    /// </summary>
    [SpecialName]
    internal bool HasAllData() => Processors() != null && Boards() != null && Drives() != null;

    /// <summary>
    /// Usable needs all three lists present and none of them an error list, so a result can have
    /// all its data and still be unusable.
    /// </summary>
    [SpecialName]
    internal bool IsUsable() => HasAllData() && !(Processors() is ProbeError) && !(Boards() is ProbeError) && !(Drives() is ProbeError);

    internal ProbeResult(IReadOnlyList<string> processors, IReadOnlyList<string> boards, IReadOnlyList<string> drives)
    {
        this.processors = processors;
        this.boards = boards;
        this.drives = drives;
    }
}
