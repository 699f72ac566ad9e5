using QPad.Assistant;
using QPad.Data;

namespace QPad.Settings;

/// <summary>Everything QPad keeps between sessions.</summary>
public sealed record UserSettings
{
    public IReadOnlyList<TabSettings> Tabs { get; init; } = [];

    public int ActiveTab { get; init; }

    public WindowSettings Window { get; init; } = new(null, null, 1200, 800, false, true, 280, 0.4, 0.6);

    public IReadOnlyList<ConnectionSettings> Connections { get; init; } = [];

    public IReadOnlyList<NuGetSource> NuGetSources { get; init; } = [new("nuget.org", NuGetSource.NuGetOrgUrl)];

    public AssistantConfig? Assistant { get; init; }

    public string QueriesFolder { get; init; } = "";

    public bool SendErrorReports { get; init; }

    public bool ErrorReportNoticeShown { get; init; }

    public string? SkippedUpdateVersion { get; init; }

    public ThemeSetting Theme { get; init; }

    /// <summary>The id of the editor's colour theme; null for the default one.</summary>
    public string? EditorTheme { get; init; }

    /// <summary>The debug adapter's program; without one a run goes on without the debugger.</summary>
    public string? DebugAdapterPath { get; init; }
}

/// <summary>The window's place and its panes; Left and Top are null until the window was first placed.</summary>
public sealed record WindowSettings(double? Left, double? Top, double Width, double Height, bool Maximized,
    bool LeftPanelVisible, double LeftPanelWidth, double ConnectionsRatio, double EditorRatio);

/// <summary>Light or dark, or as Windows is set.</summary>
public enum ThemeSetting
{
    System,
    Light,
    Dark,
}
