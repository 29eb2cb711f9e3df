/*
 * Loads developer pools through the full API client chain against a local stub, and checks that
 * the pool name and its single plan arrive without an error.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Wpf.ViewModels;
using Xunit;

namespace IxveLor.Tests.ApiClient;

/// <summary>
/// Tests sharing this xUnit collection run one at a time.
/// </summary>
[Collection("Connectivity")]
public class DeveloperPoolApiClientTests
{
    [Fact]
    public async Task DevPools_LoadReadsThePoolFromTheListedPools()
    {
        var planId = Guid.NewGuid();
        using var server = new LoopbackApi().On("GET /api/developer/pools", (_, _) => (200,
            $"[{{\"id\":\"{Guid.NewGuid()}\",\"name\":\"Studio pool\",\"plans\":[{{\"id\":\"{planId}\"}}]}}]"));
        var model = new DevPoolsViewModel(new DeveloperPoolApiClient(
            new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = server.BaseUrl, TimeoutSeconds = 5 })));

        await model.LoadAsync();

        Assert.Null(model.ErrorMessage);
        Assert.Equal("Studio pool", model.Pool?.Name);
        // Assert.Single fails unless exactly one plan was read.
        Assert.Equal(planId, Assert.Single(model.Plans).Id);
    }
}
