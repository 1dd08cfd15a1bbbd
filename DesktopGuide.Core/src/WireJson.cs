/*
 * Defines strict JSON wire contracts. WireJson.Read parses snake_case JSON, rejects unknown
 * members and accepts only schema version 1. The records carry browser plan requests and
 * responses, and Target and Bounds check that a target is a rectangle in normalized image
 * coordinates tied to an expected geometry id.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DesktopGuide.Core;

public static class WireJson
{
    /// <summary>
    /// Unknown JSON properties throw instead of being silently dropped.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    public static T Read<T>(string json) where T : IVersioned
    {
        T value = JsonSerializer.Deserialize<T>(json, Options)
            ?? throw new JsonException("Empty response");
        // Any other version fails, including 0 when the field is absent.
        if (value.SchemaVersion != 1) throw new JsonException("Unsupported contract version");
        return value;
    }
}

public sealed record BrowserPlanRequest(int SchemaVersion, string Goal) : IVersioned;
public sealed record BrowserPlanResponse(
    int SchemaVersion,
    string Decision,
    string? Browser,
    string? Address,
    string? Message,
    string Provider) : IVersioned;

public sealed record Bounds(double Left, double Top, double Right, double Bottom)
{
    public void Validate()
    {
        // NaN and infinity fail IsFinite. A zero-width box (Left == Right) still passes.
        if (new[] { Left, Top, Right, Bottom }.Any(v => !double.IsFinite(v) || v < 0 || v > 1) ||
            Left > Right || Top > Bottom)
        {
            throw new SafetyException("Invalid target coordinates");
        }
    }

    /// <summary>
    /// With Left 0.2 and Right 0.4, X is 0.3. JsonIgnore keeps Center out of serialized JSON.
    /// </summary>
    [JsonIgnore] public (double X, double Y) Center => ((Left + Right) / 2, (Top + Bottom) / 2);
}

public sealed record Target(
    string Kind,
    string CoordinateSpace,
    Guid GeometryId,
    Bounds Bounds,
    string VisibleLabel)
{
    public void Validate(Guid geometryId)
    {
        Bounds.Validate();
        // A target measured against a different geometry id is rejected, even with valid bounds.
        if (Kind != "rectangle" || CoordinateSpace != "normalized_source_image" ||
            GeometryId != geometryId)
        {
            throw new SafetyException("Incompatible target geometry");
        }
    }
}

public sealed record Evidence(Guid ObservationId, string Detail);
public sealed record Postcondition(string Kind, string Value);
