namespace IxveLor.Diagnostics;

// The diagnostics vocabulary shared with the service: the tokens a signal report carries.

/// <summary>Signal kinds the service files reports under.</summary>
public static class SignalKinds
{
    /// <summary>A product key the service no longer knows.</summary>
    public const string StaleProductKey = "stale-product-key";
}

/// <summary>Who sent a signal.</summary>
public static class SignalSources
{
    /// <summary>A client program (panel, plug-in), as opposed to the service itself.</summary>
    public const string Client = "client";
}

/// <summary>Machine error codes the service answers with.</summary>
public static class ErrorCodes
{
    public const string ProductNotFound = "PRODUCT_NOT_FOUND";
}

public static class HttpMethods
{
    public const string Post = "POST";
}

public static class Rfc3339Timestamp
{
    /// <summary>
    /// Date and time with seven fractional digits and the zone ("Z" for UTC), for
    /// <see cref="DateTime.ToString(string)"/>; the separators are quoted, so the culture cannot
    /// change them.
    /// </summary>
    public const string FractionalSeconds = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK";
}
