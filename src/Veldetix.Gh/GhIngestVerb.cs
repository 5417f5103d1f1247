using System;
using System.Collections.Generic;
using System.Linq;

namespace Veldetix.Gh {
/// <summary>Verbo host `ghingest`: elenca gli UserObject GH, per ognuno genera un sorgente wrapper e lo installa come tool via <c>Veldetix.Authoring.ToolInstaller</c>; con prune elimina i tool auto-generati il cui UserObject non c'e' piu'.</summary>
public static class GhIngestVerb {
    /// <summary>Marker in testa alla descrizione dei tool auto-generati: li distingue da quelli scritti a mano e li rende eleggibili al prune.</summary>
    public const string Marker = "[gh-ingested]";

    public static object Run(Dictionary<string, object?> a, Veldetix.Dsl.VerbContext c) {
        // Prune runs only for a boolean true; a missing key or any other type means no prune.
        var prune = a.TryGetValue("prune", out var pg) && pg is bool pb && pb;
        return Ingest(prune);
    }

    public static Dictionary<string, object> Ingest(bool prune) {
        // L'elenco si legge sullo UI-thread
        var candidates = Veldetix.Core.RhinoUi.Invoke(() => GhInProcess.ListVeldetixUserObjects(), 30000);
        var ingested = new List<object>();
        var skipped = new List<object>();
        var errors = new List<object>();
        var veldetixNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var obj in candidates) {
            var name = SanitizeName(obj.Name);
            // Names that are skipped or fail to install are still recorded, so prune never deletes
            // the tool of a UserObject that still exists.
            veldetixNames.Add(name.ToUpperInvariant());

            // Un manifest esistente senza marker e' scritto a mano e non si tocca; uno marcato gh-ingested viene reinstallato
            var existing = Veldetix.Authoring.ToolRegistryStore.LoadManifest(name);
            if (existing != null && !(existing.AgentDescription ?? "").StartsWith(Marker, StringComparison.Ordinal)) {
                skipped.Add(new Dictionary<string, object> { ["name"] = name, ["reason"] = "name-collision (hand-authored)" });
                continue;
            }

            try {
                var src = BuildWrapperSource(obj.Name);
                var partition = string.IsNullOrWhiteSpace(obj.SubCategory) ? "veldetix" : obj.SubCategory;
                var fallback = $"{Marker} {partition}/{obj.Name} - istanzia e baka l'UserObject GH '{obj.Name}'.";
                var description = string.IsNullOrWhiteSpace(obj.Description) ? fallback : obj.Description;
                var r = Veldetix.Authoring.ToolInstaller.Install(name, src, description, fallback, obj.SubCategory);
                ingested.Add(new Dictionary<string, object> {
                    ["name"] = r.Name, ["version"] = (double)r.Version, ["bumped"] = r.Bumped, ["partition"] = obj.SubCategory
                });
            } catch (Exception ex) {
                // One failing UserObject is reported and the loop goes on with the rest.
                errors.Add(new Dictionary<string, object> { ["name"] = name, ["error"] = ex.Message });
            }
        }

        var pruned = new List<object>();
        if (prune) {
            // ToList snapshots the manifests first, so Delete runs on a copy rather than the
            // sequence being iterated.
            foreach (var m in Veldetix.Authoring.PromotionManager.All.ToList()) {
                // Delete is reached only for marked manifests with no matching UserObject; only
                // successful deletes are reported.
                if ((m.AgentDescription ?? "").StartsWith(Marker, StringComparison.Ordinal)
                    && !veldetixNames.Contains(m.Name)
                    && Veldetix.Authoring.PromotionManager.Delete(m.Name))
                    pruned.Add(m.Name);
            }
        }

        return new Dictionary<string, object> {
            ["ingested"] = ingested, ["skipped"] = skipped, ["errors"] = errors,
            ["pruned"] = pruned, ["count"] = (double)ingested.Count
        };
    }

    /// <summary>Nome UserObject -> identificatore tool: lettere, cifre e '_' restano, il resto diventa '_', '_' ai bordi tolti; vuoto -> "GH_TOOL".</summary>
    public static string SanitizeName(string ghName) {
        // "My Tool-2" becomes "My_Tool_2" and "--" trims to empty, giving "GH_TOOL"; different
        // names like "a b" and "a-b" collapse to the same identifier.
        var s = new string((ghName ?? "").Select(ch => char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_').ToArray()).Trim('_');
        return string.IsNullOrEmpty(s) ? "GH_TOOL" : s;
    }

    /// <summary>Sorgente C# del tool generato: esegue l'UserObject via <c>GhInProcess.RunInstantiated</c> e riporta quanti oggetti ha prodotto.</summary>
    public static string BuildWrapperSource(string ghName) {
        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // are not doubled again: a"b becomes a\"b inside the generated string literal.
        var safe = (ghName ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        return "// veldetix:gh-ingested name=" + safe + "\n" +
               "using System.Collections.Generic;\n" +
               "using Veldetix.Gh;\n" +
               "public static class Tool {\n" +
               "  public static string Run() {\n" +
               "    var res = GhInProcess.RunInstantiated(\"" + safe + "\", new Dictionary<string,object>(), new List<string>());\n" +
               "    return \"baked \" + res.Ids.Count + \" object(s) from '" + safe + "'\";\n" +
               "  }\n" +
               "}\n";
    }
}
}
