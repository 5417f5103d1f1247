namespace Veldetix.Core;

// Process-global handles, created once at plugin load. Singletons by design: MentalMap=stateful
// cache, TouchGate=serialization point, ToolRegistry=runtime dispatch, NamedPlanes=future frame
// registry. Scene reads never go through these — the scene walk stays live.
// RhinoCommon only: no Plugin .State — Map/TouchGate are plain statics here.

using System.Collections.Concurrent;
using System.Collections.Generic;
using Veldetix.Authoring;
using Veldetix.Perception;
using Veldetix.Spatial;
using Veldetix.Ui;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

/// <summary>
/// Plugin-global state: MentalMap perception index, TouchGate serialization point, tool registry,
/// named planes, compiler/dispatch caches, and bridge server port. Accessed from both UI thread and
/// background HTTP threads.
/// </summary>
public static class VeldetixContext
{
    // Scene reads NEVER go through MentalMap. Map is a perception-side cache fed
    // by delta events.
    public static MentalMap Map;                     // perception cache (stateful, single threaded)
    public static object TouchGate;                  // THE serialization point (one instance)
    public static ToolRegistry ToolRegistry;         // runtime dispatch for ai.tool.call / tool.run
    public static RoslynCompiler Compiler;           // compile engine (compiled-tool + script backends)
    public static ToolDispatchCache DispatchCache;   // hash(name+payload+rev) → mutation-delta bundle
    public static int ServerPort;                    // per-domain BridgeServer port (local HTTP API)
    public static readonly Dictionary<string, Plane> NamedPlanes = new();   // future frame registry

    // ACTIVE WORK FRAME. Every builder's planar math runs in WorkFrame. An unset frame reads
    // as PlaneFrame.WorldXY, whose ToWorld/FromWorld are pure identity — the identity baseline
    // the scene-equivalence gate was established against.
    //
    // DOC-AFFINITY: the frame is an affine map OF A DOCUMENT. A frame left on the singleton
    // from an ai.frame.set on document A must never meet document B, or a body is computed
    // and addressed in A's frame while it renders in B. So the ambient frame records its
    // owning document, and the READ accessor WorkFrame enforces affinity: a frame is honoured
    // ONLY while its owning document is the ACTIVE one. Otherwise it reads as identity and the
    // singleton self-clears — the guarantee holds at the single chokepoint every builder reads.
    private static IFrame _workFrame;
    // The owning document the stored frame is valid for. null when no frame is stored or no
    // document was active when it was set.
    private static WeakReference<RhinoDoc> _workFrameDoc;

    /// <summary>
    /// The ACTIVE work frame every builder's planar math lives in — honoured ONLY for the
    /// document that owns it (see the doc-affinity note above). When the active document is
    /// not the owner, this reads as identity and self-clears the singleton, so a frame
    /// <c>ai.frame.set</c> on one document can never silently warp another document's
    /// geometry. Reads with no stored frame resolve to identity.
    /// </summary>
    public static IFrame WorkFrame
    {
        get
        {
            // Copying the field into a local means a concurrent self-clear between the null check
            // and the return cannot make this getter return null.
            var f = _workFrame;
            if (f is null) return PlaneFrame.WorldXY;
            // With no active document, any stored owner compares unequal to null. The frame is
            // then cleared and identity returned.
            var doc = RhinoDoc.ActiveDoc;
            // Clearing happens in three cases: no owner was stamped (frame set with no active
            // document), the owner was garbage-collected, or another document is now active. A
            // frame set with no active document is therefore discarded on its first read.
            if (_workFrameDoc == null || !_workFrameDoc.TryGetTarget(out var owner) || owner != doc)
            {
                // Frame belongs to another document (or its doc is gone) — self-clear so a
                // stale ai.frame.set never leaks into this one. Benign cross-thread read:
                // at worst two threads each recompute the same identity/None.
                _workFrame = null;
                _workFrameDoc = null;
                return PlaneFrame.WorldXY;
            }
            return f;
        }
    }

    /// <summary>
    /// True when the active work frame is the identity baseline (WorldXY), so the callsite
    /// can skip the NumToFrame encode entirely and stay byte-identical to the unmodified path
    /// (the scene-equivalence gate).
    /// </summary>
    public static bool WorkFrameIsDefault => WorkFrame == PlaneFrame.WorldXY;

