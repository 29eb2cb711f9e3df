namespace IxveLor.Contracts;

/// <summary>
/// The files a product (through the SDK) leaves for the panel in the legal folder: decision records
/// in the outbox and binding requests. Field and folder names are the on-disk format.
/// </summary>
public static class LegalSyncPayload
{
    public const string BindingRequestDir = "binding-requests";

    public const string FieldClientOpId = "clientOpId";
    public const string FieldProductKey = "productKey";
    public const string FieldKind = "kind";
    public const string FieldUserId = "userId";
    public const string FieldDecidedAtUtc = "decidedAtUtc";
    public const string FieldAgreementCode = "agreementCode";
    public const string FieldTextSha256 = "textSha256";
    public const string FieldTitle = "title";
    public const string FieldSdkVersion = "sdkVersion";
}
