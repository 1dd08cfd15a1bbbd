/*
 * Positional records for a remote exchange: a registration, a lease, a poll carrying status and a
 * command acknowledgement, and a poll response holding at most one command; the top-level messages
 * expose SchemaVersion through IVersioned.
 */
using System;

namespace DesktopGuide.Core;

public sealed record RemoteRegistration(
    int SchemaVersion,
    Guid DeviceId,
    string Label,
    bool AllowAutonomous)
    : IVersioned;

public sealed record RemoteLease(int SchemaVersion, Guid ConnectionId, string DesktopKey, DateTimeOffset ExpiresAt) : IVersioned;
public sealed record RemoteStatus(string State, string Mode, bool Busy, string Instruction, string Notice, bool CanResume, bool CanCheck);
public sealed record RemoteAcknowledgement(Guid CommandId, bool Accepted, string Message);
public sealed record RemotePoll(int SchemaVersion, RemoteStatus Status, RemoteAcknowledgement Acknowledgement) : IVersioned;
/// <summary>Mode is set only for a start command.</summary>
public sealed record RemoteCommand(Guid Id, string Kind, string? Mode, DateTimeOffset ExpiresAt);
/// <summary>
/// Command is null when the response carries no command.
/// </summary>
public sealed record RemotePollResponse(int SchemaVersion, RemoteCommand? Command) : IVersioned;
