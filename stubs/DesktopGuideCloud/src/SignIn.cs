// Stand-in for the hosted sign-in service (OpenID Connect, authorization code with PKCE), for runs
// and tests on this machine only: it signs in one test user without asking for a password.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace DesktopGuide.Cloud;

public sealed class SignInService(string clientId, int accessLifetime)
{
    /// <summary>The settings use this base path below the HTTPS origin as CognitoDomain and CognitoIssuer.</summary>
    public const string BasePath = "/sign-in";
    private const string Subject = "3f6d0c9a-5b7e-4d21-8c3a-9e1f2b4d6a70", Email = "learner@desktop-guide.test";
    private sealed record Grant(string RedirectUri, string Challenge, string? Nonce, DateTimeOffset Expires);
    private readonly RSA key = RSA.Create(2048);
    private readonly string keyId = Guid.NewGuid().ToString("N");
    private readonly ConcurrentDictionary<string, Grant> codes = new();
    private readonly ConcurrentDictionary<string, string> refreshTokens = new();
    private readonly ConcurrentDictionary<string, (string Refresh, DateTimeOffset Expires)> accessTokens = new();

    /// <summary>Whether this service issued the access token and it is neither expired nor revoked.</summary>
    public bool Issued(string access) =>
        accessTokens.TryGetValue(access, out var issued) && issued.Expires > DateTimeOffset.UtcNow;

    public void Map(RouteGroupBuilder group)
    {
        group.MapGet("/.well-known/openid-configuration", (HttpRequest request) => Results.Json(new
        {
            issuer = Issuer(request),
            authorization_endpoint = Issuer(request) + "/oauth2/authorize",
            token_endpoint = Issuer(request) + "/oauth2/token",
            revocation_endpoint = Issuer(request) + "/oauth2/revoke",
            jwks_uri = Issuer(request) + "/.well-known/jwks.json",
            response_types_supported = new[] { "code" },
            subject_types_supported = new[] { "public" },
            id_token_signing_alg_values_supported = new[] { "RS256" },
            code_challenge_methods_supported = new[] { "S256" },
            scopes_supported = new[] { "openid", "email" }
        }));
        var publicKey = key.ExportParameters(false);
        group.MapGet("/.well-known/jwks.json", () => Results.Json(new
        {
            keys = new[]
            {
                new { kty = "RSA", use = "sig", alg = "RS256", kid = keyId,
                    n = Base64Url.EncodeToString(publicKey.Modulus), e = Base64Url.EncodeToString(publicKey.Exponent) }
            }
        }));
        // Any plain-HTTP loopback redirect is accepted, on any port, as for a native app.
        group.MapGet("/oauth2/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            string redirect = query["redirect_uri"].ToString(), challenge = query["code_challenge"].ToString();
            if (query["client_id"] != clientId || query["response_type"] != "code" ||
                query["code_challenge_method"] != "S256" || challenge.Length == 0 ||
                !Uri.TryCreate(redirect, UriKind.Absolute, out var uri) || uri.Scheme != "http" || !uri.IsLoopback)
                return Results.BadRequest("invalid_request");
            var code = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            codes[code] = new Grant(redirect, challenge, query["nonce"], DateTimeOffset.UtcNow.AddMinutes(5));
            var target = QueryHelpers.AddQueryString(redirect, "code", code);
            return Results.Redirect(query.ContainsKey("state") ? QueryHelpers.AddQueryString(target, "state", query["state"].ToString()) : target);
        });
        group.MapPost("/oauth2/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != clientId) return Refused("invalid_client");
            switch (form["grant_type"].ToString())
            {
                // A code is single-use, bound to its redirect and to the S256 challenge of its
                // verifier.
                case "authorization_code":
                    var verifier = Encoding.ASCII.GetBytes(form["code_verifier"].ToString());
                    if (!codes.TryRemove(form["code"].ToString(), out var grant) || grant.Expires < DateTimeOffset.UtcNow ||
                        grant.RedirectUri != form["redirect_uri"] ||
                        Base64Url.EncodeToString(SHA256.HashData(verifier)) != grant.Challenge)
                        return Refused("invalid_grant");
                    var refresh = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
                    refreshTokens[refresh] = Subject;
                    var tokens = Issue(request, refresh, grant.Nonce);
                    tokens["refresh_token"] = refresh;
                    return Results.Json(tokens);
                // Like the hosted service, a refresh answers without a new refresh token.
                case "refresh_token":
                    var presented = form["refresh_token"].ToString();
                    return refreshTokens.ContainsKey(presented) ? Results.Json(Issue(request, presented, null)) : Refused("invalid_grant");
                default:
                    return Refused("unsupported_grant_type");
            }
        });
        // Revoking a refresh token also revokes the access tokens issued from it.
        group.MapPost("/oauth2/revoke", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != clientId) return Refused("invalid_client");
            var token = form["token"].ToString();
            if (refreshTokens.TryRemove(token, out _))
                foreach (var access in accessTokens.Where(a => a.Value.Refresh == token))
                    accessTokens.TryRemove(access.Key, out _);
            return Results.Ok();
        });
    }

    private static string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}{BasePath}";

    private static IResult Refused(string error) => Results.Json(new { error }, statusCode: StatusCodes.Status400BadRequest);

    private Dictionary<string, object> Issue(HttpRequest request, string refresh, string? nonce)
    {
        // Access tokens here are random strings that only Issued recognises, unlike Cognito, whose
        // access tokens are signed JWTs.
        var access = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        accessTokens[access] = (refresh, DateTimeOffset.UtcNow.AddSeconds(accessLifetime));
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new Dictionary<string, object>
        {
            ["iss"] = Issuer(request), ["aud"] = clientId, ["sub"] = Subject, ["email"] = Email,
            ["token_use"] = "id", ["auth_time"] = now, ["iat"] = now, ["exp"] = now + accessLifetime
        };
        if (nonce is not null) claims["nonce"] = nonce;
        return new() { ["id_token"] = Sign(claims), ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = accessLifetime };
    }

    /// <summary>An RS256 JSON Web Token signed with the key that the JWKS publishes.</summary>
    private string Sign(Dictionary<string, object> claims)
    {
        var head = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = keyId }));
        var body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
        var signature = key.SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return head + "." + body + "." + Base64Url.EncodeToString(signature);
    }
}
