namespace DesktopGuide.Platform;

/// <summary>
/// The learner's sign-in. GetAccessAsync returns the bearer token for the lesson service, or null
/// when requests go without one (mock sign-in).
/// </summary>
public interface ILoginSession
{
    bool SignedIn { get; }
    bool IsMock { get; }
    string? AccountName { get; }
    bool RememberMe { get; set; }
    event Action? Changed;
    Task SignInAsync(CancellationToken cancellation);
    Task SignOutAsync();
    Task<string?> GetAccessAsync(CancellationToken cancellation);
}

/// <summary>Checks that the signed-in account can reach the lesson service.</summary>
public interface IAccountConnection
{
    Task CheckAsync(CancellationToken cancellation);
}

/// <summary>The account was rejected or sign-in failed; the message is shown to the learner.</summary>
public sealed class SignInException : Exception
{
    public SignInException(string message) : base(message) {}
    public SignInException(string message, Exception inner) : base(message, inner) {}
}
