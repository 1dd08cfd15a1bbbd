namespace DesktopGuide.Core;

/// <summary>Every wire record carries the contract version that WireJson.Read checks.</summary>
public interface IVersioned
{
    int SchemaVersion { get; }
}
