/*
 * Runs the vendor web server in-process on a port the OS picks, shared by the class through an
 * xUnit class fixture. The client side is tested against it: refused activation, feature requests,
 * update checks, and error reports. Reports are written locally with identifying details removed
 * and are uploaded only when allowed. Each test instance gets its own AppPaths root, which is
 * deleted on dispose.
 */
using Microsoft.AspNetCore.Builder;
using QPad.Diagnostics;
using QPad.Licensing.Client;
using QPad.Stubs;
using QPad.Updates;
using Xunit;

namespace QPad.Tests;

/// <summary>The vendor stand-in on a free 127.0.0.1 port, with its own data folder.</summary>
public sealed class VendorServerFixture : IDisposable
{
    public VendorServerFixture()
    {
        // Port 0 lets the OS choose a free port, so Address is taken from the first bound URL.
        Server = VendorServer.Start(["--urls", "http://127.0.0.1:0", "--data", Data]);
        Address = new Uri(Server.Urls.First() + "/");
    }

    /// <summary>
    /// Property initializers run before the constructor body, so Data already holds the folder when
    /// Start receives it.
    /// </summary>
    public string Data { get; } = Directory.CreateTempSubdirectory("qpad-vendor-").FullName;

    public WebApplication Server { get; }

    public Uri Address { get; }

    public void Dispose()
    {
        Server.StopAsync().GetAwaiter().GetResult();
        Directory.Delete(Data, true);
    }
}

public sealed class VendorTests(VendorServerFixture vendor) : IClassFixture<VendorServerFixture>, IDisposable
{
    private readonly AppPaths paths = new(Directory.CreateTempSubdirectory("qpad-").FullName);

    private LicenseEnvironment Environment(string appVersion = "1.0.0") => new(appVersion, "test-machine", vendor.Address, vendor.Address);

    public void Dispose() => Directory.Delete(paths.Root, true);

    [Fact]
    public async Task ActivationRefusedByTheServerLeavesNoPremium()
    {
        var license = new LicenseService(paths, Environment());

        // A key in the right shape that the server does not know gets one message, and text not
        // shaped like a key gets the format message. Neither writes a license file.
        Assert.Equal("This license key is not valid.", await license.ActivateAsync("ann@example.com", "abcd efgh", default));
        Assert.Equal("Enter the e-mail address and the key (XXXX-XXXX) of your license.", await license.ActivateAsync("ann@example.com", "not a key", default));

        Assert.Null(license.Current);
        Assert.False(license.HasPremium);
        Assert.False(File.Exists(paths.LicenseFile));
    }

    [Fact]
    public async Task FeatureRequestIsSentAndKept()
    {
        var client = new FeatureRequestClient(new LicenseService(paths, Environment()), Environment());

        // The stored JSON line shows the text trimmed and the CRLF turned into an escaped \n.
        var outcome = await client.SubmitAsync("  Please add a dark theme\r\nto the results grid.  ", default);

        Assert.True(outcome.Success, outcome.Message);
        Assert.Contains(@"dark theme\nto the results grid.""", File.ReadAllText(Path.Combine(vendor.Data, "feature-requests.jsonl")));
    }

    [Fact]
    public async Task UpdateIsFoundUnlessSkippedOrNotNewer()
    {
        var update = await new UpdateChecker(Environment("1.0.0")).CheckAsync(null, default);

        Assert.NotNull(update);
        // Passing the found version as skipped, or running as that version, gives no update.
        Assert.Null(await new UpdateChecker(Environment("1.0.0")).CheckAsync(update.Version, default));
        Assert.Null(await new UpdateChecker(Environment(update.Version)).CheckAsync(null, default));
    }

    [Fact]
    public void ReportHoldsNoServerDatabaseOrFileName()
    {
        var reporter = new ErrorReporter(paths.ReportsDirectory, Environment(), () => false);

        var path = reporter.Report("run", "Microsoft.Data.SqlClient.SqlException",
            "Cannot open database \"Northwind\" requested by the login.", @"at C:\Users\ann\Queries\Orders.linq",
            new()
            {
                ["Tab"] = "Orders",
                ["File"] = @"C:\Users\ann\Queries\Orders.linq",
                ["Kind"] = "Sql",
                ["Code"] = "select * from Orders",
                ["Server"] = "db01.corp",
                ["Database"] = "Northwind",
                ["SchemaError"] = "Login to db01.corp failed.",
                ["ContextAssembly"] = "/tmp/Context_1.dll",
                ["EfCoreAssembly"] = null,
            });

        Assert.Equal(paths.ReportsDirectory, Path.GetDirectoryName(path));
        var report = File.ReadAllText(path!);
        // Server, database, file and user folder names, and the context assembly name, must be
        // absent; the user path is checked in its JSON-escaped form.
        foreach (var name in new[] { "Northwind", "db01.corp", "Orders.linq", @"Users\\ann", "Context_1" })
            Assert.DoesNotContain(name, report);
        Assert.Contains("\"Kind\": \"Sql\"", report);
        Assert.Contains("\"appVersion\": \"1.0.0\"", report);
        Assert.Contains("SqlException", report);
    }

    [Fact]
    public async Task ReportIsUploadedOnlyWhenAllowedAndNotAboutTheUsersCode()
    {
        var allowed = false;
        var reporter = new ErrorReporter(paths.ReportsDirectory, Environment(), () => allowed);
        var uploads = Path.Combine(vendor.Data, "reports");

        reporter.Report("app", "System.InvalidOperationException", "not allowed", null, []);
        allowed = true;
        reporter.Report(ErrorReporter.UserCodeOrigin, "System.Exception", "user code", null, []);
        reporter.Report("app", "System.InvalidOperationException", "allowed", null, []);

        // Uploads happen in the background. The test polls up to 100 times at 50 ms for the first
        // upload, then waits 200 ms more so any extra upload would arrive. All three reports are
        // still written locally.
        for (var i = 0; i < 100 && !(Directory.Exists(uploads) && Directory.GetFiles(uploads).Length > 0); i++)
            await Task.Delay(50);
        await Task.Delay(200);
        Assert.Equal(3, Directory.GetFiles(paths.ReportsDirectory).Length);
        var upload = Assert.Single(Directory.GetFiles(uploads));
        Assert.Contains("\"allowed\"", File.ReadAllText(upload));
    }
}
