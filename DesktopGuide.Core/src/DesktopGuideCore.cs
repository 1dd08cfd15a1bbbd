/*
 * Defines the records for guidance steps and proposed desktop input, and gates that input through
 * an allowlist. InputAction.Validate accepts a kind only when exactly its own arguments are set
 * and all others are null, and throws SafetyException for anything else.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DesktopGuide.Core;

// ─── Validated leaf types ──────────────────────────────────────────────────────

public sealed record GuidanceStep(
    Guid Id, Guid SourceObservationId, string Instruction, string Explanation,
    Target Target, string ExpectedUserAction,
    Postcondition[] Postconditions, string[] Hints, Evidence[] Evidence, string[] Uncertainty);

/// <summary>
/// Null arguments are left out when serialized, so each action's JSON carries only the fields its
/// kind uses.
/// </summary>
public sealed record InputAction(
    string Kind,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? X = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Y = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Button = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Ticks = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Text = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Chord = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Application = null)
{
    /// <summary>
    /// Only these exact strings are accepted as chords, compared case-sensitively.
    /// </summary>
    private static readonly HashSet<string> Chords = ["Ctrl+A", "Ctrl+C", "Ctrl+S", "Escape", "Tab", "End", "Enter", "Right", "Backspace", "Home", "Left", "Down", "Up"];

    public void Validate()
    {
        // Checked before the switch so that an application argument is rejected for every kind
        // except open_app.
        if (Kind != "open_app" && Application is not null) throw new SafetyException("Unexpected application argument");
        switch (Kind)
        {
            case "click" when X is not null && Y is not null && Button == "left" && Ticks is null && Text is null && Chord is null:
                ValidatePoint();
                return;
            // Ticks must be nonzero and between -3 and 3, so 3 passes while 0 or 4 fall through to
            // the final throw.
            case "scroll" when X is not null && Y is not null && Ticks is >= -3 and <= 3 and not 0 && Button is null && Text is null && Chord is null:
                ValidatePoint();
                return;
            case "type" when !string.IsNullOrEmpty(Text) && Text.Length <= 256 && X is null && Y is null && Button is null && Ticks is null && Chord is null:
                // Text must be 1 to 256 characters with no control characters, so a newline or a
                // tab rejects it.
                if (Text.Any(char.IsControl)) throw new SafetyException("Text cannot contain commands or control characters");
                return;
            case "key_chord" when Chord is not null && Chords.Contains(Chord) && X is null && Y is null && Button is null && Ticks is null && Text is null:
                return;
            case "open_app" when Application == "whatsapp" && X is null && Y is null && Button is null && Ticks is null && Text is null && Chord is null:
                return;
        }
        throw new SafetyException("Unsupported input primitive");
    }

    private void ValidatePoint()
    {
        // Coordinates are fractions from 0 to 1 inclusive. IsFinite is tested first because NaN
        // fails both range comparisons and would otherwise pass.
        if (!double.IsFinite(X!.Value) || !double.IsFinite(Y!.Value) || X is < 0 or > 1 || Y is < 0 or > 1) throw new SafetyException("Invalid action point");
    }
}

/// <summary>
/// Holding an InputAction here does not validate it; Validate runs only when called.
/// </summary>
public sealed record ActionProposal(Guid Id, Guid SourceObservationId, Guid GeometryId, InputAction Action, string Effect, string Risk, bool ProviderConfirmationRequired);
