using System.Net;
using System.Net.Sockets;
using DesktopGuide.Core;
using DesktopGuide.Platform;

namespace DesktopGuide.Tests;

public class LoopbackCallbackTests
{
    private static readonly HttpClient Browser = new(new SocketsHttpHandler { UseProxy = false });

    private static (LoopbackCallback Callback, string Base) Listen()
    {
        // Port 0 lets the OS pick a free port. The probe is then stopped so the callback can
        // listen on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return (new LoopbackCallback(new Uri($"http://127.0.0.1:{port}/callback")), $"http://127.0.0.1:{port}");
    }

    [Fact]
    public async Task SignInCompletesWithTheCodeBeforeTheBrowserIsAnswered()
    {
        var (callback, origin) = Listen();
        using var _ = callback;
        string? completed = null;
        var signIn = callback.CompleteSignInAsync("state-1", (code, _) => { completed = code; return Task.CompletedTask; }, CancellationToken.None);
        // A request to another path gets 400 and does not end the sign-in, so the later callback
        // still completes it.
        Assert.Equal(HttpStatusCode.BadRequest, (await Browser.GetAsync(origin + "/favicon.ico")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Browser.GetAsync(origin + "/callback?state=state-1&code=abc%20d")).StatusCode);
        await signIn;
        // The completion delegate gets the decoded code: "abc%20d" becomes "abc d".
        Assert.Equal("abc d", completed);
    }

    /// <summary>
    /// Wrong state, missing code, an error parameter and a repeated code each get 400 and fail the
    /// sign-in with SafetyException. The delegate throws a different exception, so reaching it
    /// would fail the test.
    /// </summary>
    [Theory]
    [InlineData("state=other&code=abc")]
    [InlineData("state=state-1")]
    [InlineData("state=state-1&error=access_denied&code=abc")]
    [InlineData("state=state-1&code=abc&code=evil")]
    public async Task AForgedOrFailedCallbackIsRefused(string query)
    {
        var (callback, origin) = Listen();
        using var _ = callback;
        var signIn = callback.CompleteSignInAsync("state-1", (_, _) => throw new InvalidOperationException("completed"), CancellationToken.None);
        Assert.Equal(HttpStatusCode.BadRequest, (await Browser.GetAsync(origin + "/callback?" + query)).StatusCode);
        await Assert.ThrowsAsync<SafetyException>(() => signIn);
    }

    /// <summary>
    /// An https scheme or a non-loopback host is refused in the constructor.
    /// </summary>
    [Theory]
    [InlineData("https://127.0.0.1:5000/callback")]
    [InlineData("http://example.test:5000/callback")]
    public void OnlyPlainHttpLoopbackIsAccepted(string uri) => Assert.Throws<SafetyException>(() => new LoopbackCallback(new Uri(uri)));
}
