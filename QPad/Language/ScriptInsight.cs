using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.QuickInfo;

namespace QPad;

/// <summary>Quick info and parameter help at a position in a tab's C# code.</summary>
public static class ScriptInsight
{
    /// <summary>What the code at offset is, or null where Roslyn has nothing to say or it is not the user's text.</summary>
    public static async Task<QuickInfo?> GetQuickInfoAsync(string text, ScriptKind kind, int offset, List<string> references, ScriptDatabase? database, CancellationToken ct)
    {
        var script = ScriptWorkspace.Open(text, kind, references, database);
        var service = QuickInfoService.GetService(script.Document)!;
        var item = await service.GetQuickInfoAsync(script.Document, script.Source.ToSource(offset), ct);
        if (item is null || script.ToUser(item.Span) is null) return null;
        string Section(string sectionKind) => item.Sections.FirstOrDefault(s => s.Kind == sectionKind)?.Text ?? "";
        return new QuickInfo(Section(QuickInfoSectionKinds.Description), Section(QuickInfoSectionKinds.DocumentationComments));
    }

    /// <summary>
    /// The overloads of the method or constructor whose argument list holds offset, or null outside one. The active
    /// signature is the one the compiler picked, else the first with enough parameters.
    /// </summary>
    public static async Task<SignatureHelp?> GetSignatureHelpAsync(string text, ScriptKind kind, int offset, List<string> references, ScriptDatabase? database, CancellationToken ct)
    {
        var script = ScriptWorkspace.Open(text, kind, references, database);
        int position = script.Source.ToSource(offset);
        var root = await script.Document.GetSyntaxRootAsync(ct);
        var arguments = root!.FindToken(position).Parent?.AncestorsAndSelf().OfType<ArgumentListSyntax>().FirstOrDefault(a =>
            position > a.OpenParenToken.SpanStart && (a.CloseParenToken.IsMissing || position <= a.CloseParenToken.SpanStart));
        if (arguments?.Parent is not ExpressionSyntax call) return null;
        var model = (await script.Document.GetSemanticModelAsync(ct))!;
        var methods = call switch
        {
            InvocationExpressionSyntax invocation => model.GetMemberGroup(invocation.Expression, ct).OfType<IMethodSymbol>().ToList(),
            BaseObjectCreationExpressionSyntax creation => (model.GetTypeInfo(creation, ct).Type as INamedTypeSymbol)?.InstanceConstructors
                .Where(m => model.IsAccessible(position, m)).ToList() ?? [],
            _ => [],
        };
        if (methods.Count == 0) return null;
        int parameter = arguments.Arguments.GetSeparators().Count(s => s.SpanStart < position);
        var chosen = model.GetSymbolInfo(call, ct).Symbol as IMethodSymbol;
        int active = methods.FindIndex(m => SymbolEqualityComparer.Default.Equals(m, chosen));
        if (active < 0) active = Math.Max(0, methods.FindIndex(m => m.Parameters.Length > parameter || m.Parameters.LastOrDefault()?.IsParams == true));
        var items = methods.Select(m => new SignatureHelpItem(
            (m.MethodKind == MethodKind.Constructor ? m.ContainingType.ToMinimalDisplayString(model, position)
                : m.ReturnType.ToMinimalDisplayString(model, position) + " " + m.ContainingType.Name + "." + m.Name) + "(",
            m.Parameters.Select(p => p.ToMinimalDisplayString(model, position)).ToList(),
            Summary(m.GetDocumentationCommentXml(cancellationToken: ct)))).ToList();
        return new SignatureHelp(items, active, parameter);
    }

    /// <summary>The text of a documentation comment's summary, without its tags.</summary>
    private static string Summary(string? xml)
    {
        var summary = Regex.Match(xml ?? "", "<summary>(.*?)</summary>", RegexOptions.Singleline).Groups[1].Value;
        return Regex.Replace(Regex.Replace(summary, "<[^>]+>", ""), @"\s+", " ").Trim();
    }
}
