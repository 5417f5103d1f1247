namespace Veldetix.Perception;

/// <summary>
/// MAPPA MENTALE — cache di percezione degli oggetti del documento: SEGUE il modello,
/// alimentata dagli eventi delta e ricostruita da BootScan. Single-threaded (UI thread).
/// </summary>
public sealed class MentalMap
{
    /// <summary>
    /// Keyed by object id, so inserting an id already present replaces its entry.
    /// </summary>
    private readonly Dictionary<Guid, (Rhino.Geometry.BoundingBox Box, string TypeName, string LayerName, OriginTag Origin)> _entries = new();

    /// <summary>Numero di voci in mappa.</summary>
    public int Count => _entries.Count;

    /// <summary>True dopo MarkStale, fino al prossimo BootScan.</summary>
    public bool Stale { get; private set; }

    /// <summary>Inserisce (o sostituisce) la voce di un oggetto.</summary>
    public void Insert(Guid id, Rhino.Geometry.BoundingBox box, string typeName, string layerName, OriginTag origin) =>
        _entries[id] = (box, typeName, layerName, origin);

    /// <summary>Toglie la voce di un oggetto.</summary>
    public void Remove(Guid id) => _entries.Remove(id);

    /// <summary>Segna la mappa come non piu' affidabile.</summary>
    public void MarkStale() => Stale = true;

    /// <summary>Re-bootstrap dai Document Objects: dimentica tutto, inserisce ogni oggetto del
    /// documento e toglie il segno stale. Ritorna il numero di voci.</summary>
    public int BootScan(Rhino.RhinoDoc doc)
    {
        // Clearing first drops entries of objects deleted since the last scan.
        _entries.Clear();
        // Provenance.Read looks the object up again by id to read its user string.
        foreach (var obj in doc.Objects)
            Insert(obj.Id, obj.Geometry.GetBoundingBox(true), Veldetix.Spatial.Geo.TypeName(obj.Geometry),
                doc.Layers[obj.Attributes.LayerIndex].Name, Provenance.Read(doc, obj.Id));
        // Cleared only after a full pass: an exception mid-scan leaves Stale as it was and the map
        // partly filled.
        Stale = false;
        return Count;
    }

    /// <summary>Conteggio reale: gli oggetti del documento.</summary>
    public static int RealCount(Rhino.RhinoDoc doc) => doc.Objects.Count;
}
