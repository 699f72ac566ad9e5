/*
 * Builds three read-only lookup tables once, when the class is first used: simple type name to
 * package and namespace, method name to the packages that define it, and namespace to package. The
 * first two are filled from inline lists, and the third is derived from both, so its initializer
 * depends on theirs. Every key is compared ordinally, so lookups are case-sensitive and "jobject"
 * finds nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace PackageRegistry;

internal static class PackageCatalog {
	/// <summary>
	/// Stored as a type name string rather than a Type object, so it is compared by text; it is the
	/// receiver recorded for every Dapper method below.
	/// </summary>
	private const string DbConnectionType = "System.Data.IDbConnection";

	public sealed record TypeEntry(string PackageId, string Namespace);

	/// <summary>
	/// ReceiverType is null for the Humanizer entries, which give no receiver, and holds
	/// DbConnectionType for the Dapper ones.
	/// </summary>
	public sealed record MethodEntry(string PackageId, string Namespace, string ReceiverType);

	/// <summary>
	/// Flattens each tuple into one pair per type name. For example, ("CsvHelper",
	/// "CsvHelper.Configuration", ["CsvConfiguration", "ClassMap"]) gives two keys, both mapping to
	/// that same package and namespace. ToDictionary throws on a repeated name, even across
	/// packages, so that would make the class fail to initialize.
	/// </summary>
	private static Dictionary<string, TypeEntry> BuildTypeIndex(params (string PackageId, string Namespace, string[] TypeNames)[] packages)
		=> packages.SelectMany(p => p.TypeNames.Select(name => (Name: name, Entry: new TypeEntry(p.PackageId, p.Namespace)))).ToDictionary(e => e.Name, e => e.Entry, System.StringComparer.Ordinal);

	/// <summary>
	/// Keys are unqualified names, so "Host" alone resolves to Microsoft.Extensions.Hosting. Each
	/// name must appear only once across all rows, for the reason given on BuildTypeIndex.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, TypeEntry> TypePackages = BuildTypeIndex(
		("Newtonsoft.Json", "Newtonsoft.Json", new [] { "JsonConvert", "JsonSerializerSettings" }),
		("Newtonsoft.Json", "Newtonsoft.Json.Linq", new [] { "JObject", "JArray", "JToken", "JProperty", "JValue" }),
		("HtmlAgilityPack", "HtmlAgilityPack", new [] { "HtmlDocument", "HtmlWeb", "HtmlNode" }),
		("CsvHelper", "CsvHelper", new [] { "CsvReader", "CsvWriter" }),
		("CsvHelper", "CsvHelper.Configuration", new [] { "CsvConfiguration", "ClassMap" }),
		("RestSharp", "RestSharp", new [] { "RestClient", "RestRequest" }),
		("Bogus", "Bogus", new [] { "Faker" }),
		("ClosedXML", "ClosedXML.Excel", new [] { "XLWorkbook" }),
		("AutoMapper", "AutoMapper", new [] { "MapperConfiguration", "IMapper" }),
		("Serilog", "Serilog", new [] { "LoggerConfiguration" }),
		("YamlDotNet", "YamlDotNet.Serialization", new [] { "SerializerBuilder", "DeserializerBuilder" }),
		("NodaTime", "NodaTime", new [] { "Instant", "LocalDate", "LocalDateTime", "ZonedDateTime", "DateTimeZoneProviders" }),
		("Markdig", "Markdig", new [] { "Markdown" }),
		("AngleSharp", "AngleSharp", new [] { "BrowsingContext" }),
		("AngleSharp", "AngleSharp.Html.Parser", new [] { "HtmlParser" }),
		("MimeKit", "MimeKit", new [] { "MimeMessage", "MailboxAddress", "BodyBuilder" }),
		("Azure.Storage.Blobs", "Azure.Storage.Blobs", new [] { "BlobServiceClient", "BlobContainerClient", "BlobClient" }),
		("Polly", "Polly", new [] { "ResiliencePipelineBuilder", "Policy" }),
		("DocumentFormat.OpenXml", "DocumentFormat.OpenXml.Packaging", new [] { "WordprocessingDocument", "SpreadsheetDocument", "PresentationDocument" }),
		("Microsoft.Data.SqlClient", "Microsoft.Data.SqlClient", new [] {
			"SqlConnection", "SqlCommand", "SqlParameter", "SqlDataReader",
			"SqlBulkCopy", "SqlConnectionStringBuilder"
		}),
		("Npgsql", "Npgsql", new [] { "NpgsqlConnection", "NpgsqlCommand", "NpgsqlDataSource" }),
		("Microsoft.Data.Sqlite", "Microsoft.Data.Sqlite", new [] { "SqliteConnection", "SqliteCommand" }),
		("MySqlConnector", "MySqlConnector", new [] { "MySqlConnection", "MySqlCommand" }),
		("System.Reactive", "System.Reactive.Linq", new [] { "Observable" }),
		("System.Reactive", "System.Reactive.Subjects", new [] { "BehaviorSubject", "ReplaySubject" }),
		("morelinq", "MoreLinq", new [] { "MoreEnumerable" }),
		("Spectre.Console", "Spectre.Console", new [] { "AnsiConsole" }),
		("QRCoder", "QRCoder", new [] { "QRCodeGenerator" }),
		("BenchmarkDotNet", "BenchmarkDotNet.Running", new [] { "BenchmarkRunner" }),
		("Microsoft.Extensions.Caching.Memory", "Microsoft.Extensions.Caching.Memory", new [] { "MemoryCache", "MemoryCacheOptions" }),
		("Microsoft.Extensions.DependencyInjection", "Microsoft.Extensions.DependencyInjection", new [] { "ServiceCollection" }),
		("Microsoft.Extensions.Configuration", "Microsoft.Extensions.Configuration", new [] { "ConfigurationBuilder" }),
		("Microsoft.Extensions.Hosting", "Microsoft.Extensions.Hosting", new [] { "Host", "HostBuilder" }),
		("Microsoft.Extensions.Logging", "Microsoft.Extensions.Logging", new [] { "LoggerFactory" })
	);

	/// <summary>
	/// Unlike type names, a method name may be listed by several packages. GroupBy therefore
	/// collects all entries for a name into one list instead of throwing, keeping the order of the
	/// rows above. Today each name has a single entry: "Query" maps to (Dapper, Dapper,
	/// System.Data.IDbConnection), and "Truncate" maps to (Humanizer.Core, Humanizer, null). The
	/// (string)null cast gives the tuple element a type, because a bare null has none. The lists
	/// are read-only wrappers, so callers cannot change them.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, IReadOnlyList<MethodEntry>> MethodPackages = new [] {
		( PackageId: "Humanizer.Core", Namespace: "Humanizer", ReceiverType: (string)null, MethodNames: new [] {
			"Humanize", "Dehumanize", "Pluralize", "Singularize", "Titleize",
			"Pascalize", "Camelize", "Underscore", "Kebaberize", "ToWords",
			"ToOrdinalWords", "ToQuantity", "Truncate"
		}),
		( PackageId: "Dapper", Namespace: "Dapper", ReceiverType: DbConnectionType, MethodNames: new [] {
			"Query", "QueryAsync", "QueryFirst", "QueryFirstAsync",
			"QueryFirstOrDefault", "QueryFirstOrDefaultAsync",
			"QuerySingle", "QuerySingleAsync",
			"QuerySingleOrDefault", "QuerySingleOrDefaultAsync",
			"QueryMultiple", "QueryMultipleAsync",
			"Execute", "ExecuteAsync",
			"ExecuteScalar", "ExecuteScalarAsync"
		})
	}.SelectMany(p => p.MethodNames.Select(name => (Name: name, Entry: new MethodEntry(p.PackageId, p.Namespace, p.ReceiverType)))).GroupBy(e => e.Name, System.StringComparer.Ordinal).ToDictionary(g => g.Key, g => (IReadOnlyList<MethodEntry>)g.Select(e => e.Entry).ToList().AsReadOnly(), System.StringComparer.Ordinal);

	/// <summary>
	/// Static initializers run in textual order, so this must stay below TypePackages and
	/// MethodPackages; moved above them, it would read null fields and fail on first use of the
	/// class. DistinctBy keeps the first pair seen for each namespace, with type entries ahead of
	/// method entries, so a namespace listed under two packages silently maps to the first. Each
	/// distinct namespace gives one key, so "Newtonsoft.Json" and "Newtonsoft.Json.Linq" are two
	/// keys, both naming the Newtonsoft.Json package.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, string> NamespacePackages	= TypePackages.Values.Select(p => (p.Namespace, p.PackageId)).Concat(MethodPackages.Values.SelectMany(methods => methods).Select(m => (m.Namespace, m.PackageId))).DistinctBy(p => p.Namespace, System.StringComparer.Ordinal).ToDictionary(p => p.Namespace, p => p.PackageId, System.StringComparer.Ordinal);
}
