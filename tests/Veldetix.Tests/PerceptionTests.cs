/*
 * Tests how the plug-in's shared static context tracks Rhino documents: sync runs that verify or
 * rebuild the object map, map updates from tagging, transforms, deletes and reconcile, and no-op
 * handlers while the map is null. It also tests the per-document work frame, per-document
 * selection and the touch decision for each origin. Every test starts from TestHost.NewDoc, which
 * makes a new active document and boot-scans it into VeldetixContext.Map, so each assertion reads
 * the shared map as that document left it.
 */
using Rhino;
using Veldetix.Core;
using Veldetix.Perception;
using Veldetix.Spatial;
using Xunit;

namespace Veldetix.Tests;

public class PerceptionTests
{
    [Fact]
    public void SyncVerifiesRebuildsAndGradesTheDrift()
    {
        var doc = TestHost.NewDoc(20);
        // NewDoc(20) boot-scanned 20 points, so the map already matches the document.
        Assert.Equal("in_sync", SyncOrchestrator.Run("L2")["status"]);

        // Adding a point does not update the map here, which opens a gap of one object.
        doc.Objects.AddPoint(new Rhino.Geometry.Point3d());
        // "L2" only reports: it counts 21 in the document against 20 in the map and leaves the map
        // at 20.
        var drift = SyncOrchestrator.Run("L2");
        Assert.Equal(("drift", 21, 20), (drift["status"], drift["doc_count"], drift["map_count"]));
        Assert.Equal(20, VeldetixContext.Map.Count);

        // "L3" rebuilds the map from the document, closing the gap to 21.
        Assert.Equal(("rebuilt", 21), (SyncOrchestrator.Run("L3")["status"], VeldetixContext.Map.Count));

        doc.Objects.AddPoint(new Rhino.Geometry.Point3d());
        // "auto" both rebuilds and grades the drift; a gap of one is graded "minor".
        var minor = SyncOrchestrator.Run("auto");
        Assert.Equal(("rebuilt", "minor", 22), (minor["status"], minor["severity"], VeldetixContext.Map.Count));

        // A gap of three is graded "alarm", and the following "in_sync" shows that the alarm run
        // also rebuilt the map.
        for (int i = 0; i < 3; i++) doc.Objects.AddPoint(new Rhino.Geometry.Point3d());
        Assert.Equal("alarm", SyncOrchestrator.Run("auto")["severity"]);
        Assert.Equal("in_sync", SyncOrchestrator.Run("auto")["status"]);
    }

    [Fact]
    public void TheMapFollowsTaggingTransformsDeletesAndReconcile()
    {
        var doc = TestHost.NewDoc();
        var ai = doc.Objects.AddPoint(new Rhino.Geometry.Point3d());
        // The new document was empty, so only the tag puts this point in the map.
        VeldetixContext.TagAiCreated(ai);
        Assert.Equal((OriginTag.AiCreated, 1), (Provenance.Read(doc, ai), VeldetixContext.Map.Count));

        var moved = doc.Objects.AddPoint(new Rhino.Geometry.Point3d(1, 1, 1));
        // The tag moves from the old id to the new one with the given origin, so deleting the old
        // object leaves one entry.
        VeldetixContext.OnTransformed(ai, moved, OriginTag.Frozen);
        doc.Objects.Delete(ai, true);
        Assert.Equal((OriginTag.Frozen, 1), (Provenance.Read(doc, moved), VeldetixContext.Map.Count));

        // Deletes through the document drop map entries without an explicit call.
        doc.Objects.Delete(moved, true);
        Assert.Equal(0, VeldetixContext.Map.Count);

        doc.Objects.AddPoint(new Rhino.Geometry.Point3d());
        // The untagged point is only picked up by reconcile, which also clears the stale flag.
        VeldetixContext.MarkStaleAndReconcile();
        Assert.Equal((1, false), (VeldetixContext.Map.Count, VeldetixContext.Map.Stale));
    }

    [Fact]
    public void BeforeBootTheMapHandlersDoNothing()
    {
        var doc = TestHost.NewDoc();
        var id = doc.Objects.AddPoint(new Rhino.Geometry.Point3d());
        var map = VeldetixContext.Map;
        // The map is static and shared, so it is restored in the finally block for the tests that
        // follow.
        VeldetixContext.Map = null!;
        try
        {
            VeldetixContext.TagAiCreated(id);
            VeldetixContext.OnTransformed(id, id, OriginTag.Frozen);
            VeldetixContext.OnDeleted(id);
            VeldetixContext.MarkStaleAndReconcile();
            // With no map, an object reads as HumanCreated.
            Assert.Equal(OriginTag.HumanCreated, VeldetixContext.ReadOrigin(doc, id));
        }
        finally { VeldetixContext.Map = map; }
    }

    [Fact]
    public void AWorkFrameHoldsOnlyForItsOwnDocument()
    {
        var a = TestHost.NewDoc();
        var frame = new PlaneFrame(new Rhino.Geometry.Plane { Origin = new Rhino.Geometry.Point3d(1, 2, 3) });
        // The frame is set while document a is active.
        VeldetixContext.SetWorkFrame(frame);
        Assert.Same(frame, VeldetixContext.WorkFrame);

        TestHost.NewDoc();
        // A newly created document becomes active and sees the default frame.
        Assert.True(VeldetixContext.WorkFrameIsDefault);
        RhinoDoc.ActiveDoc = a;
        // Going back to a does not bring the frame back: the assertion expects WorldXY.
        Assert.Same(PlaneFrame.WorldXY, VeldetixContext.WorkFrame);
    }

    [Fact]
    public void SelectionFollowsEachDocumentOnItsOwn()
    {
        var a = TestHost.NewDoc();
        var b = TestHost.NewDoc();
        var pa = a.Objects.AddPoint(new Rhino.Geometry.Point3d());
        var pb = b.Objects.AddPoint(new Rhino.Geometry.Point3d());
        // Selection is stored per document, so selecting in a leaves b empty.
        a.Objects.Select(pa, true);
        Assert.Equal(new[] { pa }, SelectionStateStore.Current(a));
        Assert.Empty(SelectionStateStore.Current(b));

        b.Objects.Select(pb, true);
        // Deselecting one object and UnselectAll both clear the stored selection.
        a.Objects.Select(pa, false);
        Assert.Empty(SelectionStateStore.Current(a));
        b.Objects.UnselectAll();
        Assert.Empty(SelectionStateStore.Current(b));
    }

    [Fact]
    public void EachOriginGetsItsTouchDecision()
    {
        // Frozen is denied, AI-created and speculative are allowed, human-created needs approval.
        Assert.Equal(TouchDecision.Denied, TouchPermissionPolicy.Check(OriginTag.Frozen));
        Assert.Equal(TouchDecision.Allowed, TouchPermissionPolicy.Check(OriginTag.AiCreated));
        Assert.Equal(TouchDecision.Allowed, TouchPermissionPolicy.Check(OriginTag.Speculative));
        Assert.Equal(TouchDecision.RequiresApproval, TouchPermissionPolicy.Check(OriginTag.HumanCreated));
    }
}
