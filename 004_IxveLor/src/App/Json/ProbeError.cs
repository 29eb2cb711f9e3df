/*
 * An empty read-only string list that stands in for a failed query's data and carries that query's
 * error message.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace App.Json;

internal sealed class ProbeError : ReadOnlyCollection<string>
{
    private readonly string message;

    internal ProbeError(string message) : base(new List<string>())
    {
        this.message = message;
    }

    [SpecialName]
    internal string Message() => message;
}
