using System.Text.Json;

namespace DesktopGuide.App.Services;

/// <summary>
/// The settings that may ship with the app: no secrets, only public endpoints and client ids.
/// </summary>
public sealed class PublicConfiguration
{
    public const string DefaultFile = "public-configuration.json";

    public string ApiOrigin { get; init; } = "";
    /// <summary>"cognito" for the hosted sign-in, or "mock" for requests without a token.</summary>
    public string AuthMode { get; init; } = "mock";
    public string BrandName { get; init; } = "Desktop Guide";
    public string CognitoDomain { get; init; } = "";
    public string CognitoIssuer { get; init; } = "";
    public string CognitoClientId { get; init; } = "";
    public string CallbackUri { get; init; } = "";
    public string Scopes { get; init; } = "openid email";

    /// <summary>Reads the file at path, or the default file beside the app when path is null.</summary>
    public static PublicConfiguration Load(string? path)
    {
        path ??= Path.Combine(AppContext.BaseDirectory, DefaultFile);
        return JsonSerializer.Deserialize<PublicConfiguration>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Empty settings file: " + path);
    }
}
