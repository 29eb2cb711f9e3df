/*
 * Result of a manifest or app-release signature check. Failure holds the failure kind on
 * rejection, and Valid returns one shared success instance.
 */
namespace IxveLor.Infrastructure.Validation;

public sealed record ManifestSignatureValidationResult(bool IsValid, string? ErrorMessage)
{
    private static readonly ManifestSignatureValidationResult OkInstance = new(true, null);

    public ManifestSignatureFailure Failure { get; init; }

    public static ManifestSignatureValidationResult Invalid(ManifestSignatureFailure failure, string reason)
        => new(false, reason) { Failure = failure };

    public static ManifestSignatureValidationResult Valid => OkInstance;
}
