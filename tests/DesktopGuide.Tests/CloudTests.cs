using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using DesktopGuide.App.Services;
using DesktopGuide.Cloud;
using DesktopGuide.Core;
using DesktopGuide.Platform;
using Microsoft.AspNetCore.Builder;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace DesktopGuide.Tests;

/// <summary>The lesson and sign-in stand-in on free loopback ports, with 30-second access tokens.</summary>
public sealed class CloudStandIn : IAsyncLifetime
{
    private readonly string pem = Path.GetTempFileName();
    private WebApplication host = null!;
    public string Http = "", Https = "";
    public X509Certificate2 Certificate = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose free ports. The certificate file starts empty and is read
        // only after start, once the host has written its HTTPS certificate there. The refresh
        // test relies on the 30-second token lifetime.
        host = CloudHost.Build(["--urls", "http://127.0.0.1:0;https://127.0.0.1:0", "--CertificateFile", pem,
            "--AccessTokenLifetime", "30", "--Logging:LogLevel:Default", "Warning"]);
        await host.StartAsync();
        // Urls holds the bound addresses, with real port numbers, only after StartAsync.
        Http = host.Urls.First(url => url.StartsWith("http:"));
        Https = host.Urls.First(url => url.StartsWith("https:"));
        Certificate = X509Certificate2.CreateFromPem(File.ReadAllText(pem));
    }

    public async Task DisposeAsync()
    {
        await host.DisposeAsync();
        File.Delete(pem);
    }
}

