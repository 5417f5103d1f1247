using System.Runtime.CompilerServices;

namespace Veldetix.Perception;

public static class SelectionStateStore
{
    // Lo stato di selezione è dello STATO di Rhino
    // (proprietà dell'oggetto), NON della viewport. UIBridge lo legge
    // al bootstrap/SR; gli eventi Rhino ridisegnano senza re-SR.
    // Per-RhinoDoc — niente "aggiornamento globale" che
    // mescolava i documenti in Rhino 8 multi-doc.
    private static bool _installed;
    /// <summary>
    /// Entries vanish with their RhinoDoc once it is collected, so closed documents need no
    /// explicit cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<Rhino.RhinoDoc, HashSet<Guid>> _byDoc = new();

    public static void Install()
    {
        // Guards against attaching the event handlers more than once.
        if (_installed) return;
        _installed = true;
        Rhino.RhinoDoc.SelectObjects += (s, e) => Refresh(e.Document);
        Rhino.RhinoDoc.DeselectObjects += (s, e) => Refresh(e.Document);
        Rhino.RhinoDoc.DeselectAllObjects += (s, e) => Refresh(e.Document);
    }

    private static HashSet<Guid> Read(Rhino.RhinoDoc doc)
    {
        var set = new HashSet<Guid>();
        var sel = doc.Objects.GetSelectedObjects(false, false);
        if (sel is not null)
            foreach (var o in sel) set.Add(o.Id);
        return set;
    }

    private static void Refresh(Rhino.RhinoDoc? doc)
    {
        if (doc is null) return;
        _byDoc.AddOrUpdate(doc, Read(doc));
    }

    /// <summary>
    /// The selection is always re-read from the document rather than served from the cache. The
    /// cache is then refreshed and a copy returned.
    /// </summary>
    public static List<Guid> Current(Rhino.RhinoDoc? doc)
    {
        if (doc is null) return new List<Guid>();
        var set = Read(doc);
        _byDoc.AddOrUpdate(doc, set);
        return set.ToList();
    }
}
