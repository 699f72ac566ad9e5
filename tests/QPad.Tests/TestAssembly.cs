using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace QPad.Tests;

/// <summary>Compiles a small library for a test to path, named after its file, against what scripts compile against and the given references.</summary>
static class TestAssembly
{
    public static string Compile(string path, string code, params IEnumerable<MetadataReference> references)
    {
        var emitted = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(path), [CSharpSyntaxTree.ParseText(code)],
            [.. ScriptRunner.BaseReferences.Value, .. references], new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)).Emit(path);
        Assert.True(emitted.Success, string.Join("\n", emitted.Diagnostics));
        return path;
    }
}
