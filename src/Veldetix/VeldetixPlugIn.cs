[assembly: System.Runtime.InteropServices.Guid("5f0e9c51-3a4b-4d7e-9a57-2c1b8e6f4d30")]

namespace Veldetix;

using Rhino;
using Rhino.PlugIns;
using Veldetix.Authoring;
using Veldetix.Core;
using Veldetix.Perception;
using Veldetix.Ui;

/// <summary>The Obvomex plug-in Rhino loads: process-global context, delta hooks, palette,
/// promoted tools, HTTP bridge and the first-start onboarding.</summary>
public sealed class VeldetixPlugIn : PlugIn
{
    /// <summary>Runs on the UI thread when Rhino loads the plug-in.</summary>
    /// <param name="errorMessage">Reported to the user when the load fails.</param>
    /// <returns>Always Success: a part that cannot start says so on the command line.</returns>
    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        RhinoUi.InstallUnhandledGuard();
        RhinoUi.Warmup();
        VeldetixContext.Map = new MentalMap();
        VeldetixContext.TouchGate = new object();
        VeldetixContext.ToolRegistry = new ToolRegistry();
        VeldetixContext.Compiler = new RoslynCompiler();
        VeldetixContext.DispatchCache = new ToolDispatchCache();
        VeldetixContext.InitErrorCatalog();
        if (RhinoDoc.ActiveDoc is { } doc) VeldetixContext.Map.BootScan(doc);
        // Delta handlers (VeldetixContext: Map is fed by delta events, reconciled on lifecycle).
        RhinoDoc.DeleteRhinoObject += (_, e) => VeldetixContext.OnDeleted(e.ObjectId);
        RhinoDoc.EndOpenDocument += (_, _) => VeldetixContext.MarkStaleAndReconcile();
        SelectionStateStore.Install();
        Rhino.UI.Panels.RegisterPanel(this, typeof(VeldetixPalettePanel), "Obvomex", VeldetixIcon.Icon());
        AuthoringBootstrap.Recover();
        Veldetix.Bridge.BridgeServer.Start();
        Veldetix.Onboarding.Onboarding.Install();
        return LoadReturnCode.Success;
    }
}
