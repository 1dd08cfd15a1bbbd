/*
 * Checks that the lesson service at the configured API origin accepts the current sign-in, with a
 * 15-second limit, throwing a sign-in error on 401 or 403 and a service error on any other
 * non-success status.
 */
using System.Net;
using System.Net.Http.Headers;
using DesktopGuide.Platform;

namespace DesktopGuide.App.Services;

public sealed class CloudConnection(PublicConfiguration config, ILoginSession login) : IAccountConnection
{
    public async Task CheckAsync(CancellationToken cancellation)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(config.ApiOrigin), "/v1/lessons"));
        var access = await login.GetAccessAsync(cancellation);
        if (access is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        // Only the headers are awaited because the check needs the status code alone, never the
        // body.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new SignInException("You're signed in, but lesson access was rejected. Sign out, then sign in again.");
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("The lesson service is unavailable. Retry the connection in a moment.");
    }
}
