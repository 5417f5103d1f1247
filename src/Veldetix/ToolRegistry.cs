namespace Veldetix.Authoring;

using System.Collections.Concurrent;
using System.Reflection;

/// <summary>Runtime dispatch (VeldetixContext.ToolRegistry): each promoted tool's loaded assembly,
/// for this session only (assemblies are discarded on exit; AuthoringBootstrap reloads them).</summary>
public sealed class ToolRegistry
{
    private readonly ConcurrentDictionary<string, Assembly> _loaded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Loads the compiled assembly and keeps it under the tool's name.</summary>
    public void Save(string name, byte[] bytes) => _loaded[name] = Assembly.Load(bytes);

    /// <summary>The tool's loaded assembly, or null when none is loaded.</summary>
    public Assembly? Get(string name) => _loaded.TryGetValue(name, out var assembly) ? assembly : null;

    /// <summary>Forgets the tool's assembly.</summary>
    public void Remove(string name) => _loaded.TryRemove(name, out _);
}

/// <summary>hash(name+payload+rev) → mutation-delta bundle (VeldetixContext.DispatchCache).</summary>
public sealed class ToolDispatchCache : ConcurrentDictionary<string, object> { }
