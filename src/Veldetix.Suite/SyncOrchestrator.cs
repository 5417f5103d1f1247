namespace Veldetix.Perception;

/// <summary>
/// SYNC — l'orchestratore dei livelli. Stato canonico = il modello 3D.
/// La mappa è un'astrazione che SEGUE il modello.
///
///   L2 INV  — VERIFICA per conteggio: nessuna azione correttiva.
///   L3 REB  — RE-BOOTSTRAP dai Document Objects: forzato, oppure
///             auto-heal se il conteggio trova deriva (severity
///             `minor`/`alarm`).
///   L4 REC  — il REB non riconcilia → eccezione.
/// </summary>
public static class SyncOrchestrator
{
    /// <summary>
    /// Example: real 100, map 88 gives drift 12 and 0.12 &gt; 0.10, so "alarm". Map 95 gives 0.05,
    /// so "minor".
    /// </summary>
    private const double Threshold = 0.10; // |real-map| / real > 10%

    /// <summary>
    /// Esegue la verifica di consistenza. Ritorna il telemetry/result.
    /// Lancia DslException se la mappa non riconcilia.
    /// </summary>
    public static Dictionary<string, object?> Run(string level)
    {
        var map = Veldetix.Core.VeldetixContext.Map
                  ?? throw new Veldetix.Core.DslException("ENGINE",
                      "mental-map non inizializzata");

        // All document reads and the rebuild run through RhinoUi.Invoke with the default timeout.
        return Veldetix.Core.RhinoUi.Invoke(() =>
        {
            var doc = Rhino.RhinoDoc.ActiveDoc
                      ?? throw new Veldetix.Core.DslException("ENGINE",
                          "nessun RhinoDoc attivo");

            var realCount = MentalMap.RealCount(doc);
            var mapCount = map.Count;

            // "L2" and "L3" are explicit. Any other level means auto-heal.
            if (level == "L2")
            {
                // verifica pura: nessuna azione correttiva.
                return Result("L2", realCount, mapCount,
                    realCount == mapCount ? "in_sync" : "drift", null);
            }

            if (level == "L3")
            {
                // L3 — re-bootstrap forzato.
                int rebuilt = map.BootScan(doc);
                // A forced rebuild never throws on mismatch. The in_sync field reports it.
                return Result("L3", MentalMap.RealCount(doc), rebuilt, "rebuilt", null);
            }

            // auto-heal su deriva.
            // telemetria `drift`: reale vs mappa PRIMA del re-bootstrap.
            var drift = Math.Abs(realCount - mapCount);
            if (drift == 0)
                return Result("L2", realCount, mapCount, "in_sync", null);
            // unloaded means exactly one side is empty. With real 0 and map 5, driftPct is set to
            // 1.0 instead of dividing by zero.
            var unloaded = realCount == 0 ^ mapCount == 0;
            double driftPct = realCount == 0 ? 1.0 : (double)drift / realCount;
            int after = map.BootScan(doc);
            int afterReal = MentalMap.RealCount(doc);
            // L4 — il re-bootstrap non riconcilia: informare il CdO, non
            // proseguire con la mappa inaffidabile (lancia).
            if (after != afterReal)
                throw new Veldetix.Core.DslException(
                    "ERROR_STATE_UNSYNCED",
                    $"L4: rebuild non riconcilia (doc={afterReal}, map={after})");
            // An unloaded side is always "alarm", whatever the percentage.
            var severity = driftPct > Threshold || unloaded ? "alarm" : "minor";
            return Result("L3", afterReal, after, "rebuilt", severity);
        }, Veldetix.Core.RhinoUi.DefaultTimeoutMs);
    }

    private static Dictionary<string, object?> Result(string level, int doc, int map,
                                                       string status, string? severity)
    {
        var d = new Dictionary<string, object?>
        {
            ["level"] = level,
            ["doc_count"] = doc,
            ["map_count"] = map,
            ["in_sync"] = doc == map,
            ["status"] = status,
        };
        // The severity key appears only on auto-heal rebuilds.
        if (severity is not null) d["severity"] = severity;
        return d;
    }
}
