namespace Veldetix.Authoring;

using System.Reflection;
using Veldetix.Core;

/// <summary>Runs a promoted tool: the static Tool.Run() of its loaded assembly, on the UI thread.</summary>
public static class PromotedToolRunner
{
    /// <summary>
    /// Runs tool <paramref name="name"/> through RhinoUi.Invoke, writes its result to the command
    /// line and returns it. An unknown name throws KeyNotFoundException before any marshalling
    /// (REF_UNKNOWN); a failed tool (registered, no assembly) throws.
    /// </summary>
    public static object? Run(string name)
    {
        if (!PromotionManager.All.Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new KeyNotFoundException($"tool sconosciuto: {name}");
        var assembly = VeldetixContext.ToolRegistry.Get(name)
            ?? throw new InvalidOperationException($"tool {name} registrato ma non caricato (il sorgente non compila)");
        var run = assembly.GetType("Tool")?.GetMethod("Run", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)
            ?? throw new InvalidOperationException($"tool {name}: manca public static Tool.Run()");
        var result = RhinoUi.Invoke(() =>
        {
            try { return run.Invoke(null, null); }
            catch (TargetInvocationException e) when (e.InnerException is not null) { throw e.InnerException; }
        });
        Rhino.RhinoApp.WriteLine($"[Obvomex] tool {name}: {result}");
        return result;
    }
}
