/*
 * Carries only a message, with no inner exception or extra data attached.
 */
namespace DesktopGuide.Platform;

/// <summary>Retryable guidance failure.</summary>
public sealed class TransientGuidanceException : Exception
{
    public TransientGuidanceException(string message) : base(message) {}
}
