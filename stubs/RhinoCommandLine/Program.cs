// STAND-IN for Rhino 8's command line, which cannot run here: it does Rhino's part and no more.
// It runs a UI thread with a WinForms message loop (InvokeOnUiThread and Idle behave as in Rhino),
// makes a new active document, loads the plug-in whose path it is given through PlugIn.LoadPlugIn,
// then runs each command typed on stdin, one a line, by name on the UI thread (RhinoGet prompts
// take the following lines), until "Exit" or the end of input.
// Usage: mono RhinoCommandLine.exe path/to/Veldetix.dll
using System.Reflection;
using Rhino;
using Rhino.PlugIns;
using WinForms = System.Windows.Forms;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: RhinoCommandLine.exe <plug-in.dll|.rhp>");
            return 2;
        }

        // Like Rhino, hand already-loaded assemblies to code loaded later (tools compiled at run
        // time reference the plug-in, which lives outside this program's folder).
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) => AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == new AssemblyName(e.Name).Name);

        using var ready = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WinForms.WindowsFormsSynchronizationContext());
            new Eto.Forms.Application();
            WinForms.Application.Idle += (_, _) => RhinoApp.RaiseIdle();
            ready.Set();
            WinForms.Application.Run();
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ready.Wait();

        var app = Eto.Forms.Application.Instance;
        var loaded = app.Invoke(() =>
        {
            RhinoDoc.Create(null);
            var result = PlugIn.LoadPlugIn(Path.GetFullPath(args[0]), out var id);
            RhinoApp.WriteLine($"Plug-in {Path.GetFileName(args[0])}: {result} {id}");
            return result;
        });
        if (loaded != LoadPlugInResult.Success) return 1;

        string? line;
        // Exit is caught here by the stub and never run as a command, unlike Rhino, where Exit is
        // a command.
        while ((line = Console.ReadLine()?.Trim()) != null && !line.Equals("Exit", StringComparison.OrdinalIgnoreCase))
        {
            if (line.Length > 0) app.Invoke(() => RhinoApp.RunScript(line, true));
        }
        Environment.Exit(0);
        return 0;
    }
}
