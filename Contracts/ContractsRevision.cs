namespace IxveLor.Contracts;

/// <summary>
/// Revision of the shared wire types. The SDK reads <see cref="Current"/> by reflection and treats a
/// loaded Contracts assembly below revision 2 as outdated; raise it when types are added.
/// </summary>
public static class ContractsRevision
{
    public static readonly int Current = 2;
}
