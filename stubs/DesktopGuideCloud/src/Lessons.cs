// Stand-in for the lesson service (provider "mock"), for runs and tests on this machine only. It
// does not interpret the screen: its steps are grounded in the uploaded observation's ids and size,
// and a step counts as done when the uploaded frame's bytes differ from the last upload.
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using DesktopGuide.Core;

namespace DesktopGuide.Cloud;

public static class Lessons
{
    /// <summary>Confirmed steps after which a lesson completes.</summary>
    private const int Steps = 3;

    private sealed class Lesson(SessionView view)
    {
        public SessionView View = view;
        public byte[]? Frame;
        public int Confirmed;
        public Guid StepId = Guid.NewGuid();
    }

    private sealed class Connection(RemoteLease lease, string label)
    {
        public readonly RemoteLease Lease = lease;
        public readonly string Label = label;
        public readonly Queue<RemoteCommand> Commands = new();
        public RemoteStatus? Status;
        public RemoteAcknowledgement? Acknowledgement;
    }

    /// <summary>A phone command that a run queues for a connection; Mode only for "start".</summary>
    public sealed record CommandRequest(string Kind, string? Mode);

    public static void Map(RouteGroupBuilder v1)
    {
        var sessions = new ConcurrentDictionary<Guid, Lesson>();
        var connections = new ConcurrentDictionary<Guid, Connection>();

        // Changes one session under its lock; a version other than the current one is stale.
        IResult Change(Guid id, int version, Func<Lesson, IResult> change)
        {
            if (!sessions.TryGetValue(id, out var lesson)) return Results.NotFound();
            lock (lesson)
                return version == lesson.View.SessionVersion ? change(lesson) : Results.Conflict("Stale session version");
        }

        // The account probe: this stand-in has no lesson catalogue.
        v1.MapGet("/lessons", () => Array.Empty<string>());
        v1.MapPost("/sessions", (SessionCreate create) =>
        {
            var view = new SessionView(1, Guid.NewGuid(), create.DeviceId, create.Goal, create.Mode, create.Language,
                create.DetailLevel, create.ScopeId, 1, "ACTIVE", create.LessonId, create.SaveProgress, 0,
                DateTimeOffset.UtcNow, "mock", null);
            sessions[view.Id] = new Lesson(view);
            return view;
        });
        v1.MapGet("/sessions/{id:guid}", (Guid id) =>
            sessions.TryGetValue(id, out var lesson) ? Results.Json(lesson.View) : Results.NotFound());
        v1.MapDelete("/sessions/{id:guid}", (Guid id) => sessions.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());
        v1.MapPost("/sessions/{id:guid}/{intent:regex(^(pause|resume|stop)$)}", (Guid id, string intent, SessionIntent body) =>
            Change(id, body.SessionVersion, lesson =>
            {
                if (lesson.View.State is "STOPPED" or "COMPLETED" && intent != "stop")
                    return Results.Conflict("The session has ended");
                lesson.View = lesson.View with
                {
                    State = intent switch { "pause" => "PAUSED", "resume" => "ACTIVE", _ => "STOPPED" },
                    SessionVersion = lesson.View.SessionVersion + 1
                };
                return Results.Json(lesson.View);
            }));
        v1.MapPost("/sessions/{id:guid}/turns", async (Guid id, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var turn = JsonSerializer.Deserialize<TurnRequest>(form["turn"].ToString(), WireJson.Options);
            if (turn is null || form.Files["frame"] is not { } file) return Results.BadRequest("A turn needs the parts turn and frame");
            using var copy = new MemoryStream();
            await file.CopyToAsync(copy);
            var png = copy.ToArray();
            // The frame must be a PNG of the size the observation states.
            if (png.Length < 24 || BinaryPrimitives.ReadUInt64BigEndian(png) != 0x89504E470D0A1A0A ||
                BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)) != turn.Observation.ImageWidth ||
                BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)) != turn.Observation.ImageHeight)
                return Results.BadRequest("The frame does not match the observation");
            return Change(id, turn.SessionVersion, lesson => Turn(lesson, turn, png));
        });
        v1.MapPost("/sessions/{id:guid}/questions", (Guid id, QuestionRequest question) =>
            Change(id, question.SessionVersion, lesson => Results.Json(new QuestionResponse(
                lesson.View.PendingStep is { } step
                    ? $"About \"{question.Text}\": {step.Instruction} Look for {step.Target.VisibleLabel}, outlined on your screen."
                    : lesson.View.State == "COMPLETED"
                        ? $"About \"{question.Text}\": the lesson is complete; all {Steps} steps were confirmed."
                        : $"About \"{question.Text}\": there is no step yet. Choose a window and start, and I'll answer from it.",
                "mock"))));
        v1.MapPost("/sessions/{id:guid}/events", (Guid id, LearnerEvent learnerEvent) =>
            sessions.ContainsKey(id) ? Results.NoContent() : Results.NotFound());
        // Transcription hands the WAV to Debian's pocketsphinx, speech hands the text to espeak-ng.
        v1.MapPost("/transcriptions", async (HttpRequest request) =>
        {
            var wav = Path.GetTempFileName();
            try
            {
                await using (var file = File.Create(wav)) await request.Body.CopyToAsync(file);
                var header = new byte[28];
                await using (var file = File.OpenRead(wav)) await file.ReadAtLeastAsync(header, 28, false);
                // The FFT must cover one 25.6 ms frame at the clip's sample rate.
                var rate = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(24));
                var fft = 512;
                while (fft < rate * 0.025625) fft *= 2;
                var text = await Run("pocketsphinx_continuous", ["-infile", wav, "-samprate", rate.ToString(), "-nfft", fft.ToString()], "");
                return Results.Text(System.Text.Encoding.UTF8.GetString(text).Trim(), "text/plain");
            }
            finally { File.Delete(wav); }
        });
        v1.MapPost("/speech", async (HttpRequest request) =>
            Results.Bytes(await Run("espeak-ng", ["--stdout"], await new StreamReader(request.Body).ReadToEndAsync()), "audio/wav"));
        v1.MapPost("/browser-plans", (BrowserPlanRequest plan) =>
        {
            var address = Regex.Match(plan.Goal, @"\bhttps?://\S+|\b(?:[a-z0-9-]+\.)+[a-z]{2,}(?:/\S*)?", RegexOptions.IgnoreCase);
            return address.Success
                ? new BrowserPlanResponse(1, "open_browser", "edge", address.Value.Contains("://") ? address.Value : "https://" + address.Value, null, "mock")
                : new BrowserPlanResponse(1, "choose_window", null, null, "The goal names no web address. Choose the window to guide.", "mock");
        });

        // Phone control: one queue of commands and the last status per lease.
        IResult Remote(Guid id, HttpRequest request, Func<Connection, IResult> use)
        {
            if (!connections.TryGetValue(id, out var connection) || connection.Lease.ExpiresAt <= DateTimeOffset.UtcNow ||
                request.Headers["X-Desktop-Key"] != connection.Lease.DesktopKey)
                return Results.NotFound();
            lock (connection) return use(connection);
        }
        v1.MapPost("/remote/registrations", (RemoteRegistration registration) =>
        {
            var lease = new RemoteLease(1, Guid.NewGuid(), Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24)), DateTimeOffset.UtcNow.AddHours(1));
            connections[lease.ConnectionId] = new Connection(lease, registration.Label);
            return lease;
        });
        // The head command stays queued until a poll acknowledges it.
        v1.MapPost("/remote/{id:guid}/poll", (Guid id, RemotePoll poll, HttpRequest request) => Remote(id, request, connection =>
        {
            connection.Status = poll.Status;
            if (poll.Acknowledgement is { } acknowledgement && connection.Commands.TryPeek(out var head) && head.Id == acknowledgement.CommandId)
            {
                connection.Acknowledgement = acknowledgement;
                connection.Commands.Dequeue();
            }
            return Results.Json(new RemotePollResponse(1, connection.Commands.TryPeek(out var next) ? next : null));
        }));
        v1.MapDelete("/remote/{id:guid}", (Guid id, HttpRequest request) =>
            Remote(id, request, connection => connections.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound()));
        // How a run drives phone control: list the connections, then queue a command for one.
        v1.MapGet("/remote", () => connections.Values.Select(c => new
        {
            c.Lease.ConnectionId, c.Label, c.Status, c.Acknowledgement, Pending = c.Commands.Count
        }));
        v1.MapPost("/remote/{id:guid}/commands", (Guid id, CommandRequest command) =>
        {
            if (!connections.TryGetValue(id, out var connection)) return Results.NotFound();
            var queued = new RemoteCommand(Guid.NewGuid(), command.Kind, command.Mode, DateTimeOffset.UtcNow.AddMinutes(2));
            lock (connection) connection.Commands.Enqueue(queued);
            return Results.Json(queued);
        });
    }

    /// <summary>
    /// Verifies the previous step (CONFIRMED when the frame changed, else NOT_YET), answers one
    /// step above the version sent, and proposes a low-risk click in demonstrate and autonomous
    /// sessions. A locate turn re-grounds the current step and changes nothing else.
    /// </summary>
    private static IResult Turn(Lesson lesson, TurnRequest turn, byte[] png)
    {
        if (lesson.View.State != "ACTIVE") return Results.Conflict("The session is not active");
        var observation = turn.Observation;
        var changed = lesson.Frame is null || !png.AsSpan().SequenceEqual(lesson.Frame);
        lesson.Frame = png;
        Evidence[] evidence = [new(observation.Id, $"Frame of observation {observation.Id}, {observation.ImageWidth}x{observation.ImageHeight} pixels, " +
            (changed ? "differs from the previous upload" : "is the same as the previous upload"))];
        var locate = turn.EventKind == "locate";
        VerificationResult? verification = null;
        if (turn.PreviousStep is { } previous && !locate)
        {
            verification = changed
                ? new VerificationResult("CONFIRMED", evidence, [], null)
                : new VerificationResult("NOT_YET", evidence, previous.Postconditions, "The window hasn't changed yet. Do the step, then check the screen.");
            if (changed) { lesson.Confirmed++; lesson.StepId = Guid.NewGuid(); }
        }
        var completed = lesson.Confirmed >= Steps;
        var number = Math.Min(lesson.Confirmed + 1, Steps);
        var left = 0.1 + 0.25 * (number - 1);
        var step = new GuidanceStep(lesson.StepId, observation.Id, $"Step {number} of {Steps}: click the outlined area.",
            $"Toward \"{lesson.View.Goal}\". Stand-in guidance: the screen was not interpreted.",
            new Target("rectangle", "normalized_source_image", observation.GeometryId, new Bounds(left, 0.4, left + 0.2, 0.5), $"Area {number}"),
            "click", [new Postcondition("screen_changed", $"The window shows the result of step {number}")], [], evidence, []);
        var (x, y) = step.Target.Bounds.Center;
        var proposal = lesson.View.Mode is "demonstrate" or "autonomous" && !locate && !completed
            ? new ActionProposal(Guid.NewGuid(), observation.Id, observation.GeometryId, new InputAction("click", x, y, "left"), $"Clicks area {number}", "low", false)
            : null;
        lesson.View = lesson.View with
        {
            SessionVersion = lesson.View.SessionVersion + 1, CompletedSteps = lesson.Confirmed,
            State = completed ? "COMPLETED" : "ACTIVE", PendingStep = completed ? null : step
        };
        return Results.Json(new TurnResponse(1, lesson.View.Id, lesson.View.SessionVersion, turn.TurnId, observation.Id,
            "mock", step, verification!, proposal, completed));
    }

    /// <summary>Runs a program with input on standard input and returns its standard output.</summary>
    private static async Task<byte[]> Run(string program, string[] arguments, string input)
    {
        var start = new ProcessStartInfo(program, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        using var output = new MemoryStream();
        var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
        await process.StandardInput.WriteAsync(input);
        process.StandardInput.Close();
        await Task.WhenAll(copy, error);
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{program} failed: {await error}");
        return output.ToArray();
    }
}
