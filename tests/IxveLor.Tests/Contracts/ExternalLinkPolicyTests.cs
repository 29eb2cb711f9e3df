/*
 * Checks that screenshot link lists keep only absolute https addresses with a host, trimmed and
 * without duplicates, and that the link policy refuses null or blank text.
 */
using IxveLor.Contracts.Links;
using IxveLor.Infrastructure.Wpf.Helpers;
using Xunit;

namespace IxveLor.Tests.Contracts;

public class ExternalLinkPolicyTests
{
    [Fact]
    public void Screenshot_links_keep_only_https_urls_with_a_host()
    {
        var kept = ProductScreenshotLinks.Normalize(new[]
        {
            " https://cdn.example.org/a.png ",
            "http://cdn.example.org/b.png",
            "javascript:alert(1)",
            "file:///C:/x.png",
            "/relative/c.png",
            "https:///nohost.png",
            "https://cdn.example.org/a.png",
        });

        // Of the seven inputs, the first and last normalise to one address, so one entry remains.
        Assert.Equal(new[] { "https://cdn.example.org/a.png" }, kept);
        Assert.False(ExternalLinkPolicy.IsAllowed(null));
        Assert.False(ExternalLinkPolicy.IsAllowed("   "));
    }
}
