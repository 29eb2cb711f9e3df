namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>The pool subscription's billing period as the status carries it ("year" / "month", see PoolSubscriptionViewModel).</summary>
public static class PoolPeriods
{
    public const string Year = "year";
    public const string Month = "month";
}
