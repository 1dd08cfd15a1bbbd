/*
 * Waits on one loopback TCP port for the browser's OAuth redirect, reads the request line and
 * headers by hand, and checks path, host, port, state and code before handing the code back.
 * ReceiveCodeAsync returns the code at once, while CompleteSignInAsync first runs a completion
 * callback so the browser page reflects its outcome. Both go through ReceiveAsync, which tolerates
 * a few connections on other paths, and RespondAsync, which writes a small HTML page. The listener
 * starts in the constructor and stops only in Dispose.
 */
namespace DesktopGuide.Platform;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DesktopGuide.Core;

/// <summary>Receives one OAuth callback on an exact loopback host/port/path with a CSRF state.</summary>
public sealed class LoopbackCallback : IDisposable
{
    private readonly TcpListener listener;
    private readonly Uri callback;
    public LoopbackCallback(Uri callback)
    {
        // Uri.IsLoopback accepts localhost and loopback addresses; any other host, or an https
        // callback, is refused before a socket is opened.
        if (!callback.IsLoopback || callback.Scheme != "http" || callback.Port <= 0)
        {
            throw new SafetyException("OAuth callback must be HTTP loopback");
        }

        this.callback = callback;
        // Windows can separately assign 127.0.0.1:<port> and [::1]:<port>.
        // Bind the host that the redirect names.
        listener = new TcpListener(IPAddress.IPv6Loopback, callback.Port);
        if (callback.Host == "127.0.0.1" || callback.Host == "localhost")
        {
            listener = new TcpListener(IPAddress.Loopback, callback.Port);
        }
        // Browsers may pre-open probe connections on the same loopback port
        // before the real GET; keep a few pending accepts.
        listener.Start(4);
    }

    public Task<string> ReceiveCodeAsync(string expectedState, CancellationToken cancellation) =>
        ReceiveAsync(expectedState, null, cancellation);

    /// <summary>Answers the browser only after the completion callback has finished.</summary>
    public async Task CompleteSignInAsync(
        string expectedState,
        Func<string, CancellationToken, Task> complete,
        CancellationToken cancellation
    ) => await ReceiveAsync(expectedState, complete, cancellation);

