using DesktopGuide.Core;
using DesktopGuide.Platform;

namespace DesktopGuide.Tests;

public class RemoteControlBridgeTests
{
    private sealed class FakeRemote : IRemoteAgentClient
    {
        public RemoteCommand? Command;
        /// <summary>
        /// Continuations run asynchronously, so the test does not resume inline inside the bridge's
        /// PollAsync call.
        /// </summary>
        public readonly TaskCompletionSource<RemoteAcknowledgement> Acknowledged = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Disconnected = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task<RemoteLease> RegisterAsync(RemoteRegistration request, CancellationToken cancellation) =>
            Task.FromResult(new RemoteLease(1, Guid.NewGuid(), "desktop-key", DateTimeOffset.UtcNow.AddHours(1)));
        public Task<RemotePollResponse> PollAsync(RemoteLease lease, RemotePoll request, CancellationToken cancellation)
        {
            if (request.Acknowledgement is { } acknowledgement) Acknowledged.TrySetResult(acknowledgement);
            // Interlocked.Exchange hands out the queued command only once, even if polls overlap.
            return Task.FromResult(new RemotePollResponse(1, Interlocked.Exchange(ref Command, null)));
        }
        public Task DisconnectAsync(RemoteLease lease, CancellationToken cancellation) { Disconnected.TrySetResult(); return Task.CompletedTask; }
    }

    /// <summary>
    /// Status is fixed and the handler records and accepts every command. A 10 ms poll interval
    /// keeps the tests quick.
    /// </summary>
    private static RemoteControlBridge Bridge(FakeRemote remote, List<RemoteCommand> handled, List<bool> changes) =>
        new(remote, Guid.NewGuid(), _ => Task.FromResult(new RemoteStatus("guiding", "guide", false, "Click Save", "", false, true)),
            (command, _) => { lock (handled) handled.Add(command); return Task.FromResult(new RemoteAcknowledgement(command.Id, true, "Done")); },
            (enabled, _) => changes.Add(enabled), TimeSpan.FromMilliseconds(10));

    [Fact]
    public async Task AnEnabledBridgeHandlesAndAcknowledgesACommandUntilDisabled()
    {
        var remote = new FakeRemote { Command = new(Guid.NewGuid(), "pause", null, DateTimeOffset.UtcNow.AddMinutes(1)) };
        var (handled, changes) = (new List<RemoteCommand>(), new List<bool>());
        using var bridge = Bridge(remote, handled, changes);
        var command = remote.Command;
        await bridge.EnableAsync("Phone", false);
        Assert.True(bridge.Enabled);
        var acknowledgement = await remote.Acknowledged.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((command.Id, true), (acknowledgement.CommandId, acknowledgement.Accepted));
        lock (handled) Assert.Same(command, Assert.Single(handled));
        // Enabling an already enabled bridge throws SafetyException.
        await Assert.ThrowsAsync<SafetyException>(() => bridge.EnableAsync("Phone", false));
        bridge.Disable();
        Assert.False(bridge.Enabled);
        await remote.Disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The change callback fires once on enable and once on disable, in that order.
        Assert.Equal([true, false], changes);
    }

    [Theory]
    [InlineData("start", "autonomous", 60)]
    [InlineData("reboot", null, 60)]
    [InlineData("stop", null, -1)]
    public async Task CommandsTheBridgeMayNotRunAreRefused(string kind, string? mode, int expiresInSeconds)
    {
        var remote = new FakeRemote { Command = new(Guid.NewGuid(), kind, mode, DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds)) };
        var handled = new List<RemoteCommand>();
        using var bridge = Bridge(remote, handled, []);
        await bridge.EnableAsync("Phone", false);
        Assert.False((await remote.Acknowledged.Task.WaitAsync(TimeSpan.FromSeconds(5))).Accepted);
        lock (handled) Assert.Empty(handled);
    }
}
