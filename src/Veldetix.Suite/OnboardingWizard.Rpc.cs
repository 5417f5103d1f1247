/*
 * Holds the native helpers for the borderless wizard window and the RPC channel of the Eto
 * fallback wizard. Dispatch parses each {id, fn, args} call from the page shim and passes on only
 * a first argument that is a string. Each known function is answered through Resolve with a JSON
 * literal. Companion and Claude installs run on worker threads, and only the retry prompt returns
 * to the UI thread. Finish writes the dock choice, copies the skill and writes the done flag, then
 * closes the form and opens Robochat.
 */
using Eto.Forms;
using System.Text.Json;

namespace Veldetix.Onboarding;

/// <summary>Drag nativo della finestra senza bordo: ReleaseCapture + SendMessage(HTCAPTION).</summary>
internal static class WizardDragNative
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    internal static void BeginDrag(IntPtr hwnd)
    {
        // Capture is released first so the mouse press no longer belongs to the clicked control,
        // and Windows can take over the move.
        ReleaseCapture();
        // Posting a title-bar button-down makes Windows run its own window move loop, as if the
        // caption had been grabbed.
        SendMessage(hwnd, 0x00A1 /*WM_NCLBUTTONDOWN*/, (IntPtr)2 /*HTCAPTION*/, IntPtr.Zero);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr value);

    /// <summary>Owner owner-proprietà via GWLP_HWNDPARENT: Z-order ma NESSUN
    /// owner-disable (Eto.ModalForUiThread era modale app-wide: Rhino
    /// intero inerte finché il wizard era aperto).</summary>
    internal static void SetOwner(IntPtr hwnd, IntPtr owner) => SetWindowLongPtr(hwnd, -8, owner);
}

/// <summary>Canale RPC del fallback Eto: risponde alle chiamate rcuiHost come OnboardingCefHost (stessa matrice).</summary>
partial class OnboardingWizard
{
    // {id, fn, args} dallo shim; ogni risposta passa da Resolve(id, letterale JSON). Il lavoro
    // bloccante (companion, installer) gira fuori dall'UI thread, come Resolve/Emit si aspettano.
    private void Dispatch(string raw)
    {
        using var call = JsonDocument.Parse(raw);
        var root = call.RootElement;
        var id = root.GetProperty("id").GetInt32();
        // For example, args ["C:\w"] give "C:\w", while [], [42] or a missing args give null.
        var arg = root.TryGetProperty("args", out var args) && args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0
                  && args[0].ValueKind == JsonValueKind.String ? args[0].GetString() : null;
        switch (root.GetProperty("fn").GetString())
        {
            case "suiteList":
                // SuiteListJson already returns JSON text, so serializing it again sends it as a
                // JSON string that the page must parse itself.
                Resolve(id, JsonSerializer.Serialize(Onboarding.SuiteListJson()));
                break;
            case "setWorkspace":
                // An empty or missing argument keeps the current workspace but still resolves
                // true.
                if (!string.IsNullOrEmpty(arg)) _cwd = arg!;
                Resolve(id, "true");
                break;
            case "pickFolder":
                var dialog = new SelectFolderDialog { Title = "Robino workspace", Directory = _cwd };
                // On cancel, picked stays null and is sent as the JSON literal null.
                string? picked = dialog.ShowDialog(this) == DialogResult.Ok && !string.IsNullOrEmpty(dialog.Directory) ? dialog.Directory : null;
                if (picked is not null) _cwd = picked;
                Resolve(id, JsonSerializer.Serialize(picked));
                break;
            case "suiteInstall":
                // The workspace is copied before Task.Run, so a later setWorkspace cannot change
                // the folder of an install already started.
                var cwd = _cwd;
                Task.Run(() => Resolve(id, SuiteInstall(arg ?? "", cwd) ? "true" : "false"));
                break;
            case "finishOnboarding":
                Finish(arg);
                Resolve(id, "true");
                break;
            case "closeOnboarding":
                Application.Instance.AsyncInvoke(Close);
                Resolve(id, "true");
                break;
            case "installClaude":
                // Emit serves as pushJs, so installer output reaches the page as script calls
                // after this call has already resolved true.
                Task.Run(() => Onboarding.RunClaudeInstaller(Emit));
                Resolve(id, "true");
                break;
            default:
                // An unknown function name gets no Resolve.
                Rhino.RhinoApp.WriteLine("[Robino] wizard host: funzione sconosciuta in " + raw);
                break;
        }
    }

    // companion con domanda di retry se fallisce (fuori dall'UI thread: la domanda ci torna)
    private bool SuiteInstall(string id, string cwd)
    {
        if (id != "robochat" && id != "robohopper") return false;
        var (ok, msg) = Onboarding.InstallCompanion(id, cwd);
        Rhino.RhinoApp.WriteLine("[Robino] companion " + id + ": " + msg);
        if (ok) return true;
        // Invoke blocks this worker until the user answers on the UI thread, and only one retry is
        // offered.
        var answer = Application.Instance.Invoke(() => MessageBox.Show(this, id + " install failed: " + msg + "\n\nRetry?", "Robino",
            MessageBoxButtons.YesNo, MessageBoxType.Warning));
        if (answer != DialogResult.Yes) return false;
        (ok, msg) = Onboarding.InstallCompanion(id, cwd);
        Rhino.RhinoApp.WriteLine("[Robino] companion " + id + " (retry): " + msg);
        return ok;
    }

    // {cwd, dock}: una cwd vuota tiene il workspace scelto
    private void Finish(string? json)
    {
        var cwd = _cwd;
        string? dock = null;
        try
        {
            using var doc = JsonDocument.Parse(json ?? "{}");
            // A cwd that is not a string throws inside the try, and the values read so far are
            // kept.
            if (doc.RootElement.TryGetProperty("cwd", out var c) && c.GetString() is { Length: > 0 } value) cwd = value;
            if (doc.RootElement.TryGetProperty("dock", out var d)) dock = d.GetString();
        }
        catch { }
        try { Directory.CreateDirectory(cwd); } catch { }
        // A null dock becomes "floating" here, and nothing is written if the Robochat marker is
        // absent.
        Onboarding.WriteRobochatDock(cwd, dock!);
        var (skillOk, detail) = Onboarding.InstallSkill(cwd);
        Rhino.RhinoApp.WriteLine(skillOk ? "[Robino] skill installata in " + detail : "[Robino] skill: " + detail);
        // The done flag is written even when the skill copy failed, so the wizard does not reopen
        // at the next start.
        Onboarding.MarkDone(cwd);
        Application.Instance.AsyncInvoke(Close);
        Onboarding.OpenRobochatAtFinish();
    }
}
