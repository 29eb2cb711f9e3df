/*
 * Two tests of log cleanup. The first fills a temporary folder with files of set sizes and
 * backdated write times, runs LogRetention.Cleanup, and compares the files that are left. The
 * second writes through the real loggers and requires every file in their folder to match one of
 * CleanedPatterns.
 */
using System.IO.Enumeration;
using IxveLor.Infrastructure.Logging;
using Xunit;

namespace IxveLor.Tests.Infrastructure;

public class LogRetentionTests
{
    [Fact]
    public void Old_files_go_and_each_family_is_trimmed_oldest_first_to_its_own_quota()
    {
        var dir = Directory.CreateTempSubdirectory("retention").FullName;
        var now = DateTime.UtcNow;
        // Writes kb KiB of zero bytes and sets the last-write time hoursAgo in the past, so only
        // age and size decide what Cleanup removes.
        string Make(string name, int kb, double hoursAgo)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, new byte[kb * 1024]);
            File.SetLastWriteTimeUtc(path, now.AddHours(-hoursAgo));
            return name;
        }

        Make("ixvelor_user_20260101.log", 1, 24 * 20);      // older than 14 days
        Make("ixvelor_user_20260110.log", 6, 48);            // user family: 6+6+6 KiB > 10 KiB
        Make("ixvelor_user_20260111.log", 6, 24);
        Make("ixvelor_user_20260112.log", 6, 1);
        Make("ixvelor_acad_20260111.log", 8, 30);            // another family, under its quota
        Make("ipc-20260112.log", 4, 2);
        Make("notes.txt", 1, 24 * 30);                       // not a log pattern: never touched

        // With a 14-day limit, the 20-day-old user file goes for age. The other user files total
        // 18 KiB, so the oldest one (48 h) goes, leaving 12 KiB, still over 10 KiB, so the 24 h
        // one goes too. The acad file (8 KiB) and the ipc file (4 KiB) stay under their own
        // quotas, and notes.txt matches no pattern.
        LogRetention.Cleanup(dir, LogRetention.CleanedPatterns.ToArray(), maxAgeDays: 14, maxTotalBytes: 10 * 1024);

        // The listing is sorted ordinally so the comparison does not depend on the order the file
        // system returns.
        Assert.Equal(
            ["ipc-20260112.log", "ixvelor_acad_20260111.log", "ixvelor_user_20260112.log", "notes.txt"],
            Directory.GetFiles(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void The_files_the_loggers_write_are_the_ones_retention_cleans()
    {
        LoggerFactory.Default.CreateLogger("Retention").Info("written");
        IpcDiagLog.Write("written");

        var written = Directory.GetFiles(IpcDiagLog.LogDirectory).Select(Path.GetFileName).ToList();
        Assert.Contains(Path.GetFileName(LoggerFactory.Default.CurrentFilePath), written);
        Assert.Contains(written, name => name!.StartsWith("ipc-", StringComparison.Ordinal));
        // Every file in the shared log folder, including files left by earlier runs, must match
        // some pattern under FileSystemName's simple-expression rules.
        Assert.All(written, name => Assert.Contains(LogRetention.CleanedPatterns, p => FileSystemName.MatchesSimpleExpression(p, name)));
    }
}
