/*
 * Exposes the object the CEF onboarding page calls, turning its requests into WinForms dialogs on
 * the wizard's form thread and calls into the Onboarding helpers. The chosen workspace folder is
 * shared through the wizard's Cwd: pickFolder and setWorkspace write it, and suiteInstall and
 * finishOnboarding read it. finishOnboarding runs the final steps in a fixed order: create the
 * folder, write the dock, install the skill, mark the setup done, close the form, then open the
 * chat.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Rhino;

namespace Veldetix.Onboarding;

/// <summary>Oggetto host del wizard CEF: la pagina lo chiama come rcuiHost.* (stessa matrice del fallback Eto).</summary>
public sealed class OnboardingCefHost
{
    private readonly OnboardingCefWizard _w;

    internal OnboardingCefHost(OnboardingCefWizard w)
    {
        _w = w;
    }

    public string suiteList() => Onboarding.SuiteListJson();

    public void startDrag()
    {
        try
        {
            // BeginInvoke queues the drag on the form thread without blocking the page's call, and
            // any failure is ignored.
            _w.Form.BeginInvoke(new Action(() => WizardDragNative.BeginDrag(_w.Form.Handle)));
        }
        catch { }
    }

    public string? pickFolder()
    {
        try
        {
            // Invoke waits until the dialog closes, so the page gets the selected path, or null on
            // cancel, an empty selection or an exception.
            return _w.Form.Invoke<string?>(() =>
            {
                using var dialog = new FolderBrowserDialog { Description = "Robino workspace" };
                if (dialog.ShowDialog(_w.Form) == DialogResult.OK && dialog.SelectedPath.Length > 0)
                {
                    _w.Cwd = dialog.SelectedPath;
                    return dialog.SelectedPath;
                }
                return null;
            });
        }
        catch
        {
            return null;
        }
    }

    public bool setWorkspace(string path)
    {
        if (!string.IsNullOrEmpty(path)) _w.Cwd = path;
        return true;
    }

    public bool suiteInstall(string id)
    {
        // Only these two ids are accepted. Any other id returns false without running the
        // installer.
        if (id != "robochat" && id != "robohopper") return false;
        // Captured once, so the retry installs into the same folder even if Cwd changes while the
        // retry prompt is open.
        var cwd = _w.Cwd;
        var (ok, msg) = Onboarding.InstallCompanion(id, cwd);
        RhinoApp.WriteLine("[Robino] companion " + id + ": " + msg);
        if (ok) return true;

        try
        {
            var answer = _w.Form.Invoke<DialogResult>(() =>
                MessageBox.Show(_w.Form, id + " install failed: " + msg + "\n\nRetry?", "Robino",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning));
            if (answer != DialogResult.Yes) return false;
        }
        catch
        {
            return false;
        }

        var (retryOk, retryMsg) = Onboarding.InstallCompanion(id, cwd);
        RhinoApp.WriteLine("[Robino] companion " + id + " (retry): " + retryMsg);
        return retryOk;
    }

    public bool finishOnboarding(string json)
    {
        var cwd = _w.Cwd;
        string? dock = null;
        try
        {
            // The payload only overrides values. A missing or empty "cwd" keeps the wizard's Cwd.
            // A parse or type error also leaves dock null.
            if (json != null)
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("cwd", out var cwdEl))
                {
                    var value = cwdEl.GetString();
                    if (value != null && value.Length > 0) cwd = value;
                }
                if (doc.RootElement.TryGetProperty("dock", out var dockEl))
                    dock = dockEl.GetString();
            }
        }
        catch { }

        try { Directory.CreateDirectory(cwd); } catch { }
        Onboarding.WriteRobochatDock(cwd, dock);
        var (skillOk, detail) = Onboarding.InstallSkill(cwd);
        RhinoApp.WriteLine(skillOk ? "[Robino] skill installata in " + detail : "[Robino] skill: " + detail);
        Onboarding.MarkDone(cwd);
        _w.CloseForm();
        Onboarding.OpenRobochatAtFinish();
        return true;
    }

    public bool closeOnboarding()
    {
        _w.CloseForm();
        return true;
    }

    public bool installClaude()
    {
        // The installer runs on the thread pool, so this returns true at once. Progress reaches
        // the page through _w.Push.
        Task.Run(() => Onboarding.RunClaudeInstaller(_w.Push));
        return true;
    }
}
