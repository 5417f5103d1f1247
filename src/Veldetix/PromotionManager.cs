namespace Veldetix.Authoring;

using System.Collections.Concurrent;
using Veldetix.Core;

/// <summary>The promoted tools of this session. A tool registered as not loaded is a failed tool:
/// listed (touch reports it), not runnable.</summary>
public static class PromotionManager
{
    private static readonly ConcurrentDictionary<string, ToolManifest> Tools = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The registered manifests, loaded and failed alike.</summary>
    public static IEnumerable<ToolManifest> All => Tools.Values;

    /// <summary>Registers the tool; a failed one (<paramref name="loaded"/> false) keeps no assembly.</summary>
    public static void Register(ToolManifest manifest, bool loaded)
    {
        Tools[manifest.Name] = manifest;
        if (!loaded) VeldetixContext.ToolRegistry.Remove(manifest.Name);
    }

    /// <summary>Removes the tool from the registry, the store and the loaded assemblies. True when it was registered.</summary>
    public static bool Delete(string name)
    {
        if (!Tools.TryRemove(name, out _)) return false;
        VeldetixContext.ToolRegistry.Remove(name);
        ToolRegistryStore.Delete(name);
        return true;
    }
}
