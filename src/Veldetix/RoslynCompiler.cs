namespace Veldetix.Authoring;

using System.Diagnostics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Veldetix.Core;

/// <summary>Compile engine (VeldetixContext.Compiler): C# tool sources to in-memory assemblies with Roslyn.</summary>
public sealed class RoslynCompiler
{
    /// <summary>
    /// Compiles <paramref name="source"/> into a library named <paramref name="name"/>, referencing
    /// every assembly already loaded (the plug-in itself, RhinoCommon…), since tool sources call the
    /// plug-in. Errors come back as structured diagnostics, never a raw Roslyn dump.
    /// </summary>
    public CompileResult Compile(string source, string name)
    {
        var clock = Stopwatch.StartNew();
        // Assemblies loaded from bytes have no Location and cannot be referenced from file.
        // Grouping by simple name keeps one copy when two versions are loaded, avoiding
        // duplicate-reference errors.
        var references = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location))
            .GroupBy(a => a.GetName().Name)
            .Select(g => MetadataReference.CreateFromFile(g.First().Location));
        var compilation = CSharpCompilation.Create(name, new[] { CSharpSyntaxTree.ParseText(source) }, references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        using var pe = new MemoryStream();
        var emitted = compilation.Emit(pe);
        // The elapsed time covers gathering references, parsing and emitting.
        if (emitted.Success) return CompileResult.Ok(pe.ToArray(), clock.ElapsedMilliseconds);
        var diagnostics = emitted.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Select(d =>
        {
            var at = d.Location.GetLineSpan().StartLinePosition;
            return new CompileDiagnostic(d.Id, d.GetMessage(), d.Severity.ToString(), at.Line + 1, at.Character + 1);
        }).ToArray();
        return CompileResult.Fail(diagnostics, clock.ElapsedMilliseconds);
    }
}
