/*
 * Signs a desktop user in through a browser-based OAuth authorization-code flow with PKCE against
 * a Cognito hosted domain, verifies the returned ID token, and keeps the access token in memory
 * while optionally storing the refresh token encrypted with ProtectedData for the current user.
 * SignInAsync runs the browser flow, GetAccessAsync returns a cached access token or refreshes it,
 * and SignOutAsync clears local state and revokes the refresh token. A credential epoch,
 * incremented by each sign-in start and each sign-out, lets an in-flight sign-in or refresh notice
 * it was superseded and discard its result. tokenGate serializes changes to the token fields, and
 * storageGate pairs the remember-me flag with the token file. In mock mode, sign-in only raises
 * Changed and GetAccessAsync returns null.
 */
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DesktopGuide.Platform;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace DesktopGuide.App.Services;

public sealed class CognitoLogin : ILoginSession, IDisposable
{
    private readonly PublicConfiguration config;
    private readonly HttpClient http;
    /// <summary>
    /// Async lock held while a refresh, a sign-in commit or a sign-out touches access, refresh and
    /// expires, so only one refresh POST runs at a time.
    /// </summary>
    private readonly SemaphoreSlim tokenGate = new(1);
    /// <summary>
    /// Guards rememberMe together with the token file, so turning RememberMe off cannot interleave
    /// with AcceptTokens writing the file.
    /// </summary>
    private readonly object storageGate = new();
    private readonly string tokenPath;
    private readonly Action<Uri> openBrowser;
    private readonly Func<CancellationToken, Task<OpenIdConnectConfiguration>> discover;
    private string? access, refresh;
    private DateTimeOffset expires;
    /// <summary>
    /// signInRunning is a 0/1 flag claimed with CompareExchange; credentialEpoch only ever grows.
    /// </summary>
    private int credentialEpoch, signInRunning;
    private bool rememberMe;

