/*
 * Checks the pipe that hands a second launch's command to the running instance. A command sent
 * with TrySend raises CommandReceived with its fields intact, and once Stop is called TrySend
 * reports failure.
 */
using IxveLor.Infrastructure.SdkGateway;
using Xunit;

namespace IxveLor.Tests.SdkGateway;

public class InstanceCommandListenerTests
{
    [Fact]
    public async Task SecondLaunchCommand_ReachesTheRunningPanel_AndIsNotDeliveredOnceItStopped()
    {
        // A random suffix keeps the pipe name unique to this run.
        string pipe = InstanceCommandListener.PipeNameForCurrentSession("ixvelor-test-cmd", "-" + Guid.NewGuid().ToString("N")[..8]);
        var listener = new InstanceCommandListener(pipe);
        var received = new TaskCompletionSource<InstanceCommand>();
        listener.CommandReceived += (_, c) => received.TrySetResult(c);
        listener.Start();

        bool delivered = InstanceCommandListener.TrySend(pipe, new InstanceCommand { Action = "navigate", NavigateTo = "product/abc" }, InstanceCommandListener.DeliveryWait);
        // The event is awaited with a five-second limit, so a lost command fails the test instead
        // of hanging it.
        InstanceCommand command = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.True(delivered);
        Assert.Equal("navigate", command.Action);
        Assert.Equal("product/abc", command.NavigateTo);

        listener.Stop();
        Assert.False(InstanceCommandListener.TrySend(pipe, new InstanceCommand { Action = "show" }, TimeSpan.FromMilliseconds(500)));
    }
}
