/*
 * Writes a log line and an IPC diagnostic line carrying a product key, a profile path and an
 * email. It checks that the written files show the key masked, the user name starred and the email
 * gone, and it pins the short key mask.
 */
using IxveLor.Infrastructure.Logging;
using Xunit;

namespace IxveLor.Tests.Infrastructure;

public class LogMaskingTests
{
    [Fact]
    public void Product_keys_and_profile_paths_are_masked_before_a_log_line_reaches_the_file()
    {
        // A unique marker picks this test's line out of the shared log file.
        var marker = Guid.NewGuid().ToString("N");
        LoggerFactory.Default.CreateLogger("Masking").Warning(
            $"{marker} key GG-AB12-CD34-EF56-GH78 under C:\\Users\\alice.smith\\AppData for bob@example.com");
        IpcDiagLog.Write($"{marker} ipc C:\\Users\\alice.smith\\x.dll");

        var line = File.ReadAllLines(LoggerFactory.Default.CurrentFilePath).Single(l => l.Contains(marker));
        Assert.Contains("GG-****-****-****-****", line);
        Assert.Contains(@"C:\Users\***\AppData", line);
        Assert.DoesNotContain("alice", line);
        Assert.DoesNotContain("bob@", line);
        // IPC lines go to their own files, which are masked too.
        var ipc = Directory.GetFiles(IpcDiagLog.LogDirectory, "ipc-*.log").SelectMany(File.ReadAllLines).Single(l => l.Contains(marker));
        Assert.DoesNotContain("alice", ipc);

        Assert.Equal("GG-A...GH78", LogMasking.MaskProductKey("GG-AB12-CD34-EF56-GH78"));
        // A key too short for the prefix and suffix form is replaced entirely.
        Assert.Equal("****", LogMasking.MaskProductKey("short"));
    }
}
