namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>The pool subscription's billing period on the wire, in the status and in a purchase ("monthly" | "yearly").</summary>
public static class PoolPeriods
{
    public const string Year = "yearly";
    public const string Month = "monthly";
}
