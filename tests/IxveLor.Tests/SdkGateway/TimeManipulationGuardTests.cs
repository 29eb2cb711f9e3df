/*
 * The guard compares the clock with baseline ticks stored in clock-baseline.txt under
 * SharedPaths.Security. With no file it reports no rollback; with a baseline an hour ahead it
 * reports one.
 */
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.SharedSettings;
using Xunit;

namespace IxveLor.Tests.SdkGateway;

public class TimeManipulationGuardTests
{
    [Fact]
    public void ClockBeforeTheStoredBaseline_IsReportedAsTurnedBack_AndNoBaselineIsNot()
    {
        Directory.CreateDirectory(SharedPaths.Security);
        string baseline = Path.Combine(SharedPaths.Security, "clock-baseline.txt");
        File.Delete(baseline);
        Assert.False(new TimeManipulationGuard().IsClockRolledBack());

        // The baseline is written as the decimal tick count.
        File.WriteAllText(baseline, DateTime.UtcNow.AddHours(1).Ticks.ToString());
        Assert.True(new TimeManipulationGuard().IsClockRolledBack());
        File.Delete(baseline);
    }
}
