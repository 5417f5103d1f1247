using System.Runtime.CompilerServices;
using System.Text;
using Rhino;
using Rhino.PlugIns;
using Veldetix.Core;
using Xunit;

namespace Veldetix.Tests;

/// <summary>
/// Loads the built plug-in once for the whole run, as Rhino's command line does: every suite path
/// in a throwaway sandbox (OBVOMEX_ONBOARD_SANDBOX), stubs/bin first on PATH, Grasshopper's
/// user-object folder in the sandbox, a new active document, then PlugIn.LoadPlugIn.
/// The command line (stdout) is captured in <see cref="Log"/>.
/// </summary>
internal static class TestHost
{
    /// <summary>
    /// A unique folder per run, so runs never share suite state.
    /// </summary>
    public static readonly string Sandbox = Path.Combine(Path.GetTempPath(), "veldetix-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string Repo = RepoRoot();
    public static readonly StringBuilder Log = new();
    public static readonly LoadPlugInResult Loaded;

    static TestHost()
    {
        // Every environment change below must happen before LoadPlugIn, since the plug-in reads
        // these paths.
        Environment.SetEnvironmentVariable(SuitePaths.SandboxEnv, Sandbox);
        var home = Path.Combine(Sandbox, "home");
        // HOME in the sandbox keeps per-user writes, such as the Claude installer's ~/.local/bin,
        // out of the real home.
        Environment.SetEnvironmentVariable("HOME", home);
        // stubs/bin goes first so stubbed tools shadow real ones. ':' is the Unix PATH separator.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + ":" + Path.Combine(home, ".local", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Grasshopper.Folders.DefaultUserObjectFolder = Path.Combine(Sandbox, "UserObjects");
        // Synchronized because plug-in code may write from other threads.
        Console.SetOut(TextWriter.Synchronized(new StringWriter(Log)));
        // The plug-in loads with an active document already present.
        RhinoDoc.Create(null);
        Loaded = PlugIn.LoadPlugIn(typeof(VeldetixPlugIn).Assembly.Location, out _);
    }

    /// <summary>
    /// CallerFilePath is this file's compile-time path. Two levels up from tests/Veldetix.Tests is
    /// the repo root.
    /// </summary>
    private static string RepoRoot([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    /// <summary>The command line so far.</summary>
    public static string Output { get { lock (Log) return Log.ToString(); } }

    /// <summary>Waits until the command line shows <paramref name="text"/>.</summary>
    public static void WaitFor(string text, int timeoutMs = 60000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!Output.Contains(text) && DateTime.UtcNow < until) Thread.Sleep(50);
        // Failing through Assert.Contains shows the whole output in the error.
        Assert.Contains(text, Output);
    }

    /// <summary>A new active document holding <paramref name="points"/> points, mapped by its open event.</summary>
    public static RhinoDoc NewDoc(int points = 0)
    {
        _ = Loaded;
        var doc = RhinoDoc.Create(null);
        for (int i = 0; i < points; i++) doc.Objects.AddPoint(new Rhino.Geometry.Point3d(i, 0, 0));
        // Stands in for the open event: the points are mapped before the doc is returned.
        VeldetixContext.Map.BootScan(doc);
        return doc;
    }
}