public sealed class CloudTests(CloudStandIn cloud) : IClassFixture<CloudStandIn>
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Gives a fixed access token; a null token makes it report itself as the mock login.
    /// </summary>
    private sealed class TokenLogin(string? token) : ILoginSession
    {
        public bool SignedIn => true;
        public bool IsMock => token is null;
        public string? AccountName => null;
        public bool RememberMe { get; set; }
        public event Action? Changed { add { } remove { } }
        public Task SignInAsync(CancellationToken cancellation) => Task.CompletedTask;
        public Task SignOutAsync() => Task.CompletedTask;
        public Task<string?> GetAccessAsync(CancellationToken cancellation) => Task.FromResult(token);
    }

    /// <summary>
    /// Answers every request with the given status and no body, and keeps the request for
    /// inspection.
    /// </summary>
    private sealed class Answer(HttpStatusCode status) : HttpMessageHandler
    {
        public HttpRequestMessage? Seen;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            Seen = request;
            return Task.FromResult(new HttpResponseMessage(status));
        }
    }

    /// <summary>An observation and a frame whose PNG header states the observation's size.</summary>
    private static (Observation, ScreenFrame) Frame(Guid scope, byte variant)
    {
        var observation = new Observation(Guid.NewGuid(), scope, Guid.NewGuid(), 640, 480, true);
        var png = new byte[34];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 }.CopyTo(png, 0);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), 640);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), 480);
        png[33] = variant;
        return (observation, new ScreenFrame(observation, null!, png, "digest"));
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        // The port is freed again so the callback listener can bind it.
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task Lesson_calls_reach_the_service_and_read_its_answers()
    {
        var api = new GuidanceApiClient(new PublicConfiguration { ApiOrigin = cloud.Http }, new TokenLogin(null));
        var scope = Guid.NewGuid();
        var session = await api.CreateAsync(new SessionCreate(1, Guid.NewGuid(), "Rename a file", "demonstrate", "en", "standard", scope, false, null), None);
        var (observation, frame) = Frame(scope, 1);
        // In a demonstrate session the start turn carries a click proposal, and the reply's
        // version is one above the one sent.
        var first = await api.TurnAsync(session.Id, new TurnRequest(1, Guid.NewGuid(), session.SessionVersion, observation, "start", null, null), frame, None);
        Assert.Equal((session.SessionVersion + 1, observation.Id), (first.SessionVersion, first.Step.SourceObservationId));
        Assert.Equal(observation.GeometryId, first.ActionProposal!.GeometryId);
        var (next, changed) = Frame(scope, 2);
        var second = await api.TurnAsync(session.Id, new TurnRequest(1, Guid.NewGuid(), first.SessionVersion, next, "activity", first.Step, null), changed, None);
        Assert.Equal("CONFIRMED", second.Verification.Status);
        // A stale version is refused.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.TurnAsync(session.Id,
            new TurnRequest(1, Guid.NewGuid(), first.SessionVersion, next, "activity", second.Step, null), changed, None));
        Assert.Contains("Where is it?", (await api.QuestionAsync(session.Id, second.SessionVersion, "Where is it?", None)).Answer);
        await api.EventAsync(session.Id, new LearnerEvent(1, Guid.NewGuid(), 1, 1, second.SessionVersion, "dispatch", first.ActionProposal.Id, "dispatched"), None);
        // Pausing raises the version again, after the turn and question used
        // second.SessionVersion.
        Assert.Equal("PAUSED", (await api.IntentAsync(session.Id, "pause", second.SessionVersion, None)).State);
        Assert.Equal("PAUSED", (await api.GetAsync(session.Id, None)).State);
        await api.DeleteAsync(session.Id, None);
        // A deleted session answers 404, which the client raises as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetAsync(session.Id, None));

        var plan = await api.PlanAsync("Book a seat on trains.example.org", None);
        Assert.Equal(("open_browser", "https://trains.example.org"), (plan.Decision, plan.Address));
        Assert.Equal("choose_window", (await api.PlanAsync("Rename a file", None)).Decision);
    }

    [Fact]
    public async Task Phone_control_polls_and_disconnects_with_the_desktop_key()
    {
        var api = new GuidanceApiClient(new PublicConfiguration { ApiOrigin = cloud.Http }, new TokenLogin(null));
        var lease = await api.RegisterAsync(new RemoteRegistration(1, Guid.NewGuid(), "Test PC", false), None);
        using var driver = new HttpClient { BaseAddress = new Uri(cloud.Http) };
        (await driver.PostAsJsonAsync($"/v1/remote/{lease.ConnectionId}/commands", new { kind = "check" })).EnsureSuccessStatusCode();
        var status = new RemoteStatus("Off", "guide", false, "", "", false, false);
        // A poll without an acknowledgement gets the head command, which stays queued until
        // acknowledged.
        var command = (await api.PollAsync(lease, new RemotePoll(1, status, null!), None)).Command!;
        Assert.Equal("check", command.Kind);
        var acknowledged = new RemotePoll(1, status, new RemoteAcknowledgement(command.Id, true, "Checked"));
        // Acknowledging the head removes it, leaving no command to send.
        Assert.Null((await api.PollAsync(lease, acknowledged, None)).Command);
        // Without the right key the lease is not found.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.PollAsync(lease with { DesktopKey = "guess" }, acknowledged, None));
        await api.DisconnectAsync(lease, None);
        await Assert.ThrowsAsync<HttpRequestException>(() => api.PollAsync(lease, acknowledged, None));
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, typeof(SignInException))]
    [InlineData(HttpStatusCode.ServiceUnavailable, typeof(HttpRequestException))]
    public async Task Rejections_become_sign_in_errors_and_server_errors_stay_retryable(HttpStatusCode status, Type expected)
    {
        var handler = new Answer(status);
        // The handler answers every request, so port 9 is never contacted.
        var api = new GuidanceApiClient(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:9") }, new TokenLogin("issued"));
        Assert.IsType(expected, await Record.ExceptionAsync(() => api.GetAsync(Guid.NewGuid(), None)));
        Assert.Equal("Bearer issued", handler.Seen!.Headers.Authorization!.ToString());
    }

    [Theory]
    [InlineData(HttpStatusCode.ServiceUnavailable, typeof(HttpRequestException))]
    [InlineData(HttpStatusCode.BadRequest, typeof(SignInException))]
    public async Task A_refresh_the_server_fails_keeps_the_sign_in_and_a_rejected_one_ends_it(HttpStatusCode status, Type expected)
    {
        // The handler stands in for the token endpoint, so the domain is never contacted; the
        // saved refresh token is presented on the first call.
        using var login = new CognitoLogin(new PublicConfiguration { AuthMode = "cognito", CognitoDomain = "http://127.0.0.1:9" },
            new HttpClient(new Answer(status)), "saved-refresh", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin"));
        Assert.IsType(expected, await Record.ExceptionAsync(() => login.GetAccessAsync(None)));
        // A kept refresh token is presented again; a rejected one is gone, so sign-in is asked for.
        Assert.IsType(expected, await Record.ExceptionAsync(() => login.GetAccessAsync(None)));
    }

    [Fact]
    public async Task Cognito_signs_in_with_pkce_refreshes_and_signs_out()
    {
        var config = new PublicConfiguration
        {
            ApiOrigin = cloud.Http, AuthMode = "cognito", CognitoDomain = cloud.Https + "/sign-in",
            CognitoIssuer = cloud.Https + "/sign-in", CognitoClientId = "desktop-guide-local",
            CallbackUri = $"http://127.0.0.1:{FreePort()}/callback"
        };
        Func<HttpRequestMessage, X509Certificate2?, X509Chain?, SslPolicyErrors, bool> trusted =
            (_, certificate, _, _) => certificate!.Thumbprint == cloud.Certificate.Thumbprint;
        var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = trusted });
        // Redirects are not followed, so the test itself sends the browser on to the callback.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = trusted });
        Task? browsing = null;
        using var login = new CognitoLogin(config, http, null, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin"),
            uri => browsing = Task.Run(async () =>
            {
                // The browser follows the sign-in page's redirect to the loopback callback.
                using var redirect = await browser.GetAsync(uri);
                using var callback = await browser.GetAsync(redirect.Headers.Location);
                Assert.Equal(HttpStatusCode.OK, callback.StatusCode);
            }),
            cancellation => new ConfigurationManager<OpenIdConnectConfiguration>(config.CognitoIssuer + "/.well-known/openid-configuration",
                new OpenIdConnectConfigurationRetriever(), new HttpDocumentRetriever(http)).GetConfigurationAsync(cancellation));
        await login.SignInAsync(None);
        // Awaiting the browser task surfaces its assertion failures here.
        await browsing!;
        Assert.True(login.SignedIn);
        // The account name comes from the ID token's email claim.
        Assert.Equal("learner@desktop-guide.test", login.AccountName);
        // 30-second tokens fall inside the 60-second margin, so each call refreshes.
        var first = await login.GetAccessAsync(None);
        var refreshed = await login.GetAccessAsync(None);
        Assert.NotEqual(first, refreshed);
        await new CloudConnection(config, login).CheckAsync(None);
        await login.SignOutAsync();
        Assert.False(login.SignedIn);
        // Sign-out revoked the refresh token and the access tokens issued from it.
        await Assert.ThrowsAsync<SignInException>(() => new CloudConnection(config, new TokenLogin(refreshed)).CheckAsync(None));
        await Assert.ThrowsAsync<SignInException>(() => login.GetAccessAsync(None));
    }

    [Fact]
    public async Task Account_check_reports_an_unavailable_service()
    {
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var serve = Task.Run(async () =>
        {
            using var client = await server.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // Replying only after part of the request has arrived keeps the 503 from reaching the
            // client before it has sent anything.
            await stream.ReadAtLeastAsync(new byte[4096], 16, false);
            await stream.WriteAsync("HTTP/1.1 503 Service Unavailable\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
        });
        var config = new PublicConfiguration { ApiOrigin = $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}" };
        await Assert.ThrowsAsync<HttpRequestException>(() => new CloudConnection(config, new TokenLogin(null)).CheckAsync(None));
        await serve;
    }
}
