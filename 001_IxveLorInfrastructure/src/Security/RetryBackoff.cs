namespace IxveLor.Platform.Security;

/// <summary>
/// Wait before the next try of a refused or failed request: doubles from one second per attempt
/// (1 s, 2 s, 4 s, ...) and stops growing at <see cref="Cap"/>.
/// </summary>
public static class RetryBackoff
{
    public static readonly TimeSpan Cap = TimeSpan.FromSeconds(30);

    /// <param name="attempt">The attempt that just failed, from 1; lower values count as 1.</param>
    public static TimeSpan Delay(int attempt)
    {
        var exponent = Math.Clamp(attempt, 1, 16) - 1;
        var delay = TimeSpan.FromSeconds(1 << exponent);
        return delay < Cap ? delay : Cap;
    }
}