    /// <summary>
    /// Uses a 15-second HTTP timeout and keeps the encrypted refresh token under local application
    /// data.
    /// </summary>
    public CognitoLogin(PublicConfiguration config)
        : this(
            config,
            new HttpClient { Timeout = TimeSpan.FromSeconds(15) },
            null,
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "DesktopGuide",
                "refresh-token.bin"))
    {
    }

    /// <summary>
    /// Lets callers inject the HTTP client, a starting refresh token, the file path, the browser
    /// launcher and metadata discovery.
    /// </summary>
    internal CognitoLogin(
        PublicConfiguration config,
        HttpClient http,
        string? initialRefresh,
        string tokenPath,
        Action<Uri>? openBrowser = null,
        Func<CancellationToken, Task<OpenIdConnectConfiguration>>? discover = null)
    {
        this.config = config;
        this.http = http;
        refresh = initialRefresh;
        this.tokenPath = tokenPath;
        // Shell execution hands the URL to the system's default handler, normally the browser.
        this.openBrowser = openBrowser ?? (uri => Process.Start(
            new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }));
        // Each call builds a new ConfigurationManager, so no discovery metadata is shared between
        // sign-ins.
        this.discover = discover ?? (cancellation => new ConfigurationManager<OpenIdConnectConfiguration>(
            config.CognitoIssuer + "/.well-known/openid-configuration",
            new OpenIdConnectConfigurationRetriever())
            .GetConfigurationAsync(cancellation));
    }

    public bool RememberMe
    {
        get { lock (storageGate) return rememberMe; }
        set
        {
            lock (storageGate)
            {
                rememberMe = value;
                // Turning the flag on writes nothing; the file is only written by the next
                // AcceptTokens.
                if (!value && File.Exists(tokenPath)) File.Delete(tokenPath);
            }
        }
    }

    /// <summary>
    /// Unlike GetAccessAsync, this applies no 60-second margin, so it can report true for a token
    /// about to expire.
    /// </summary>
    public bool SignedIn => config.AuthMode == "mock" ||
        (access != null && expires > DateTimeOffset.UtcNow);
    public bool IsMock => config.AuthMode == "mock";
    public string? AccountName { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// 32 random bytes encode to a 43-character base64url string, which serves as PKCE verifier,
    /// state and nonce.
    /// </summary>
    private static string Random() =>
        Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));

    public async Task SignInAsync(CancellationToken cancellation)
    {
        if (IsMock) { Changed?.Invoke(); return; }
        // A second concurrent caller is refused rather than queued; the finally block releases the
        // flag.
        if (Interlocked.CompareExchange(ref signInRunning, 1, 0) != 0)
            throw new SignInException(
                "Sign-in is already open. Finish it in your browser or cancel before trying again.");
        // Incrementing here makes any refresh whose POST is in flight fail its epoch check and
        // discard its tokens.
        var epoch = Interlocked.Increment(ref credentialEpoch);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked source adds a three-minute limit while still honouring the caller's token.
        deadline.CancelAfter(TimeSpan.FromMinutes(3));
        try
        {
            var verifier = Random();
            var state = Random();
            var nonce = Random();
            // S256 challenge: base64url of SHA-256 over the verifier's ASCII bytes; the verifier
            // itself is sent only in the token exchange.
            var challenge = Base64UrlEncoder.Encode(
                SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            var authorize = new Dictionary<string, string>
            {
                ["response_type"] = "code",
                ["client_id"] = config.CognitoClientId,
                ["redirect_uri"] = config.CallbackUri,
                ["scope"] = config.Scopes,
                ["state"] = state,
                ["nonce"] = nonce,
                ["code_challenge"] = challenge,
                ["code_challenge_method"] = "S256"
            };
            // Created before the browser opens so it is already listening when the redirect
            // arrives.
            using var listener = new LoopbackCallback(new Uri(config.CallbackUri));
            // Each key and value is percent-encoded before joining with '&'.
            openBrowser(new Uri($"{config.CognitoDomain}/oauth2/authorize?" +
                string.Join('&', authorize.Select(p =>
                    $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"))));
            await listener.CompleteSignInAsync(state, async (code, token) =>
            {
                using var response = await http.PostAsync(
                    $"{config.CognitoDomain}/oauth2/token",
                    new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["grant_type"] = "authorization_code",
                        ["client_id"] = config.CognitoClientId,
                        ["code"] = code,
                        ["redirect_uri"] = config.CallbackUri,
                        ["code_verifier"] = verifier
                    }), token);
                // Every non-success status gets the same expired-or-reused message.
                if (!response.IsSuccessStatusCode)
                    throw new SignInException(
                        "The sign-in link expired or was already used. Start sign-in again from Desktop Guide.");
                using var document = JsonDocument.Parse(
                    await response.Content.ReadAsStringAsync(token));
                var openid = await discover(token);
                // Disabling claim mapping keeps short JWT names such as sub, nonce and email,
                // which the FindFirst calls below rely on.
                var identityHandler = new JwtSecurityTokenHandler
                {
                    MapInboundClaims = false
                };
                // Checks issuer, audience as the client ID, expiry with 15 seconds of skew, and an
                // RS256 signature against the discovered keys.
                var principal = identityHandler.ValidateToken(
                    document.RootElement.GetProperty("id_token").GetString()!,
                    new TokenValidationParameters
                    {
                        ValidateIssuer = true,
                        ValidIssuer = config.CognitoIssuer,
                        ValidateAudience = true,
                        ValidAudience = config.CognitoClientId,
                        ValidateLifetime = true,
                        RequireExpirationTime = true,
                        RequireSignedTokens = true,
                        ValidateIssuerSigningKey = true,
                        IssuerSigningKeys = openid.SigningKeys,
                        ValidAlgorithms = ["RS256"],
                        ClockSkew = TimeSpan.FromSeconds(15)
                    }, out _);
                // The nonce ties the token to this request, token_use rejects non-ID tokens, and
                // sub must be present.
                if (principal.FindFirst("nonce")?.Value != nonce ||
                    principal.FindFirst("token_use")?.Value != "id" ||
                    string.IsNullOrWhiteSpace(principal.FindFirst("sub")?.Value))
                    throw new SignInException(
                        "The sign-in response could not be verified. Start sign-in again from Desktop Guide.");
                // Checked before waiting on the gate, then again under it, because a sign-out can
                // increment the epoch while this waits.
                if (epoch != Volatile.Read(ref credentialEpoch))
                    throw new OperationCanceledException("Sign-in was superseded");
                await tokenGate.WaitAsync(token);
                try
                {
                    // SignOutAsync increments before taking the gate, so a matching epoch here
                    // means any later sign-out clears these tokens after they are stored.
                    if (epoch != Volatile.Read(ref credentialEpoch))
                        throw new OperationCanceledException("Sign-in was superseded");
                    AcceptTokens(document.RootElement);
                    AccountName = principal.FindFirst("email")?.Value;
                }
                finally { tokenGate.Release(); }
            }, deadline.Token);
            // Raised after the gate is released, only on success.
            Changed?.Invoke();
        }
        catch (SocketException ex)
        {
            throw new SignInException(
                "The sign-in callback port is in use. Close other Desktop Guide instances, then try again.", ex);
        }
        catch (OperationCanceledException ex) when (!cancellation.IsCancellationRequested)
        {
            // Only a sign-out moves the epoch on while this flow runs; a second sign-in is refused
            // above.
            throw new SignInException(epoch != Volatile.Read(ref credentialEpoch)
                ? "Sign-in stopped because you signed out. Click Sign in to try again."
                : "Sign-in timed out after three minutes. Click Sign in to try again.", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new SignInException("Couldn't reach the sign-in service. Check your connection and try again.", ex);
        }
        catch (SecurityTokenException ex)
        {
            throw new SignInException(
                "The sign-in response could not be verified. Start sign-in again from Desktop Guide.", ex);
        }
        finally
        {
            // Reset on every exit path, so a failed or cancelled flow never blocks the next
            // sign-in.
            Volatile.Write(ref signInRunning, 0);
        }
    }

    /// <summary>
    /// Runs under tokenGate from both the sign-in and refresh paths; a missing access_token or
    /// expires_in makes GetProperty throw.
    /// </summary>
    private void AcceptTokens(JsonElement json)
    {
        var newAccess = json.GetProperty("access_token").GetString();
        var expiresIn = json.GetProperty("expires_in").GetInt32();
        // Accepts an access token of at most 16000 characters and a lifetime of 1 to 86400
        // seconds; e.g. expires_in 3600 sets expires to one hour from now.
        if (string.IsNullOrWhiteSpace(newAccess) || newAccess.Length > 16000 ||
            expiresIn is < 1 or > 86400)
            throw new InvalidOperationException("Invalid token response");
        access = newAccess;
        expires = DateTimeOffset.UtcNow.AddSeconds(expiresIn);
        // A refresh response without refresh_token keeps the previous refresh token.
        if (json.TryGetProperty("refresh_token", out var refreshToken))
            refresh = refreshToken.GetString();
        lock (storageGate)
        {
            // The file is written only while RememberMe is on, encrypted for the current user with
            // no extra entropy.
            if (rememberMe && refresh != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(tokenPath)!);
                File.WriteAllBytes(tokenPath,
                    ProtectedData.Protect(Encoding.UTF8.GetBytes(refresh), null,
                        DataProtectionScope.CurrentUser));
            }
        }
    }

    public async Task<string?> GetAccessAsync(CancellationToken cancellation)
    {
        if (IsMock) return null;
        await tokenGate.WaitAsync(cancellation);
        try
        {
            // Refreshes once 60 seconds or less remain; a token expiring in 45 seconds is
            // refreshed.
            if (access != null &&
                expires > DateTimeOffset.UtcNow.AddSeconds(60)) return access;
            // The stored refresh token is read lazily, only when none is in memory.
            if (RememberMe && refresh == null && File.Exists(tokenPath))
                refresh = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        File.ReadAllBytes(tokenPath), null, DataProtectionScope.CurrentUser));
            if (refresh == null)
                throw new SignInException("Sign in before starting a cloud lesson.");
            // SignOutAsync increments the epoch before waiting on the gate this method holds, so a
            // sign-out during the POST is caught by the check after it.
            var epoch = Volatile.Read(ref credentialEpoch);
            using var response = await http.PostAsync(
                $"{config.CognitoDomain}/oauth2/token",
                new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["client_id"] = config.CognitoClientId,
                    ["refresh_token"] = refresh
                }), cancellation);
            if (epoch != Volatile.Read(ref credentialEpoch))
                throw new OperationCanceledException("Credential refresh was superseded");
            if (!response.IsSuccessStatusCode)
            {
                // A rejected refresh token (400 or 401) is also removed from disk, so it is not
                // retried on the next call. A server error or throttling keeps it for a retry.
                if (response.StatusCode is not (HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized))
                    response.EnsureSuccessStatusCode();
                // Also deletes the token file and clears AccountName.
                ClearTokens();
                Changed?.Invoke();
                throw new SignInException(
                    "Your sign-in expired. Sign in again to continue.");
            }
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellation));
            AcceptTokens(document.RootElement);
            Changed?.Invoke();
            return access;
        }
        finally { tokenGate.Release(); }
    }

    /// <summary>
    /// Local state is cleared before revocation, so the user is signed out even if the revoke call
    /// fails.
    /// </summary>
    public async Task SignOutAsync()
    {
        // Incremented before waiting so an in-flight sign-in or refresh sees the change and
        // discards its result.
        Interlocked.Increment(ref credentialEpoch);
        await tokenGate.WaitAsync();
        try
        {
            var revokableRefresh = refresh;
            ClearTokens();
            // Nothing to revoke; Changed is still raised by the finally block.
            if (revokableRefresh == null) return;
            try
            {
                // Best effort: network failures and timeouts are swallowed, and the response
                // status is not checked.
                using var response = await http.PostAsync(
                    $"{config.CognitoDomain}/oauth2/revoke",
                    new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["client_id"] = config.CognitoClientId,
                        ["token"] = revokableRefresh
                    }));
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
        }
        finally { tokenGate.Release(); Changed?.Invoke(); }
    }

    /// <summary>
    /// Deletes the token file whatever RememberMe is set to.
    /// </summary>
    private void ClearTokens()
    {
        access = refresh = null;
        expires = default;
        AccountName = null;
        lock (storageGate)
            if (File.Exists(tokenPath)) File.Delete(tokenPath);
    }

    /// <summary>
    /// Clears in-memory tokens only; a stored refresh token stays on disk for the next run.
    /// </summary>
    public void Dispose()
    {
        access = refresh = null;
        http.Dispose();
        tokenGate.Dispose();
    }
}
