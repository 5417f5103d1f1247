namespace Veldetix.Authoring;

// Manifests are reload-permanent but assemblies are discarded on exit, so every initialized
// vertical calls Recover() on OnLoad: orphans recompile from their HELD source; a source
// that no longer compiles keeps its manifest REGISTERED but with no loadable assembly
// (revert=manifests survive compile failure) so touch reports it instead of
// silently dropping the tool. Cost: one warm compile per promoted tool per session start.

/// <summary>Process-start re-load of promoted tools (build-to-grow: reloads must not dead-letter the AI).</summary>
public static class AuthoringBootstrap
{
    /// <summary>Recompiles every manifest with a held source and loads the survivors. Returns the count loaded.</summary>
    public static int Recover()
    {
        int loaded = 0;
        foreach (var manifest in ToolRegistryStore.ListAll())
        {
            try
            {
                var src = ToolRegistryStore.GetSource(manifest.Name);
                // An orphan is neither compiled nor registered in this pass, and it is not
                // counted.
                if (src is null) { Rhino.RhinoApp.WriteLine($"[Obvomex] orphan tool (no source): {manifest.Name}"); continue; } // orphan: leave manifest, skip load
                // Compiler and ToolRegistry must be set before Recover runs. If either is null,
                // the resulting exception is caught per manifest and every tool logs a recovery
                // failure.
                var result = Veldetix.Core.VeldetixContext.Compiler.Compile(src, manifest.Name);
                if (result.Success)
                {
                    Veldetix.Core.VeldetixContext.ToolRegistry.Save(manifest.Name, result.Bytes);
                    PromotionManager.Register(manifest, true);
                    loaded++;
                }
                else
                {
                    // Source present but no longer compiles: keep the manifest REGISTERED
                    // (assembly-free ⇒ touch surfaces it as a failed tool) — revert=manifests
                    // survive compile failure; dropping it silently would violate
                    // the transparency rule.
                    PromotionManager.Register(manifest, false); // kept as orphan, reported by touch (a failed tool)
                    Rhino.RhinoApp.WriteLine($"[Obvomex] tool non ricompila: {manifest.Name}");
                }
            }
            catch (System.Exception e)
            {
                // One manifest's failure does not stop the loop. A manifest that throws before
                // registration stays unregistered and uncounted.
                Rhino.RhinoApp.WriteLine($"[Obvomex] recovery fallita per {manifest.Name}: {e.Message}");
            }
        }
        // Only tools that compiled and were saved are counted. Orphans and sources that no longer
        // compile are excluded.
        return loaded;
    }
}
