using System.Text;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Logging;
using Xunit;

namespace IxveLor.Tests.ApiClient;

public class OfflineViewStoreTests
{
    /// <summary>
    /// Each test gets its own directory, so views saved by one test never reach another test's
    /// Load.
    /// </summary>
    private static string NewDirectory() => Path.Combine(TestDataDirectory.Root, "views-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Both shapes are saved under the same key. A copy written as OldShape must be discarded, not
    /// loaded, when read as NewShape.
    /// </summary>
    private sealed class OldShape { public string Name { get; set; } = ""; }
    private sealed class NewShape { public string Name { get; set; } = ""; public int Seats { get; set; } }

    [Fact]
    public void SavedView_IsSealedOnDisk_AndReadBackWithItsSaveTime()
    {
        var dir = NewDirectory();
        var store = new OfflineViewStore(NullLogger.Instance, customDirectory: dir);

        // The value is non-ASCII, so the raw-bytes check below shows it was not written to the
        // file as plain UTF-8 text.
        store.Save("licenses", new List<string> { "Секретный продукт" });
        var loaded = store.Load<List<string>>("licenses", out var outcome);

        Assert.Equal(StoredViewOutcome.Loaded, outcome);
        Assert.Equal("Секретный продукт", Assert.Single(loaded!.Value!));
        Assert.True(loaded.SavedAt > DateTime.UtcNow.AddMinutes(-1));
        var raw = File.ReadAllBytes(Path.Combine(dir, "licenses.view"));
        Assert.DoesNotContain("Секретный", Encoding.UTF8.GetString(raw));
    }

    [Fact]
    public void CopyOfAnotherShape_IsDiscarded_AndATamperedOneIsUnreadable()
    {
        var dir = NewDirectory();
        var store = new OfflineViewStore(NullLogger.Instance, customDirectory: dir);
        store.Save("team", new OldShape { Name = "a" });

        Assert.Null(store.Load<NewShape>("team", out var schemaOutcome));
        Assert.Equal(StoredViewOutcome.SchemaDiscarded, schemaOutcome);

        var path = Path.Combine(dir, "team.view");
        var bytes = File.ReadAllBytes(path);
        // Flipping bits in the last byte corrupts the sealed file. Load must then report
        // Unreadable rather than return altered data.
        bytes[^1] ^= 0x5A;
        File.WriteAllBytes(path, bytes);
        Assert.Null(store.Load<OldShape>("team", out var tamperedOutcome));
        Assert.Equal(StoredViewOutcome.Unreadable, tamperedOutcome);
    }

    [Fact]
    public void WithoutAccount_NothingIsStored()
    {
        // With a null account id, Save stores nothing and Load reports Disabled instead of
        // Unreadable.
        var store = new OfflineViewStore(NullLogger.Instance, accountId: null);
        store.Save("licenses", new List<string> { "x" });

        Assert.Null(store.Load<List<string>>("licenses", out var outcome));
        Assert.Equal(StoredViewOutcome.Disabled, outcome);
    }

    /// <summary>
    /// Only codes for a failed transport fall back to the stored copy. An auth refusal or a missing
    /// code goes back to the caller.
    /// </summary>
    [Theory]
    [InlineData("NETWORK_ERROR", true)]
    [InlineData("CANCELLED", true)]
    [InlineData("CAPTIVE_PORTAL", true)]
    [InlineData("UNAUTHORIZED", false)]
    [InlineData(null, false)]
    public void OnlyTransportFailures_AreAnsweredFromTheStoredCopy(string? code, bool served)
        => Assert.Equal(served, OfflineViewStore.ShouldServeStored(false, code));
}
