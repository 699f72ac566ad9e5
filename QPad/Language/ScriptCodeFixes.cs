using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Formatting;

namespace QPad;

/// <summary>Quick fixes for unresolved names, formatting and adding a using to a tab's C# code.</summary>
public static class ScriptCodeFixes
{
    /// <summary>CS0246 type or namespace not found, CS0103 name not found, CS1061 member not found.</summary>
    private static readonly string[] UnresolvedIds = ["CS0246", "CS0103", "CS1061"];

    private static readonly SymbolDisplayFormat TypeName = SymbolDisplayFormat.FullyQualifiedFormat
        .WithGlobalNamespaceStyle(SymbolDisplayGlobalNamespaceStyle.Omitted)
        .RemoveMiscellaneousOptions(SymbolDisplayMiscellaneousOptions.UseSpecialTypes);

    /// <summary>
    /// The fixes for the unresolved names on position's line: a using (or, in an expression, the qualified name) for
    /// each namespace of the references that holds the name, and a MissingName for each name no reference holds.
    /// </summary>
    public static async Task<CodeFixResult> AnalyzeAsync(string text, int position, ScriptKind kind, List<string> references, ScriptDatabase? database)
    {
        var script = ScriptWorkspace.Open(text, kind, references, database);
        int lineStart = text.AsSpan(0, position).LastIndexOf('\n') + 1;
        int lineEnd = text.IndexOf('\n', position) is var end and >= 0 ? end : text.Length;
        var model = (await script.Document.GetSemanticModelAsync())!;
        var fixes = new List<CodeFix>();
        var missing = new List<MissingName>();
        foreach (var diagnostic in model.GetDiagnostics().Where(d => UnresolvedIds.Contains(d.Id)))
        {
            if (script.ToUser(diagnostic.Location.SourceSpan) is not { } span || span.Start > lineEnd || span.Start + span.Length < lineStart) continue;
            var node = model.SyntaxTree.GetRoot().FindNode(diagnostic.Location.SourceSpan, getInnermostNodeForTie: true);
            if (node.DescendantNodesAndSelf().OfType<SimpleNameSyntax>().FirstOrDefault() is not { } name) continue;
            string identifier = name.Identifier.ValueText;
            if (diagnostic.Id == "CS1061")
            {
                if (node.Parent is not MemberAccessExpressionSyntax access || model.GetTypeInfo(access.Expression).Type is not { } receiver) continue;
                var namespaces = ExtensionNamespaces(model.Compilation, receiver, identifier).ToList();
                fixes.AddRange(namespaces.Select(ns => UsingFix(text, kind, ns)).OfType<CodeFix>());
                if (namespaces.Count == 0)
                    missing.Add(new MissingName(identifier, MissingNameKind.Member, SelfAndBases(receiver).Select(t => t.ToDisplayString(TypeName)).ToList()));
            }
            else
            {
                string metadataName = name is GenericNameSyntax generic ? identifier + "`" + generic.TypeArgumentList.Arguments.Count : identifier;
                int at = script.Source.ToUser(name.Identifier.SpanStart) ?? span.Start;
                var namespaces = TypeNamespaces(model.Compilation, metadataName).ToList();
                fixes.AddRange(namespaces.Select(ns =>
                    UsingFix(text, kind, ns) ?? new CodeFix(ns + "." + identifier, [new CodeEdit(at, identifier.Length, ns + "." + identifier)])));
                if (namespaces.Count == 0) missing.Add(new MissingName(identifier, MissingNameKind.Identifier, []));
            }
        }
        return new CodeFixResult(fixes.DistinctBy(f => f.Title).ToList(), missing.DistinctBy(m => (m.Name, m.Kind)).ToList());
    }

    /// <summary>The edits that format the user's text, in its own offsets.</summary>
    public static IReadOnlyList<CodeEdit> Format(string text, ScriptKind kind)
    {
        // A script parse takes statements, members and a final expression at the top level, as a tab holds them.
        var root = CSharpSyntaxTree.ParseText(text, ScriptWorkspace.ParseOptions.WithKind(SourceCodeKind.Script)).GetRoot();
        using var workspace = new AdhocWorkspace();
        return Formatter.GetFormattedTextChanges(root, workspace).Select(c => new CodeEdit(c.Span.Start, c.Span.Length, c.NewText ?? "")).ToList();
    }

    /// <summary>
    /// The edit that adds <c>using ns;</c> after the user's leading usings, or null where it is imported already or
    /// the kind takes no usings (an expression, SQL).
    /// </summary>
    public static CodeEdit? AddUsing(string text, ScriptKind kind, string ns)
    {
        if (kind is not (ScriptKind.CSharpStatements or ScriptKind.CSharpProgram) || ScriptSource.CommonNamespaces.Contains(ns)) return null;
        var usings = ((CompilationUnitSyntax)CSharpSyntaxTree.ParseText(text, ScriptWorkspace.ParseOptions).GetRoot()).Usings;
        if (usings.Any(u => u.Alias is null && u.StaticKeyword.IsKind(SyntaxKind.None) && u.Name?.ToString() == ns)) return null;
        return usings.Count == 0 ? new CodeEdit(0, 0, "using " + ns + ";\n") : new CodeEdit(usings[^1].Span.End, 0, "\nusing " + ns + ";");
    }

    private static CodeFix? UsingFix(string text, ScriptKind kind, string ns) =>
        AddUsing(text, kind, ns) is { } edit ? new CodeFix("using " + ns + ";", [edit]) : null;

    /// <summary>The namespaces of the referenced assemblies' public types of this metadata name.</summary>
    private static IEnumerable<string> TypeNamespaces(Compilation compilation, string metadataName) =>
        PublicTypes(compilation, a => a.TypeNames.Contains(metadataName), t => t.MetadataName == metadataName)
            .Select(t => t.ContainingNamespace.ToDisplayString()).Distinct().Order();

    /// <summary>The namespaces of the referenced assemblies' extension methods of this name that take receiver.</summary>
    private static IEnumerable<string> ExtensionNamespaces(Compilation compilation, ITypeSymbol receiver, string name) =>
        PublicTypes(compilation, a => a.MightContainExtensionMethods, t => t.MightContainExtensionMethods && t.MemberNames.Contains(name))
            .Where(t => t.GetMembers(name).OfType<IMethodSymbol>().Any(m => m.IsExtensionMethod && m.ReduceExtensionMethod(receiver) is not null))
            .Select(t => t.ContainingNamespace.ToDisplayString()).Distinct().Order();

    private static IEnumerable<INamedTypeSymbol> PublicTypes(Compilation compilation, Func<IAssemblySymbol, bool> assemblies, Func<INamedTypeSymbol, bool> types)
    {
        IEnumerable<INamedTypeSymbol> In(INamespaceSymbol ns) =>
            ns.GetTypeMembers().Where(t => t.DeclaredAccessibility == Accessibility.Public && types(t)).Concat(ns.GetNamespaceMembers().SelectMany(In));
        return compilation.References.Select(compilation.GetAssemblyOrModuleSymbol).OfType<IAssemblySymbol>().Where(assemblies)
            .SelectMany(a => In(a.GlobalNamespace));
    }

    private static IEnumerable<ITypeSymbol> SelfAndBases(ITypeSymbol type)
    {
        for (var t = type; t is not null; t = t.BaseType) yield return t.OriginalDefinition;
        foreach (var i in type.AllInterfaces) yield return i.OriginalDefinition;
    }
}
