using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using DesktopGuide.Core;
using DesktopGuide.Platform;

namespace DesktopGuide.App.Services;

/// <summary>
/// The lesson service's wire API below ApiOrigin. A bearer token goes with every request when the
/// sign-in has one; 401 and 403 become SignInException, and other failures, 5xx included, stay
/// HttpRequestException, which LessonController retries like a timeout.
/// </summary>
public sealed class GuidanceApiClient : IGuidanceApiClient, IBrowserPlanner, IRemoteAgentClient
{
    private readonly HttpClient http;
    private readonly ILoginSession login;

    // Absolute request paths replace any path in ApiOrigin, as in CloudConnection. A turn waits on
    // the guidance model, so the timeout is longer than the account probe's.
    public GuidanceApiClient(PublicConfiguration config, ILoginSession login)
        : this(new HttpClient { BaseAddress = new Uri(config.ApiOrigin), Timeout = TimeSpan.FromSeconds(60) }, login) { }

    internal GuidanceApiClient(HttpClient http, ILoginSession login)
    {
        this.http = http;
        this.login = login;
    }

    public Task<SessionView> CreateAsync(SessionCreate request, CancellationToken cancellation) =>
        ReadAsync<SessionView>(HttpMethod.Post, "/v1/sessions", Json(request), cancellation);

    public Task<SessionView> GetAsync(Guid session, CancellationToken cancellation) =>
        ReadAsync<SessionView>(HttpMethod.Get, $"/v1/sessions/{session}", null, cancellation);

    public Task<TurnResponse> TurnAsync(Guid session, TurnRequest request, ScreenFrame frame, CancellationToken cancellation)
    {
        var png = new ByteArrayContent(frame.Png);
        png.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        var content = new MultipartFormDataContent { { Json(request), "turn" }, { png, "frame", "frame.png" } };
        return ReadAsync<TurnResponse>(HttpMethod.Post, $"/v1/sessions/{session}/turns", content, cancellation);
    }

    public Task<SessionView> IntentAsync(Guid session, string intent, int version, CancellationToken cancellation) =>
        ReadAsync<SessionView>(HttpMethod.Post, $"/v1/sessions/{session}/{intent}", Json(new SessionIntent(1, version)), cancellation);

    /// <summary>QuestionResponse carries no schema version, so WireJson.Read does not apply.</summary>
    public async Task<QuestionResponse> QuestionAsync(Guid session, int version, string text, CancellationToken cancellation)
    {
        using var response = await SendAsync(HttpMethod.Post, $"/v1/sessions/{session}/questions",
            Json(new QuestionRequest(1, version, text)), cancellation);
        return JsonSerializer.Deserialize<QuestionResponse>(await response.Content.ReadAsStringAsync(cancellation), WireJson.Options)
            ?? throw new JsonException("Empty response");
    }

    public async Task EventAsync(Guid session, LearnerEvent request, CancellationToken cancellation)
    {
        using var response = await SendAsync(HttpMethod.Post, $"/v1/sessions/{session}/events", Json(request), cancellation);
    }

    public async Task<string> TranscribeAsync(byte[] wav, CancellationToken cancellation)
    {
        var audio = new ByteArrayContent(wav);
        audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        using var response = await SendAsync(HttpMethod.Post, "/v1/transcriptions", audio, cancellation);
        return await response.Content.ReadAsStringAsync(cancellation);
    }

    public async Task<byte[]> SynthesizeAsync(string text, CancellationToken cancellation)
    {
        using var response = await SendAsync(HttpMethod.Post, "/v1/speech",
            new StringContent(text, Encoding.UTF8, "text/plain"), cancellation);
        return await response.Content.ReadAsByteArrayAsync(cancellation);
    }

    public async Task DeleteAsync(Guid session, CancellationToken cancellation)
    {
        using var response = await SendAsync(HttpMethod.Delete, $"/v1/sessions/{session}", null, cancellation);
    }

    public Task<BrowserPlanResponse> PlanAsync(string goal, CancellationToken cancellation) =>
        ReadAsync<BrowserPlanResponse>(HttpMethod.Post, "/v1/browser-plans", Json(new BrowserPlanRequest(1, goal)), cancellation);

    public Task<RemoteLease> RegisterAsync(RemoteRegistration request, CancellationToken cancellation) =>
        ReadAsync<RemoteLease>(HttpMethod.Post, "/v1/remote/registrations", Json(request), cancellation);

    public Task<RemotePollResponse> PollAsync(RemoteLease lease, RemotePoll request, CancellationToken cancellation) =>
        ReadAsync<RemotePollResponse>(HttpMethod.Post, $"/v1/remote/{lease.ConnectionId}/poll", Json(request), cancellation, lease.DesktopKey);

    public async Task DisconnectAsync(RemoteLease lease, CancellationToken cancellation)
    {
        using var response = await SendAsync(HttpMethod.Delete, $"/v1/remote/{lease.ConnectionId}", null, cancellation, lease.DesktopKey);
    }

    private static JsonContent Json<T>(T value) => JsonContent.Create(value, options: WireJson.Options);

    private async Task<T> ReadAsync<T>(HttpMethod method, string path, HttpContent? content, CancellationToken cancellation,
        string? desktopKey = null) where T : IVersioned
    {
        using var response = await SendAsync(method, path, content, cancellation, desktopKey);
        return WireJson.Read<T>(await response.Content.ReadAsStringAsync(cancellation));
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content,
        CancellationToken cancellation, string? desktopKey = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        if (await login.GetAccessAsync(cancellation) is { } access)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        // Phone-control calls prove the lease with its desktop key.
        if (desktopKey is not null) request.Headers.Add("X-Desktop-Key", desktopKey);
        var response = await http.SendAsync(request, cancellation);
        if (response.IsSuccessStatusCode) return response;
        response.Dispose();
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new SignInException("You're signed in, but lesson access was rejected. Sign out, then sign in again.");
        throw new HttpRequestException($"The lesson service answered {(int)response.StatusCode}. Try again in a moment.", null, response.StatusCode);
    }
}
