using System.Text.Json;
using DesktopGuide.Core;

namespace DesktopGuide.Tests;

public class WireJsonTests
{
    /// <summary>
    /// lesson_id is null so the test also checks that nulls are written out.
    /// </summary>
    private static readonly SessionCreate Create = new(1, Guid.NewGuid(), "Save a note", "guide", "en", "standard", Guid.NewGuid(), true, null);

    [Fact]
    public void RecordsRoundTripInSnakeCase()
    {
        var json = JsonSerializer.Serialize(Create, WireJson.Options);
        Assert.Contains("\"schema_version\":1", json);
        Assert.Contains("\"save_progress\":true", json);
        Assert.Contains("\"lesson_id\":null", json);
        Assert.Equal(Create, WireJson.Read<SessionCreate>(json));
    }

    [Theory]
    [InlineData("unknown member")]
    [InlineData("pascal case")]
    [InlineData("version 2")]
    [InlineData("null")]
    public void UnexpectedJsonIsRefused(string fault)
    {
        var json = JsonSerializer.Serialize(Create, WireJson.Options);
        // Each case alters valid JSON in one way, so the refusal comes from that change alone.
        json = fault switch
        {
            "unknown member" => json.Replace("{", "{\"extra\":1,"),
            "pascal case" => json.Replace("\"goal\"", "\"Goal\""),
            "version 2" => json.Replace("\"schema_version\":1", "\"schema_version\":2"),
            _ => "null",
        };
        // A bare "null" must throw rather than come back as null.
        Assert.Throws<JsonException>(() => WireJson.Read<SessionCreate>(json));
    }
}
