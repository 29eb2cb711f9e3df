using IxveLor.Infrastructure.Updates;
using Xunit;

namespace IxveLor.Tests.Updates;

public class PanelCloseHoldTests
{
    [Fact]
    public void PanelWritesItsHoldWhereThePluginLooksForIt()
    {
        // The plug-in's own copy reads the hold from UpdateFlagFile's folder (005, compiled in by link).
        Assert.Equal(UpdateFlagFile.RootDirectory(), Path.GetDirectoryName(PanelCloseHold.FilePath()));
    }
}
