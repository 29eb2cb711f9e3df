/*
 * Validates a destructive-action reason by trimming it and requiring 3 to 500 characters.
 */
namespace IxveLor.Infrastructure.Wpf
{
    // The mandatory reason that accompanies a destructive operation.
    public static class DangerousActionReason
    {
        public const int MinLength = 3;
        public const int MaxLength = 500;

        public static bool TryNormalize(string? input, out string reason)
        {
            // null counts as empty. For example, "  ok  " trims to "ok", whose length 2 is below
            // 3, so the call fails and the reason is empty.
            var trimmed = (input ?? string.Empty).Trim();
            if (trimmed.Length < MinLength || trimmed.Length > MaxLength)
            {
                reason = string.Empty;
                return false;
            }
            reason = trimmed;
            return true;
        }
    }
}
