/*
 * Keeps a one-hour phone-control lease: EnableAsync registers the device, then a background pump
 * polls the remote API with local status, screens each new command and passes allowed ones to the
 * handle callback, returning each acknowledgement on the next poll. The lifetime token source is
 * shared state, compared by reference so that only the still-current run clears the lease and
 * reports through changed. Disable cancels the run, and the pump's finally releases the lease.
 */
namespace DesktopGuide.Platform;

using DesktopGuide.Core;

/// <summary>Pulls remote commands through a time-limited lease.</summary>
public sealed class RemoteControlBridge : IDisposable
{
    private readonly IRemoteAgentClient api; private readonly Guid deviceId;
    private readonly Func<CancellationToken, Task<RemoteStatus>> readStatus;
    private readonly Func<RemoteCommand, CancellationToken, Task<RemoteAcknowledgement>> handle;
    private readonly Action<bool, string> changed; private readonly TimeSpan? pollInterval;
    private CancellationTokenSource? lifetime; private RemoteLease? lease; private bool allowAutonomous;
    public RemoteControlBridge(IRemoteAgentClient api, Guid deviceId,
        Func<CancellationToken, Task<RemoteStatus>> readStatus,
        Func<RemoteCommand, CancellationToken, Task<RemoteAcknowledgement>> handle,
        Action<bool, string> changed, TimeSpan? pollInterval = null)
    { this.api = api; this.deviceId = deviceId; this.readStatus = readStatus; this.handle = handle; this.changed = changed; this.pollInterval = pollInterval; }

    /// <summary>
    /// lifetime is set as soon as enabling starts but lease only after registration, so Enabled
    /// stays false while connecting yet a second EnableAsync is refused.
    /// </summary>
    public bool Enabled => lifetime is { IsCancellationRequested: false } && lease is not null;
    public bool AllowsAutonomous => Enabled && allowAutonomous;

    public async Task EnableAsync(string label, bool autonomous)
    {
        if (lifetime is not null) throw new SafetyException("Phone control is already connecting or enabled.");
        var run = new CancellationTokenSource(TimeSpan.FromHours(1)); lifetime = run; allowAutonomous = autonomous;
        // If registration fails or passes its 12-second limit, the catch clears state only when
        // this run is still current, then cancels and disposes it and rethrows.
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(run.Token); deadline.CancelAfter(TimeSpan.FromSeconds(12));
            var registered = await api.RegisterAsync(new RemoteRegistration(1, deviceId, label, autonomous), deadline.Token);
            // A Disable during registration leaves lifetime no longer equal to run, so a lease
            // that still arrives is disconnected at once and the pump never starts.
            if (run.IsCancellationRequested || !ReferenceEquals(lifetime, run)) { await ReleaseAsync(registered); run.Dispose(); return; }
            lease = registered; changed(true, "Phone control enabled for one hour. Local Stop disconnects it.");
            _ = PumpAsync(run, registered);
        }
        catch { if (ReferenceEquals(lifetime, run)) { lifetime = null; lease = null; } run.Cancel(); run.Dispose(); throw; }
    }

    private async Task PumpAsync(CancellationTokenSource run, RemoteLease connected)
    {
        var seen = new Dictionary<Guid, RemoteAcknowledgement>(); RemoteAcknowledgement? acknowledgement = null;
        var endMessage = "Phone control expired. Enable it again to reconnect.";
        // A cancelled run returns quietly, the 12-second deadline maps to the timeout message and
        // any other failure to the connection-lost message; when the one-hour timer fires,
        // lifetime still equals run, so finally reports expiry.
        try
        {
            while (!run.IsCancellationRequested && DateTimeOffset.UtcNow < connected.ExpiresAt)
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(run.Token); deadline.CancelAfter(TimeSpan.FromSeconds(12));
                var status = await readStatus(deadline.Token);
                // Each poll carries the acknowledgement from the previous round; with no new
                // command it keeps its last value and is sent again.
                var response = await api.PollAsync(connected, new RemotePoll(1, status, acknowledgement), deadline.Token);
                run.Token.ThrowIfCancellationRequested();
                // For a repeated command id TryGetValue reloads the stored acknowledgement, so
                // handle never runs twice for the same command.
                if (response.Command is { } command && !seen.TryGetValue(command.Id, out acknowledgement))
                {
                    // Checks run in order: expired, then a forbidden autonomous start, then an
                    // unknown kind; only a command passing all three reaches handle, which gets
                    // the run token rather than the 12-second deadline.
                    if (command.ExpiresAt <= DateTimeOffset.UtcNow)
                        acknowledgement = new RemoteAcknowledgement(command.Id, false, "Expired command; send it again.");
                    else if (command.Kind == "start" && command.Mode == "autonomous" && !allowAutonomous)
                        acknowledgement = new RemoteAcknowledgement(command.Id, false, "Autonomous phone tasks are not allowed on this PC.");
                    else if (command.Kind is not ("start" or "pause" or "resume" or "stop" or "check"))
                        acknowledgement = new RemoteAcknowledgement(command.Id, false, "Unsupported remote command.");
                    else acknowledgement = await handle(command, run.Token);
                    seen[command.Id] = acknowledgement;
                    // After 500 distinct commands the pump returns and the session ends with the
                    // expiry message.
                    if (seen.Count >= 500) return;
                }
                await Task.Delay(pollInterval ?? TimeSpan.FromSeconds(2), run.Token);
            }
        }
        catch (OperationCanceledException) when (run.IsCancellationRequested) { return; }
        catch (OperationCanceledException) { endMessage = "Phone connection timed out. The task is paused; enable phone control again on this PC."; }
        catch (Exception e) when (e is not OutOfMemoryException) { endMessage = "Phone connection lost. The task is paused; enable phone control again on this PC."; return; }
        finally
        {
            if (ReferenceEquals(lifetime, run))
            {
                lifetime = null; lease = null; run.Cancel();
                changed(false, endMessage);
            }
            // The lease is released in every case, under ReleaseAsync's own five-second limit,
            // since run may already be cancelled.
            await ReleaseAsync(connected);
            run.Dispose();
        }
    }

    private async Task ReleaseAsync(RemoteLease connected)
    {
        try { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)); await api.DisconnectAsync(connected, timeout.Token); }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    public void Disable()
    {
        // State is cleared before cancelling, so the pump's finally sees a different lifetime and
        // does not report a second time; changed is called even when nothing was enabled.
        var active = lifetime; lifetime = null; lease = null; allowAutonomous = false;
        active?.Cancel(); changed(false, "Phone control is off.");
    }
    /// <summary>
    /// Dispose does not wait for the lease release, which the pump does after cancellation.
    /// </summary>
    public void Dispose() => Disable();
}
