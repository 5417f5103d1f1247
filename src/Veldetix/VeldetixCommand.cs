namespace Veldetix.Commands;

using System;
using Rhino;
using Rhino.Commands;

// Obvomex's native commands, all VISIBLE and MEANINGFUL. The HTTP bridge is the canonical
// path for tool dispatch; ObvomexDispatch only points the operator there.

/// <summary>Native command ObvomexDispatch: log-only placeholder pointing at the HTTP bridge.</summary>
public sealed class VeldetixDispatchCommand : Command
{
    /// <summary>Singleton instance for native command registration.</summary>
    public static VeldetixDispatchCommand Instance { get; private set; } = null!;

    /// <summary>Sets Instance singleton on construction.</summary>
    public VeldetixDispatchCommand() { Instance = this; }

    /// <summary>The visible command name in Rhino's command list.</summary>
    public override string EnglishName => "ObvomexDispatch";

    /// <summary>
    /// Logs that the dispatcher is active and that tools are reached through the HTTP
    /// bridge (/api/dsl).
    /// </summary>
    /// <param name="doc">Active document.</param>
    /// <param name="mode">Scripted/Interactive/Replay run mode.</param>
    /// <returns>Always Success.</returns>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        RhinoApp.WriteLine(
            "[Obvomex] dispatcher attivo. Usa il bridge HTTP /api/dsl per i tool.");
        return Result.Success;
    }
}

/// <summary>Native command ObvomexPalette: toggles the Obvomex palette panel.</summary>
public sealed class VeldetixPaletteCommand : Command
{
    /// <summary>Singleton instance for native command registration.</summary>
    public static VeldetixPaletteCommand? Instance { get; private set; }
    /// <summary>Sets the singleton instance on construction.</summary>
    public VeldetixPaletteCommand() { Instance = this; }
    /// <summary>Command name as registered in Rhino's command list.</summary>
    public override string EnglishName => "ObvomexPalette";
    /// <summary>Toggle the palette panel on command run.</summary>
    /// <remarks>Toggle command — open=hide, closed=show.</remarks>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        Guid pid = Veldetix.Ui.VeldetixPalettePanel.PanelId;
        bool was = Rhino.UI.Panels.IsPanelVisible(pid);
        if (was) Rhino.UI.Panels.ClosePanel(pid);
        else     Rhino.UI.Panels.OpenPanel(pid);
        RhinoApp.WriteLine("[Obvomex] palette " + (was ? "chiusa" : "aperta"));
        return Result.Success;
    }
}

/// <summary>
/// Native command ObvomexRunTool: the operator's way to run a promoted tool by name.
/// </summary>
public sealed class VeldetixRunToolCommand : Command
{
    /// <summary>Singleton instance for native command registration.</summary>
    public static VeldetixRunToolCommand? Instance { get; private set; }
    /// <summary>Sets the singleton instance on construction.</summary>
    public VeldetixRunToolCommand() { Instance = this; }
    /// <summary>Command name as registered in Rhino's command list.</summary>
    public override string EnglishName => "ObvomexRunTool";
    /// <summary>
    /// Prompt for a tool name and run it via Veldetix.Authoring.PromotedToolRunner. Returns
    /// Result.Cancel on an empty name, Result.Success if the tool runs, or Result.Failure
    /// (with the error logged to Rhino's command line) if execution fails.
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        string name = "";
        var input = Rhino.Input.RhinoGet.GetString("Obvomex tool name", true, ref name);
        if (input != Result.Success) return input;
        name = (name ?? "").Trim();
        if (string.IsNullOrEmpty(name)) return Result.Cancel;
        try
        {
            Veldetix.Authoring.PromotedToolRunner.Run(name);
            return Result.Success;
        }
        catch (System.Exception ex)
        {
            RhinoApp.WriteLine($"[Obvomex] tool '{name}' fallito: {ex.Message}");
            return Result.Failure;
        }
    }
}
