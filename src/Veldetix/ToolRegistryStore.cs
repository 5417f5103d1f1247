namespace Veldetix.Authoring;

using System.Text.Json;
using Veldetix.Core;

/// <summary>A promoted tool's manifest: what the agent is told about it, and its version.</summary>
public sealed record ToolManifest(string Name, string Description, string AgentDescription, string? Partition, int Version);

/// <summary>
/// Reload-permanent store of promoted tools: one JSON manifest and one held .cs source per tool,
/// under SuitePaths.LocalAppData (so the onboarding sandbox confines it).
/// </summary>
public static class ToolRegistryStore
{
    private static string Dir => Path.Combine(SuitePaths.LocalAppData, "Veldetix", "tools");

    private static string FileOf(string name, string extension) => Path.Combine(Dir, name + extension);

    /// <summary>Every stored manifest.</summary>
    public static IEnumerable<ToolManifest> ListAll() => Directory.Exists(Dir)
        ? Directory.GetFiles(Dir, "*.json").Select(f => LoadManifest(Path.GetFileNameWithoutExtension(f))!).ToList()
        : new List<ToolManifest>();

    /// <summary>The held source, or null when none is held.</summary>
    public static string? GetSource(string name) =>
        File.Exists(FileOf(name, ".cs")) ? File.ReadAllText(FileOf(name, ".cs")) : null;

    /// <summary>The stored manifest, or null when there is none.</summary>
    public static ToolManifest? LoadManifest(string name) =>
        File.Exists(FileOf(name, ".json")) ? JsonSerializer.Deserialize<ToolManifest>(File.ReadAllText(FileOf(name, ".json"))) : null;

    /// <summary>Stores the manifest and its source.</summary>
    public static void Save(ToolManifest manifest, string source)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FileOf(manifest.Name, ".json"), JsonSerializer.Serialize(manifest));
        File.WriteAllText(FileOf(manifest.Name, ".cs"), source);
    }

    /// <summary>Removes the manifest and its source.</summary>
    public static void Delete(string name)
    {
        File.Delete(FileOf(name, ".json"));
        File.Delete(FileOf(name, ".cs"));
    }
}
