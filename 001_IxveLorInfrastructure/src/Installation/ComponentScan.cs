/*
 * Records the outcome of reading a components file as one of three states plus its component list;
 * instances come only from the static factories, which pair each state with its list, and the
 * non-parsed states always carry an empty array.
 */
using System.Collections.Generic;
using IxveLor.Infrastructure.Installation.Models;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Result of inspecting a components.json: missing, parsed with its components, or unreadable.
/// </summary>
public sealed class ComponentScan
{
    private ComponentScan(ComponentScanState state, IReadOnlyList<ComponentInfo> components)
    {
        this.State = state;
        this.Components = components;
    }

    public ComponentScanState State { get; }

    public IReadOnlyList<ComponentInfo> Components { get; }

    public static ComponentScan Missing()
    {
        // An empty array rather than null lets callers enumerate Components without checking State
        // first.
        return new ComponentScan(ComponentScanState.Missing, new ComponentInfo[0]);
    }

    public static ComponentScan Parsed(IReadOnlyList<ComponentInfo> components)
    {
        return new ComponentScan(ComponentScanState.Parsed, components);
    }

    public static ComponentScan Unreadable()
    {
        return new ComponentScan(ComponentScanState.Unreadable, new ComponentInfo[0]);
    }
}
