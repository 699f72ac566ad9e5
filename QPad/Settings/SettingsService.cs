/*
 * Keeps the user's settings in memory and on disk as indented JSON, with enums written as names.
 * The constructor reads the file once: a missing, unreadable or malformed file, or one holding
 * JSON null, gives new defaults, and an empty queries folder is filled from the app paths without
 * being saved. After that, Update is the only way Current changes: it applies the caller's change,
 * rewrites the whole file and raises NuGetSourcesChanged when the source list differs. The other
 * members read through Current.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QPad.Assistant;
using QPad.Data;

namespace QPad.Settings;

public interface ISettingsService
{
    UserSettings Current { get; }

    IReadOnlyList<NuGetSource> NuGetSources { get; }

    AssistantConfig? Assistant { get; }

    /// <summary>Changes the settings and saves them.</summary>
    void Update(Func<UserSettings, UserSettings> change);

    ConnectionSettings? GetConnection(Guid id);

    event EventHandler? NuGetSourcesChanged;
}

/// <summary>The settings in <see cref="AppPaths.SettingsFile"/> as JSON; a missing or unreadable file gives the defaults.</summary>
public sealed class SettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly AppPaths paths;

    public SettingsService(AppPaths paths)
    {
        this.paths = paths;
        UserSettings? loaded = null;
        try
        {
            loaded = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(paths.SettingsFile), Options);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        loaded ??= new UserSettings();
        Current = loaded.QueriesFolder.Length > 0 ? loaded : loaded with { QueriesFolder = paths.QueriesFolder };
    }

    public UserSettings Current { get; private set; }

    public IReadOnlyList<NuGetSource> NuGetSources => Current.NuGetSources;

    public AssistantConfig? Assistant => Current.Assistant;

    public event EventHandler? NuGetSourcesChanged;

    public void Update(Func<UserSettings, UserSettings> change)
    {
        var before = Current;
        // Current changes before the write, so a write that throws leaves the new settings in
        // memory but not on disk.
        var after = Current = change(before);
        Directory.CreateDirectory(paths.Root);
        File.WriteAllText(paths.SettingsFile, JsonSerializer.Serialize(after, Options));
        // The lists are compared item by item in order, so reordering the sources alone also
        // raises the event.
        if (!before.NuGetSources.SequenceEqual(after.NuGetSources)) NuGetSourcesChanged?.Invoke(this, EventArgs.Empty);
    }

    public ConnectionSettings? GetConnection(Guid id) => Current.Connections.FirstOrDefault(c => c.Id == id);
}
