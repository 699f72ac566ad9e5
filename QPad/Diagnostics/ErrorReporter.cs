using System.Text.Json;
using QPad.Licensing.Client;

namespace QPad.Diagnostics;

public interface IErrorReporter
{
    /// <summary>Where the reports are saved.</summary>
    string Directory { get; }

    /// <summary>Saves a report and returns its path, or null when it could not be saved.</summary>
    string? Report(string origin, string? exceptionType, string message, string? details, Dictionary<string, string?> context);
}

/// <summary>
/// Saves error reports as files and uploads those about QPad's own errors when the user allows it.
/// A report keeps what the consent notice promises: the error, the QPad and Windows versions and
/// the query, never a server, database or file name.
/// </summary>
public sealed class ErrorReporter(string directory, LicenseEnvironment environment, Func<bool> sendReports) : IErrorReporter
{
    /// <summary>The origin of errors in the user's own code: saved, never sent.</summary>
    public const string UserCodeOrigin = "run";

    /// <summary>Context entries that name a server, a database or a file (a tab's title is its file's name).</summary>
    private static readonly string[] Withheld = ["Tab", "File", "Assemblies", "Connection", "Server", "Database", "EfCoreAssembly", "ContextAssembly", "Runner"];

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public string Directory => directory;

    public string? Report(string origin, string? exceptionType, string message, string? details, Dictionary<string, string?> context)
    {
        // The withheld values are masked wherever else they turn up, such as an error naming the
        // database; a path's file name too, since messages often name only that.
        var masks = Withheld
            .Select(key => context.GetValueOrDefault(key))
            .SelectMany(value => new[] { value, Path.GetFileNameWithoutExtension(value) })
            .Where(value => !string.IsNullOrEmpty(value))
            .Distinct()
            .OrderByDescending(value => value!.Length)
            .ToList();
        string? Mask(string? text) =>
            masks.Aggregate(text, (masked, value) => masked?.Replace(value!, "[withheld]", StringComparison.OrdinalIgnoreCase));

        var json = JsonSerializer.Serialize(new
        {
            time = DateTime.UtcNow,
            origin,
            exceptionType = Mask(exceptionType),
            message = Mask(message),
            details = Mask(details),
            appVersion = environment.AppVersion,
            os = Environment.OSVersion.VersionString,
            context = context.Where(entry => !Withheld.Contains(entry.Key)).ToDictionary(entry => entry.Key, entry => Mask(entry.Value)),
        }, Indented);
        string path;
        try
        {
            System.IO.Directory.CreateDirectory(directory);
            path = Path.Combine(directory, $"{DateTime.Now:yyyyMMdd-HHmmss}-{origin}-{Guid.NewGuid().ToString("N")[..8]}.json");
            File.WriteAllText(path, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        if (origin != UserCodeOrigin && sendReports())
            _ = UploadAsync(json);
        return path;
    }

    private async Task UploadAsync(string json)
    {
        using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        using var response = await VendorHttp.Client.PostAsync(new Uri(environment.ReportsAddress, "api/reports"), content);
    }
}
