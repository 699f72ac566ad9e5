/*
 * Builds a local folder feed of two packages and tests the package features against it. It
 * resolves a package with its dependency and runs a script with the result, and it looks up latest
 * versions. It also checks PackageFinder's built-in suggestions and its feed search for names the
 * compiler couldn't find.
 */
using System.IO.Compression;
using Microsoft.CodeAnalysis;
using QPad.Settings;
using Xunit;

namespace QPad.Tests;

/// <summary>A folder feed of packages made here: Greeter 1.0.0 (lib/net10.0) depends on Words 1.0.0 or later (lib/net8.0 and lib/netstandard2.0).</summary>
public sealed class NuGetFeed : IDisposable
{
    /// <summary>
    /// A fresh temporary folder for each fixture; the feed lives in its feed subfolder and resolved
    /// packages go to packages.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("qpad-nuget").FullName;

    public NuGetSource[] Sources => [new NuGetSource("test", Path.Combine(Root, "feed"))];

    public NuGetFeed()
    {
        Directory.CreateDirectory(Path.Combine(Root, "feed"));
        string wordsPath = TestAssembly.Compile(Path.Combine(Root, "Words.dll"), "public static class Words { public static string Hello => \"Hello\"; }");
        byte[] words = File.ReadAllBytes(wordsPath);
        // Greeter is compiled against Words.dll, so its package needs the Words dependency at run
        // time.
        byte[] greeter = File.ReadAllBytes(TestAssembly.Compile(Path.Combine(Root, "Greeter.dll"),
            "public static class Greeter { public static string Greet(string name) => Words.Hello + \", \" + name; }", MetadataReference.CreateFromFile(wordsPath)));
        // All three Words versions carry the same assembly; they differ only in version, which
        // gives a stable latest and a newer prerelease.
        foreach (string version in new[] { "1.0.0", "1.1.0", "2.0.0-beta" })
            Pack("Words", version, "", ("net8.0", words), ("netstandard2.0", words));
        // A bare version in a NuGet dependency is a minimum, so "1.0.0" accepts any later Words.
        Pack("Greeter", "1.0.0", "<dependency id=\"Words\" version=\"1.0.0\" />", ("net10.0", greeter));
    }

    public void Dispose() => Directory.Delete(Root, true);

    /// <summary>
    /// Writes one id.version.nupkg zip holding the nuspec and one lib/framework/id.dll for each
    /// target; the dependency group targets net10.0.
    /// </summary>
    private void Pack(string id, string version, string dependencies, params (string Framework, byte[] Dll)[] libs)
    {
        using var zip = ZipFile.Open(Path.Combine(Root, "feed", $"{id}.{version}.nupkg"), ZipArchiveMode.Create);
        // The using block closes the nuspec entry before the lib entries are created, since a
        // ZipArchive in Create mode allows one open entry at a time.
        using (var nuspec = new StreamWriter(zip.CreateEntry(id + ".nuspec").Open()))
            nuspec.Write($"""
                <?xml version="1.0"?>
                <package xmlns="http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd"><metadata>
                <id>{id}</id><version>{version}</version><authors>QPad</authors><description>{id} test package</description>
                <dependencies><group targetFramework="net10.0">{dependencies}</group></dependencies>
                </metadata></package>
                """);
        foreach (var (framework, dll) in libs)
            using (var entry = zip.CreateEntry($"lib/{framework}/{id}.dll").Open())
                entry.Write(dll);
    }
}

public class NuGetTests(NuGetFeed feed) : IClassFixture<NuGetFeed>
{
    /// <summary>
    /// Each call makes a new resolver over the same feed and the same packages folder.
    /// </summary>
    private NuGetResolver Resolver() => new(feed.Sources, Path.Combine(feed.Root, "packages"));

