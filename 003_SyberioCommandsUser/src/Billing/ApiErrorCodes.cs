namespace Syberio.Commands.User.Billing;

/// <summary>Server error codes the billing pictures tell apart.</summary>
public static class ApiErrorCodes
{
    /// <summary>A required parameter (such as the billing profile) is missing.</summary>
    public const string ParameterRequired = "PARAMETER_REQUIRED";
}
