// Stand-in for Desktop Guide's cloud: one host for the sign-in stand-in (under /sign-in) and the
// lesson-service stand-in (under /v1), on the addresses that --urls gives. Not the real services.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DesktopGuide.Cloud;

public static class CloudHost
{
    /// <summary>
    /// Settings: --urls, --CertificateFile (where the HTTPS certificate's PEM goes, default
    /// .local/desktop-guide-cloud.pem), --ClientId (default desktop-guide-local) and
    /// --AccessTokenLifetime in seconds (default 3600).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // A self-signed loopback certificate made at each start. Its PEM is written out so that
        // this machine can trust it: SSL_CERT_FILE=<that file> for .NET and curl.
        var certificate = MakeCertificate();
        var pem = Path.GetFullPath(builder.Configuration["CertificateFile"] ?? ".local/desktop-guide-cloud.pem");
        Directory.CreateDirectory(Path.GetDirectoryName(pem)!);
        File.WriteAllText(pem, certificate.ExportCertificatePem());
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        // The same JSON rules as WireJson.Options: exact snake_case names, unknown members refused.
        builder.Services.ConfigureHttpJsonOptions(json =>
        {
            json.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            json.SerializerOptions.PropertyNameCaseInsensitive = false;
            json.SerializerOptions.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
        });
        var app = builder.Build();
        var signIn = new SignInService(builder.Configuration["ClientId"] ?? "desktop-guide-local",
            int.Parse(builder.Configuration["AccessTokenLifetime"] ?? "3600"));
        // A lesson request without a token is served (mock sign-in); one with a token that this
        // stand-in did not issue, or that expired or was revoked, gets 401.
        app.Use(async (context, next) =>
        {
            var header = context.Request.Headers.Authorization.ToString();
            if (context.Request.Path.StartsWithSegments("/v1") && header.Length > 0 &&
                !(header.StartsWith("Bearer ") && signIn.Issued(header["Bearer ".Length..])))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next(context);
        });
        signIn.Map(app.MapGroup(SignInService.BasePath));
        Lessons.Map(app.MapGroup("/v1"));
        return app;
    }

    private static X509Certificate2 MakeCertificate()
    {
        var request = new CertificateRequest("CN=Desktop Guide cloud stand-in", RSA.Create(2048),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
    }
}
