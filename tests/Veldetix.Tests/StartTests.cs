/*
 * Checks that loading the plug-in fills the shared context, registers the three commands and opens
 * and closes the palette. It also checks that a separate command-line Rhino process still loads
 * the plug-in and runs typed commands while this process holds the bridge port. Parallel tests are
 * turned off for the assembly because all tests share the static context and one captured console
 * log.
 */
using System.Diagnostics;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Veldetix.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Veldetix.Tests;

public class StartTests
{
    [Fact]
    public void LoadingThePlugInSetsUpTheContextTheCommandsAndThePalette()
    {
        Assert.Equal(LoadPlugInResult.Success, TestHost.Loaded);
        Assert.NotNull(VeldetixContext.Map);
        Assert.NotNull(VeldetixContext.TouchGate);
        Assert.NotNull(VeldetixContext.ToolRegistry);
        Assert.NotNull(VeldetixContext.Compiler);
        Assert.NotNull(VeldetixContext.DispatchCache);
        Assert.Equal(Bridge.BridgeServer.DefaultPort, VeldetixContext.ServerPort);
        // Each command must resolve to a registered id.
        foreach (var name in new[] { "ObvomexDispatch", "ObvomexPalette", "ObvomexRunTool" })
            Assert.NotEqual(Guid.Empty, Command.LookupCommandId(name, true));

        RhinoApp.RunScript("ObvomexDispatch", true);
        Assert.Equal(Result.Success, Command.LastCommandResult);
        // Output goes to the captured log, so the test polls for the message instead of reading it
        // at once.
        TestHost.WaitFor("[Obvomex] dispatcher attivo. Usa il bridge HTTP /api/dsl per i tool.");
    }

    [Fact]
    public void ObvomexPaletteOpensThePanelOfPromotedToolsThenClosesIt()
    {
        _ = TestHost.Loaded;
        // A tool is installed first so the palette has an entry to list.
        Authoring.ToolInstaller.Install("PaletteTool", ToolTests.Source("\"p\""), "d", "d", null);
        var panel = Ui.VeldetixPalettePanel.PanelId;

        // The same command toggles the panel: the first run shows it and the second hides it.
        RhinoApp.RunScript("ObvomexPalette", true);
        Assert.True(Rhino.UI.Panels.IsPanelVisible(panel));
        RhinoApp.RunScript("ObvomexPalette", true);
        Assert.False(Rhino.UI.Panels.IsPanelVisible(panel));
        TestHost.WaitFor("[Obvomex] palette chiusa");
        // The panel content is a label listing one tool name per line.
        Assert.Contains("PaletteTool", ((Eto.Forms.Label)new Ui.VeldetixPalettePanel().Content).Text.Split('\n'));
    }

    [Fact]
    public void TheRhinoCommandLineLoadsThePlugInAndRunsTypedCommandsWhileTheBridgePortIsTaken()
    {
        _ = TestHost.Loaded; // this process holds the bridge port
        var bin = Path.GetDirectoryName(typeof(StartTests).Assembly.Location)!;
        // The child process runs RhinoCommandLine.exe under mono, with the plug-in path as its
        // argument.
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(bin, "RhinoCommandLine.exe")}\" \"{Path.Combine(bin, "Veldetix.dll")}\"")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        // The child gets its own sandbox folder so its suite paths stay apart from this process's.
        start.EnvironmentVariables[SuitePaths.SandboxEnv] = Path.Combine(TestHost.Sandbox, "cli");
        using var rhino = Process.Start(start)!;
        rhino.StandardInput.WriteLine("ObvomexDispatch");
        // Exit ends the child so that ReadToEnd can return.
        rhino.StandardInput.WriteLine("Exit");
        var output = rhino.StandardOutput.ReadToEnd();
        Assert.True(rhino.WaitForExit(60000));

        Assert.Contains("Plug-in Veldetix.dll: Success", output);
        // The bridge cannot bind the port, yet loading and the dispatch command still succeed.
        Assert.Contains($"[Obvomex] bridge HTTP non avviato sulla porta {Bridge.BridgeServer.DefaultPort}", output);
        Assert.Contains("[Obvomex] dispatcher attivo.", output);
    }
}
