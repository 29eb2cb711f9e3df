using IxveLor.Diagnostics;

namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// What the caller supplies for one signal; everything ambient is filled in by the sink.
/// </summary>
public sealed class SignalDraft
{
    /// <summary>
    /// Kind and source are fixed at construction; every other field may be set by the caller and
    /// left null or unset.
    /// </summary>
    private readonly string kind;
    private readonly string source;
    private string summary;
    private System.Exception exception;
    private string route;
    private string method;
    /// <summary>
    /// Nullable so that "no status" stays distinct from a real code; a kind that never crossed the
    /// wire leaves it null.
    /// </summary>
    private int? statusCode;
    private string errorCode;
    /// <summary>
    /// Three states: true, false, or null when online status was not known.
    /// </summary>
    private bool? isOnline;
    private bool isFatal;
    private string severity;
    private System.Guid? productId;
    private string sdkVersion;
    private string callSite;
    /// <summary>
    /// Starts at 1 so a draft that sets no count still represents one occurrence; nothing here
    /// stops a caller setting zero or a negative count.
    /// </summary>
    private int occurrences = 1;

    public SignalDraft(string kind, string source)
    {
        this.kind = kind;
        this.source = source;
    }

    /// <summary>Which kind this signal is, chosen by the call site.</summary>
    public string Kind
    {
        get { return this.kind; }
    }

    /// <summary>Who emitted this signal, chosen by the call site.</summary>
    public string Source
    {
        get { return this.source; }
    }

    /// <summary>The signal's one-line summary.</summary>
    public string Summary
    {
        get { return this.summary; }
        set { this.summary = value; }
    }

    /// <summary>The exception, for a kind that has one (a crash, a logged failure).</summary>
    public System.Exception Exception
    {
        get { return exception; }
        set { exception = value; }
    }

    /// <summary>The route the signal happened on, for a kind that has one.</summary>
    public string Route
    {
        get { return route; }
        set { route = value; }
    }

    /// <summary>The HTTP method the signal happened on, when known.</summary>
    public string Method
    {
        get { return method; }
        set { method = value; }
    }

    /// <summary>The HTTP status the signal carried, for a kind that crossed the wire.</summary>
    public int? StatusCode
    {
        get { return statusCode; }
        set { statusCode = value; }
    }

    /// <summary>The server's own error code, when one was present.</summary>
    public string ErrorCode
    {
        get { return errorCode; }
        set { errorCode = value; }
    }

    /// <summary>Whether the machine was online at the moment of the signal, when known.</summary>
    public bool? IsOnline
    {
        get { return isOnline; }
        set { isOnline = value; }
    }

    /// <summary>Whether the signal was fatal (the plugin could not load).</summary>
    public bool IsFatal
    {
        get { return isFatal; }
        set { isFatal = value; }
    }

    /// <summary>The severity for the emitted row; <c>null</c> when the caller sets none.</summary>
    public string Severity
    {
        get { return severity; }
        set { severity = value; }
    }

    /// <summary>The product id of the client that raised the signal, when resolved.</summary>
    public System.Guid? ProductId
    {
        get { return productId; }
        set { productId = value; }
    }

    /// <summary>The SDK version, when the caller supplies it.</summary>
    public string SdkVersion
    {
        get { return sdkVersion; }
        set { sdkVersion = value; }
    }

    /// <summary>The signal's occurrence count; 1 unless the caller coalesces.</summary>
    public int Occurrences
    {
        get { return occurrences; }
        set { occurrences = value; }
    }

    /// <summary>The call-site identity of the signal, when known.</summary>
    public string CallSite
    {
        get { return callSite; }
        set { callSite = value; }
    }
}
