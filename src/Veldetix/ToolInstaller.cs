namespace Veldetix.Authoring;

using Veldetix.Core;

/// <summary>Outcome of an install: the tool's name, its version and whether this install bumped it.</summary>
public sealed record ToolInstallResult(string Name, int Version, bool Bumped);

/// <summary>Compiles, stores, loads and registers a promoted tool.</summary>
public static class ToolInstaller
{
    /// <summary>
    /// Installs <paramref name="source"/> as tool <paramref name="name"/>. Version 1 at first; a
    /// changed source bumps it, the same source keeps it. A source that does not compile throws
    /// DslException COMPILE_ERROR carrying the diagnostics, and nothing is saved.
    /// </summary>
    public static ToolInstallResult Install(string name, string source, string description, string agentDescription, string? partition)
    {
        var compiled = VeldetixContext.Compiler.Compile(source, name);
        if (!compiled.Success)
            throw new DslException("COMPILE_ERROR", $"{name} non compila: " + string.Join("; ",
                compiled.Diagnostics.Select(d => $"{d.Code} ({d.Line},{d.Column}) {d.Message}"))) { Diagnostics = compiled.Diagnostics };
        var previous = ToolRegistryStore.LoadManifest(name);
        bool bumped = previous is not null && ToolRegistryStore.GetSource(name) != source;
        var manifest = new ToolManifest(name, description, agentDescription, partition,
            previous is null ? 1 : previous.Version + (bumped ? 1 : 0));
        ToolRegistryStore.Save(manifest, source);
        VeldetixContext.ToolRegistry.Save(name, compiled.Bytes);
        PromotionManager.Register(manifest, true);
        return new ToolInstallResult(name, manifest.Version, bumped);
    }
}