    private async Task<string> ReceiveAsync(
        string expectedState,
        Func<string, CancellationToken, Task>? complete,
        CancellationToken cancellation
    )
    {
        // Allows at most eight accepted connections; only wrong-path requests loop again, since
        // every other outcome returns the code or throws.
        for (var noiseConnections = 0; noiseConnections < 8; noiseConnections++)
        {
            using var client = await listener.AcceptTcpClientAsync(cancellation);
            // The five-second budget covers only the header reads below; the accept and the
            // responses use the caller's token.
            using var connectionBudget = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // A silent or slow sender fails the receive after a bounded wait.
            connectionBudget.CancelAfter(TimeSpan.FromSeconds(5));
            await using var stream = client.GetStream();

            var bytes = new List<byte>();
            var one = new byte[1];
            // Reads one byte at a time so it stops exactly at the blank line that ends the
            // headers, never reading a body, and caps the request at 8192 bytes; a peer that
            // closes early ends the read with whatever arrived.
            while (bytes.Count < 8192)
            {
                var read = await stream.ReadAsync(one, connectionBudget.Token);
                if (read == 0)
                {
                    break;
                }
                bytes.Add(one[0]);
                if (bytes.Count >= 4 && bytes[^4] == '\r' && bytes[^3] == '\n' && bytes[^2] == '\r' && bytes[^1] == '\n')
                {
                    break;
                }
            }

            var first = Encoding.ASCII.GetString(bytes.ToArray()).Split("\r\n")[0].Split(' ');
            // A request line such as GET /cb?code=abc&state=xyz HTTP/1.1 passes; a target starting
            // with // is a network-path reference that new Uri below would resolve against a
            // different host, so it is rejected with the other malformed forms.
            if (bytes.Count >= 8192 || first.Length != 3 || first[0] != "GET" || !first[1].StartsWith('/') || first[1].StartsWith("//") || first[2] != "HTTP/1.1")
            {
                await RespondAsync(stream, false, "This isn't a valid sign-in request. Try again from Desktop Guide.", cancellation);
                throw new SafetyException("Invalid OAuth callback request");
            }

            // Resolving the path-only target against callback supplies the scheme, host and port,
            // and AbsolutePath excludes the query, so /cb?code=abc matches a callback path of /cb.
            var requestUri = new Uri(callback, first[1]);
            if (requestUri.AbsolutePath != callback.AbsolutePath)
            {
                // Requests on other paths are answered and ignored.
                await RespondAsync(stream, false, "Return to Desktop Guide to start sign-in.", cancellation);
                continue;
            }
            try
            {
                var query = new Dictionary<string, string>();
                // Each pair needs an = and a key not seen before, so state=a&state=b or a bare
                // flag throws; empty segments from && are dropped and keys and values are
                // percent-decoded.
                foreach (var pair in requestUri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = pair.Split('=', 2);
                    if (parts.Length != 2 || !query.TryAdd(Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1])))
                    {
                        throw new SafetyException("Duplicate or invalid OAuth callback parameter");
                    }
                }

                // Host, port and state must match the expected callback.
                if (requestUri.Host != callback.Host ||
                    requestUri.Port != callback.Port ||
                    !query.TryGetValue("state", out var state) || state != expectedState)
                {
                    throw new SafetyException("Sign-in callback validation failed");
                }
                // An error parameter is honoured only after the state matches, so a mismatched
                // state still reports a validation failure.
                if (query.ContainsKey("error"))
                {
                    throw new SafetyException("Sign-in was cancelled in your browser. Try again from Desktop Guide.");
                }
                // A present but empty code, as in code=, passes parsing and is rejected here, as
                // is one longer than 4096 characters.
                if (!query.TryGetValue("code", out var code) || string.IsNullOrWhiteSpace(code) || code.Length > 4096)
                {
                    throw new SafetyException("Sign-in callback validation failed");
                }

                // The completion runs before any response is written; if it throws, the catch
                // below sends the failure page instead of the success page.
                if (complete is not null)
                {
                    await complete(code, cancellation);
                }

                try
                {
                    await RespondAsync(
                        stream,
                        true,
                        complete is null ? "Return to Desktop Guide to finish sign-in." : "Your account is ready. Return to Desktop Guide to choose your lesson.",
                        cancellation
                    );
                }
                catch (Exception e) when (e is IOException or OperationCanceledException)
                {
                    // A browser gone by now does not undo a finished sign-in or a valid code.
                }
                return code;
            }
            catch (Exception)
            {
                // Every failure after the path check, including a throwing completion callback,
                // gets a 400 page before the original exception is rethrown.
                try
                {
                    await RespondAsync(stream, false, "Sign-in couldn't be completed. Return to Desktop Guide for the next step, then try again.", cancellation);
                }
                catch (Exception e) when (e is IOException or OperationCanceledException)
                {
                    // A disconnected browser must not replace the original failure.
                }
                throw;
            }
        }

        // Reached only when all eight accepted connections asked for other paths.
        throw new SafetyException("Too many unrelated callback requests. Start sign-in again.");
    }
    private static async Task RespondAsync(Stream stream, bool success, string message, CancellationToken cancellation)
    {
        var title = success ? "Return to your guide." : "Let's try that again.";
        // Title and message come only from the fixed strings passed within this class; the success
        // page adds the numbered next steps.
        var html = "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>Desktop Guide · Sign in</title><style>body{margin:0;background:#F5F4EE;color:#193B34;font:16px 'Segoe UI',sans-serif;display:grid;min-height:100vh;place-items:center}main{max-width:540px;padding:48px}strong{font-size:18px}h1{font:48px Georgia,serif;letter-spacing:-1px;margin:36px 0 18px}p{line-height:1.7;color:#546660}ol{padding-left:22px;line-height:2.2}small{display:block;margin-top:36px;color:#546660;border-top:1px solid #DADFD4;padding-top:20px}</style></head><body><main><strong>Desktop Guide</strong><h1>" + title + "</h1><p>" + message + "</p>" + (success ? "<ol><li>Return to the Desktop Guide window.</li><li>Choose what you'd like to learn.</li><li>Preview your selected window, then start.</li></ol>" : "<p>Start a new sign-in from the app. You can close this tab.</p>") + "<small>Signing in doesn't start screen observation or grant control.</small></main></body></html>";
        var status = success ? "200 OK" : "400 Bad Request";
        // Content-Length counts UTF-8 bytes rather than characters because the page holds
        // non-ASCII text such as the middle dot in the title; Connection: close ends the exchange
        // after this one response.
        var response = Encoding.UTF8.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'; style-src 'unsafe-inline'; base-uri 'none'; frame-ancestors 'none'\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\nContent-Length: {Encoding.UTF8.GetByteCount(html)}\r\n\r\n{html}");
        await stream.WriteAsync(response, cancellation);
    }
    public void Dispose() => listener.Stop();
}
