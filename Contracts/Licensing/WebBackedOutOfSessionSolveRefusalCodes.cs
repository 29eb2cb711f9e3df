namespace IxveLor.Contracts.Licensing;

/// <summary>Refusal codes the service gives for work requested outside a licence session.</summary>
public static class WebBackedOutOfSessionSolveRefusalCodes
{
    /// <summary>The oldest refusal code every SDK version understands.</summary>
    public const string ProductAccessExpired = "PRODUCT_ACCESS_EXPIRED";
}
