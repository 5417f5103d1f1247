namespace Veldetix.Dsl;

/// <summary>What the dispatcher hands a verb. No verb reads it yet, so it carries nothing.</summary>
public sealed class VerbContext { }

/// <summary>The host verbs the HTTP bridge (/api/dsl) dispatches.</summary>
public static class Verbs
{
    private static readonly Dictionary<string, Func<Dictionary<string, object?>, VerbContext, object?>> Table = new()
    {
        ["ghingest"] = Veldetix.Gh.GhIngestVerb.Run,
        // L2 verifies, L3 rebuilds, anything else auto-heals.
        ["sync"] = (a, _) => Veldetix.Perception.SyncOrchestrator.Run(a.TryGetValue("level", out var level) ? level as string ?? "" : ""),
        ["tool.run"] = (a, _) => Veldetix.Authoring.PromotedToolRunner.Run(a["name"] as string ?? ""),
    };

    /// <summary>Runs <paramref name="verb"/> with its arguments; an unknown verb throws KeyNotFoundException (REF_UNKNOWN).</summary>
    public static object? Dispatch(string verb, Dictionary<string, object?> args) =>
        Table.TryGetValue(verb, out var run) ? run(args, new VerbContext()) : throw new KeyNotFoundException($"verbo sconosciuto: {verb}");
}
