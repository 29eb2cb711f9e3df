/*
 * An exception whose message text comes from the shared string cache.
 */
using System;
using App.Strings;

namespace App.Json;

internal sealed class ProbeException : Exception
{
    internal ProbeException() : base(StringCache.er())
    {
    }
}
