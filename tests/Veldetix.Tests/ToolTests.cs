/*
 * Tests the tool pipeline: running an installed tool by typed name, versioning on install,
 * refusing source that does not compile, and recovery of saved tools from disk. Tools are built
 * from one-line sources that Source produces, and installs write to the sandboxed suite paths.
 */
using Rhino;
using Rhino.Commands;
using Veldetix.Authoring;
using Veldetix.Core;
using Xunit;

namespace Veldetix.Tests;

public class ToolTests
{
    /// <summary>A tool source whose Tool.Run() returns the C# expression <paramref name="result"/>.</summary>
    public static string Source(string result) =>
        "public static class Tool { public static string Run() { return " + result + "; } }";

    /// <summary>
    /// Queues the typed name on standard input before running the command, then returns the
    /// command's result.
    /// </summary>
    private static Result RunTool(string typedName)
    {
        Console.SetIn(new StringReader(typedName + "\n"));
        RhinoApp.RunScript("ObvomexRunTool", true);
        return Command.LastCommandResult;
    }

    [Fact]
    public void ObvomexRunToolRunsAnInstalledToolByTypedName()
    {
        _ = TestHost.Loaded;
        // The tool reads the active document's object count at run time, so the two-point document
        // made next yields "hi from 2".
        ToolInstaller.Install("Hello", Source("\"hi from \" + Rhino.RhinoDoc.ActiveDoc.Objects.Count"), "d", "d", null);
        TestHost.NewDoc(2);

        Assert.Equal(Result.Success, RunTool("Hello"));
        TestHost.WaitFor("[Obvomex] tool Hello: hi from 2");
        // An empty name cancels and an unknown name fails.
        Assert.Equal(Result.Cancel, RunTool(""));
        Assert.Equal(Result.Failure, RunTool("Missing"));
        TestHost.WaitFor("[Obvomex] tool 'Missing' fallito: tool sconosciuto: Missing");
    }

    [Fact]
    public void InstallVersionsBySourceAndRefusesASourceThatDoesNotCompile()
    {
        _ = TestHost.Loaded;
        (int, bool) Install(string result)
        {
            var installed = ToolInstaller.Install("Versioned", Source(result), "d", "d", null);
            return (installed.Version, installed.Bumped);
        }
        Assert.Equal((1, false), Install("\"a\""));
        // Installing the same source again keeps version 1 without a bump, while new source bumps
        // to 2.
        Assert.Equal((1, false), Install("\"a\""));
        Assert.Equal((2, true), Install("\"b\""));
        // The runner uses the newest source.
        Assert.Equal("b", PromotedToolRunner.Run("Versioned"));

        var error = Assert.Throws<DslException>(() => ToolInstaller.Install("Broken", Source("undefinedName"), "d", "d", null));
        Assert.Equal("COMPILE_ERROR", error.Code);
        var diagnostic = Assert.Single(error.Diagnostics);
        Assert.Equal(("CS0103", "Error", 1), (diagnostic.Code, diagnostic.Severity, diagnostic.Line));
        // A failed compile saves no manifest and promotes nothing.
        Assert.Null(ToolRegistryStore.LoadManifest("Broken"));
        Assert.DoesNotContain(PromotionManager.All, m => m.Name == "Broken");
    }

    [Fact]
    public void RecoveryReloadsToolsKeepsFailedOnesAndSkipsOrphans()
    {
        _ = TestHost.Loaded;
        ToolInstaller.Install("Survivor", Source("\"alive\""), "d", "d", null);
        // Its source refers to an undefined name, so it cannot compile on recovery.
        ToolRegistryStore.Save(new ToolManifest("Rotten", "d", "d", null, 3), Source("gone"));
        ToolRegistryStore.Save(new ToolManifest("Orphan", "d", "d", null, 1), Source("\"x\""));
        // Deleting the source file leaves a manifest with no source.
        File.Delete(Path.Combine(SuitePaths.LocalAppData, "Veldetix", "tools", "Orphan.cs"));

        // A fresh registry forces Recover to reload everything from disk.
        VeldetixContext.ToolRegistry = new ToolRegistry();
        Assert.True(AuthoringBootstrap.Recover() >= 1);

        Assert.Equal("alive", PromotedToolRunner.Run("Survivor"));
        Assert.Contains(PromotionManager.All, m => m.Name == "Rotten");
        // A tool that fails to compile stays listed, but running it throws.
        Assert.Throws<InvalidOperationException>(() => PromotedToolRunner.Run("Rotten"));
        Assert.DoesNotContain(PromotionManager.All, m => m.Name == "Orphan");
        // The orphan is skipped at recovery, but its manifest stays on disk.
        Assert.NotNull(ToolRegistryStore.LoadManifest("Orphan"));
        TestHost.WaitFor("[Obvomex] orphan tool (no source): Orphan");
    }
}
