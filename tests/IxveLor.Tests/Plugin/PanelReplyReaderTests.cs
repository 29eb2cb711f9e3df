/*
 * Checks reply classification. Only a JSON object whose success is the literal true is Ok, and a
 * false success with the plugin_not_registered code is NotRegistered. An empty reply is NoAnswer.
 * Other codes, a string "true", an array or truncated JSON all give OtherError.
 */
using IxveLor.AutoCAD.Plugin.Commands.Platform;
using Xunit;

namespace IxveLor.Tests.Plugin;

public class PanelReplyReaderTests
{
    [Theory]
    [InlineData("{\"requestId\":\"a\\\"b\",\"data\":{\"x\":[1,2.5e3,null]},\"success\":true}", PanelReply.Ok)]
    [InlineData("{\"success\":false,\"errorCode\":\"plugin_not_registered\"}", PanelReply.NotRegistered)]
    [InlineData("{\"success\":false,\"errorCode\":\"BUSY\"}", PanelReply.OtherError)]
    [InlineData("{\"success\":\"true\"}", PanelReply.OtherError)]
    [InlineData("[{\"success\":true}]", PanelReply.OtherError)]
    [InlineData("{\"success\":true", PanelReply.OtherError)]
    [InlineData("", PanelReply.NoAnswer)]
    public void Classify_reads_only_an_explicit_success_or_the_not_registered_code(string reply, PanelReply expected)
    {
        Assert.Equal(expected, PanelReplyReader.Classify(reply));
    }
}