    [Fact]
    public async Task AScriptRunsWithTheResolvedPackageAndItsDependency()
    {
        var messages = new List<ResultMessage>();
        // The result lists assembly paths for Greeter and for the Words version it pulled in.
        var assemblies = await Resolver().ResolveAsync([new PackageRef("Greeter", "1.0.0")]);
        // The lowest version the dependency allows, from the lib folder nearest to net10.0.
        Assert.Contains(Path.Combine("words", "1.0.0", "lib", "net8.0"), assemblies.Single(p => p.EndsWith("Words.dll")).Replace('/', Path.DirectorySeparatorChar));

        var result = await new ScriptRunner().RunAsync("Console.WriteLine(Greeter.Greet(\"QPad\"));", ScriptKind.CSharpStatements,
            messages.Add, CancellationToken.None, [.. assemblies], null, null);

        Assert.True(result.Completed);
        // The script's only output is the greeting built from Words.Hello.
        Assert.Equal("Hello, QPad", Assert.Single(messages).Text);
    }

    [Fact]
    public async Task ResolveOfAPackageNoSourceHasFails()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => Resolver().ResolveAsync([new PackageRef("Missing", "1.0.0")]));
    }

    [Fact]
    public async Task LatestVersionLeavesOutPrereleasesUnlessAsked()
    {
        // Without prereleases 1.1.0 is the latest, with them 2.0.0-beta; an unknown id gives null.
        Assert.Equal("1.1.0", await Resolver().GetLatestVersionAsync("Words", false));
        Assert.Equal("2.0.0-beta", await Resolver().GetLatestVersionAsync("Words", true));
        Assert.Null(await Resolver().GetLatestVersionAsync("Missing", true));
    }

    private static MissingName Identifier(string name) => new(name, MissingNameKind.Identifier, []);

    private static MissingName Member(string name, params string[] receivers) => new(name, MissingNameKind.Member, receivers);

    [Fact]
    public void KnownTypesSuggestTheirPackageUnlessReferenced()
    {
        MissingName[] missing = [Identifier("JObject"), Identifier("JsonConvert")];

        Assert.Equal([new PackageSuggestion("Newtonsoft.Json", "Newtonsoft.Json.Linq"), new PackageSuggestion("Newtonsoft.Json", "Newtonsoft.Json")],
            PackageFinder.Known(missing, []));
        // A reference to the package, matched regardless of case, removes its suggestions.
        Assert.Empty(PackageFinder.Known(missing, [new PackageRef("newtonsoft.json", "13.0.3")]));
    }

    [Fact]
    public void ReceiverBoundMethodsMatchOnlyTheirReceiver()
    {
        // QueryAsync is suggested only on an IDbConnection receiver, while Humanize matches a
        // string receiver.
        Assert.Equal([new PackageSuggestion("Dapper", "Dapper")], PackageFinder.Known([Member("QueryAsync", "System.Data.IDbConnection")], []));
        Assert.Empty(PackageFinder.Known([Member("QueryAsync", "System.String")], []));
        Assert.Equal([new PackageSuggestion("Humanizer.Core", "Humanizer")], PackageFinder.Known([Member("Humanize", "System.String")], []));
    }

    [Fact]
    public async Task UnknownTypeNamesAreSearchedFor()
    {
        Assert.True(PackageFinder.NeedsSearch([Identifier("Greeter")]));
        // Only the unknown identifier needs a search; a known type, a lower-case identifier and a
        // member don't.
        Assert.False(PackageFinder.NeedsSearch([Identifier("JObject"), Identifier("greeter"), Member("Greeter")]));

        // Greeter is found in the feed with its version and source URL, after the built-in
        // suggestion for JObject.
        var found = await PackageFinder.FindAsync(new NuGetSearchService(), feed.Sources, [Identifier("Greeter"), Identifier("JObject")], [], default);

        Assert.Equal([new PackageSuggestion("Newtonsoft.Json", "Newtonsoft.Json.Linq"), new PackageSuggestion("Greeter", null, "1.0.0", feed.Sources[0].Url)], found);
        // A source that can't be reached (a closed port) is skipped: the feed beside it still answers.
        NuGetSource[] offline = [new NuGetSource("offline", "http://127.0.0.1:1/v3/index.json"), .. feed.Sources];
        Assert.Equal(found, await PackageFinder.FindAsync(new NuGetSearchService(), offline, [Identifier("Greeter"), Identifier("JObject")], [], default));
    }
}
