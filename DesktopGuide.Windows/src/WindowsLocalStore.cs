namespace DesktopGuide.Windows;
using System.Text.Json;
using DesktopGuide.Platform;

/// <summary>
/// The device id and the last lesson's progress, as small files under the user's local
/// application data. Nothing is read until first asked for.
/// </summary>
public sealed class WindowsLocalStore : ILocalSessionStore
{
    private readonly string folder;
    private readonly Lazy<Guid> deviceId;

    public WindowsLocalStore() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesktopGuide")) { }

    internal WindowsLocalStore(string folder)
    {
        this.folder = folder;
        deviceId = new(LoadDeviceId);
    }

    public Guid DeviceId => deviceId.Value;

    private string DevicePath => Path.Combine(folder, "device-id");
    private string SummaryPath => Path.Combine(folder, "progress.json");

    /// <summary>A missing or unreadable id is replaced by a new one, written for next time.</summary>
    private Guid LoadDeviceId()
    {
        if (File.Exists(DevicePath) && Guid.TryParse(File.ReadAllText(DevicePath).Trim(), out var known) && known != Guid.Empty) return known;
        var created = Guid.NewGuid();
        Directory.CreateDirectory(folder);
        File.WriteAllText(DevicePath, created.ToString());
        return created;
    }

    public void SaveSummary(string lessonId, int completedSteps)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(SummaryPath, JsonSerializer.Serialize(new Summary(lessonId, completedSteps)));
    }

    /// <summary>Null when nothing was saved or the file cannot be read as a summary.</summary>
    public (string LessonId, int CompletedSteps)? ReadSummary()
    {
        try
        {
            var summary = File.Exists(SummaryPath) ? JsonSerializer.Deserialize<Summary>(File.ReadAllText(SummaryPath)) : null;
            return summary is { LessonId: { Length: > 0 } lesson } ? (lesson, summary.CompletedSteps) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Forgets the progress; the device id stays.</summary>
    public void Clear()
    {
        if (File.Exists(SummaryPath)) File.Delete(SummaryPath);
    }

    private sealed record Summary(string LessonId, int CompletedSteps);
}