    /// <summary>
    /// Sets the active work frame to <paramref name="f"/> and records that <paramref name="f"/>
    /// belongs to the ACTIVE document (<c>RhinoDoc.ActiveDoc</c>). A null frame or a call with
    /// no active document stamps no owner, which <see cref="WorkFrame"/> treats as identity.
    /// </summary>
    /// <param name="f">The frame to install, or null to reset to identity.</param>
    public static void SetWorkFrame(IFrame f)
    {
        // ActiveDoc is read once so the stored frame and its owner stamp always refer to the same
        // document.
        var doc = RhinoDoc.ActiveDoc;
        _workFrame = f;
        // Only a non-null frame set while a document is active gets an owner.
        _workFrameDoc = (f is not null && doc is not null)
            ? new WeakReference<RhinoDoc>(doc)
            : null;
    }

    /// <summary>Hook for error-catalogue registration; currently a no-op.</summary>
    public static void InitErrorCatalog()
    {
        // Error catalog belongs to Veldetix.Core, currently no error codes defined. Skipping registration.
    }

    /// <summary>
    /// Read an object's NL-level Origin tag (provenance sidecar).
    /// </summary>
    /// <param name="doc">The document holding the object.</param>
    /// <param name="id">The object's Rhino id.</param>
    /// <returns>The resolved <see cref="OriginTag"/>.</returns>
    public static OriginTag ReadOrigin(RhinoDoc doc, System.Guid id) => Provenance.Read(doc, id);

    /// <summary>Persist the AI_Created tag on a freshly added object and insert it into the
    /// mental map. Called from every <c>ai.*</c> additive op.</summary>
    /// <param name="id">The object just added to the scene.</param>
    public static void TagAiCreated(System.Guid id)
    {
        // Before boot nothing happens, not even the provenance write, so objects added then carry
        // no AiCreated tag.
        if (Map is null) return; // not booted
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return;
        // The tag is written before the lookup, so it persists even when FindId returns null and
        // the map is left without an entry.
        Provenance.Write(doc, id, OriginTag.AiCreated);
        var obj = doc.Objects.FindId(id);
        if (obj is not null)
        {
            // The layer name is looked up by the object's LayerIndex in the same document that
            // holds the object.
            Map.Insert(id, obj.Geometry.GetBoundingBox(true), Geo.TypeName(obj.Geometry), doc.Layers[obj.Attributes.LayerIndex].Name, OriginTag.AiCreated);
        }
    }

    /// <summary>Carry provenance across a retiring op. Writes the preserved origin
    /// tag onto the new id and swaps the map entry from the old id to the new one. Called by
    /// the transform ops just before the old id is deleted.</summary>
    /// <param name="oldId">The id being replaced (about to be deleted).</param>
    /// <param name="newId">The replacement id just added by the transform.</param>
    /// <param name="preserved">The preserved origin tag to write onto the new id.</param>
    public static void OnTransformed(System.Guid oldId, System.Guid newId, OriginTag preserved)
    {
        // Before boot neither the provenance write nor the map swap happens.
        if (Map is null) return; // not booted
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return;
        Provenance.Write(doc, newId, preserved);
        // Keep Map coherent: the old id is gone (deleted by the op), the new id is a
        // fresh object with the preserved origin.
        Map.Remove(oldId);
        // The old entry is already removed at this point. If the new id cannot be found, the map
        // ends up with no entry for either id.
        var obj = doc.Objects.FindId(newId);
        if (obj is not null)
            Map.Insert(newId, obj.Geometry.GetBoundingBox(true), Geo.TypeName(obj.Geometry), doc.Layers[obj.Attributes.LayerIndex].Name, preserved);
    }

    /// <summary>Deleted object → drop from mental map (delta event).</summary>
    /// <param name="id">The object removed from the scene.</param>
    public static void OnDeleted(System.Guid id)
    {
        if (Map is not null) Map.Remove(id);
    }

    /// <summary>Lifecycle reconcile: mark the cache stale and run BootScan on the
    /// active document. Called from the document/lifecycle delta handlers.</summary>
    public static void MarkStaleAndReconcile()
    {
        if (Map is null) return; // not booted
        // The map is marked stale even when no document is active. In that case no BootScan
        // follows and it stays stale.
        Map.MarkStale();
        var doc = RhinoDoc.ActiveDoc;
        if (doc is not null) Map.BootScan(doc);
    }
}
