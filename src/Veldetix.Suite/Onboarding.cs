using Eto.Forms;
using Rhino;

namespace Veldetix.Onboarding;

// Primissima apertura di Rhino: wizard di installazione.
// Bootstrap:
//   1. marker del lancio: $LOCALAPPDATA/Veldetix/wizard-suppress/veldetix che
//      contiene la cwd da bindare -> skill installata nella cwd, done-flag
//      scritto, marker consumato.
//   2. done-flag presente -> wizard soppresso.
//   3. niente flag/marker -> wizard (primo avvio di Rhino, nessun setup confermato).
public static class Onboarding
{
    // wizard-suppress e' sotto LocalAppData: una cartella dedicata (non la
    // root) per non mescolarsi ai marker di Robochat.
    // CONTRATTO: path condiviso con Robochat.
    public static string SuppressDir => System.IO.Path.Combine(Veldetix.Core.SuitePaths.LocalAppData, "Veldetix", "wizard-suppress");
    /// <summary>
    /// Launch marker. Only its first line is read, as the cwd to bind, and Bootstrap deletes it
    /// once handled.
    /// </summary>
    public static string MyMarker => System.IO.Path.Combine(SuppressDir, "veldetix");

    // Marker-companion: <pkg.id> contiene "<cwd>\n".
    public static string RobochatMarker => System.IO.Path.Combine(SuppressDir, "robochat");

    // Done-flag nella CARTELLA DEL PACCHETTO: contratto di pacchetto,
    // niente marker/scansioni specifici di Robochat. Fallback nella
    // cartella di sviluppo sotto LocalAppData.
    private static string PkgRootDir => System.IO.Path.Combine(Veldetix.Core.SuitePaths.McNeelRoot, "packages", "8.0", "robino");
    private static string DevDoneFlag => System.IO.Path.Combine(Veldetix.Core.SuitePaths.LocalAppData, "Veldetix", "robino", "onboarding-done");
    /// <summary>
    /// Resolved on every access. Once the package folder exists the flag lives there, so reads and
    /// writes switch location from then on.
    /// </summary>
    public static string DoneFlag => System.IO.Directory.Exists(PkgRootDir)
        ? System.IO.Path.Combine(PkgRootDir, "onboarding-done")
        : DevDoneFlag;

    // Migrazione una-tantum dalla posizione di sviluppo: il plugin
    // messo sotto packages puo' aver lasciato il flag vecchio — lo copia
    // nella root del pacchetto e lo rimuove. Idempotente; best-effort.
    private static void MigrateDoneFlag()
    {
        try
        {
            // A no-op unless both the package folder and the old flag exist, which is what makes
            // repeated calls harmless.
            if (!System.IO.Directory.Exists(PkgRootDir) || !System.IO.File.Exists(DevDoneFlag)) return;
            var dst = System.IO.Path.Combine(PkgRootDir, "onboarding-done");
            // An existing flag in the package root is kept. The old one is still deleted so the
            // migration does not run again.
            if (!System.IO.File.Exists(dst)) System.IO.File.Copy(DevDoneFlag, dst);
            System.IO.File.Delete(DevDoneFlag);
            Rhino.RhinoApp.WriteLine("[Robino] onboarding: done-flag migrato nella root del pacchetto (§31)");
        }
        catch { }
    }

    // cwd di default: quella salvata per Robochat se assoluta, altrimenti
    // la cartella di default di Robochat.
    public static string DefaultCwd
    {
        get
        {
            try
            {
                var saved = System.IO.Path.Combine(Veldetix.Core.SuitePaths.LocalAppData, "Veldetix", "cwd", "robochat");
                if (System.IO.File.Exists(saved))
                {
                    // Only the first line counts, with whitespace and quotes stripped: ` "C:\work"
                    // ` becomes C:\work. An empty or relative value falls through to the default.
                    var cwd = (System.Linq.Enumerable.FirstOrDefault(System.IO.File.ReadLines(saved)) ?? "").Trim().Trim('"').Trim();
                    if (cwd.Length > 0 && System.IO.Path.IsPathRooted(cwd)) return cwd;
                }
            }
            catch { }
            // Read errors also land here, so the getter never throws and never returns an empty
            // string.
            return System.IO.Path.Combine(Veldetix.Core.SuitePaths.LocalAppData, "Robochat", "default");
        }
    }

    public static void Install()
    {
        // Idle one-shot: tentativi LIMITATI + RINUNCIO
        // (un'eccezione non deve rischedulare all'infinito).
        EventHandler? h = null; int attempts = 0;
        // The handler references itself through h so it can detach from inside. attempts persists
        // across idle calls.
        h = (_, _) =>
        {
            try
            {
                // true means a decision was taken. Detaching here keeps Bootstrap from running on
                // later idles.
                if (Bootstrap()) { RhinoApp.Idle -= h!; return; }
                RhinoApp.WriteLine($"[Robino] onboarding: tentativo {attempts + 1} senza esito - ritento al prossimo idle");
            }
            catch (Exception exc) { RhinoApp.WriteLine($"[Robino] onboarding (tentativo {attempts + 1}): {exc.Message}"); }
            // Both false returns and exceptions count. After 30 the handler is removed without a
            // decision, and nothing retries in this session.
            if (++attempts >= 30) { RhinoApp.Idle -= h!; RhinoApp.WriteLine("[Robino] onboarding: RINUNCIO dopo 30 tentativi (vedi righe sopra per il motivo)"); }
        };
        RhinoApp.Idle += h;
    }

    /// <returns>true = decisione presa (handler rimosso), false = riprovare al prossimo idle</returns>
    private static bool Bootstrap()
    {
        // This runs on every attempt and before the marker checks, so the context plugin is
        // refreshed whether or not the wizard opens. It swallows its own errors.
        DepositRobochatContextPlugin();   // skill in %LocalAppData%\Robochat\context-plugins\: vale per tutti
        // This must precede the DoneFlag check. When the package folder exists DoneFlag points
        // there, and a flag still in the dev location would not suppress the wizard.
        MigrateDoneFlag();
        // The marker wins over the done-flag: a launch marker always installs and rewrites the
        // flag.
        if (System.IO.File.Exists(MyMarker))
        {
            var cwd = (System.Linq.Enumerable.FirstOrDefault(System.IO.File.ReadLines(MyMarker)) ?? "").Trim().Trim('"').Trim();
            if (cwd.Length == 0 || !System.IO.Path.IsPathRooted(cwd))
            {
                if (cwd.Length > 0) RhinoApp.WriteLine($"[Robino] onboarding headless: cwd non assoluta nel marker ('{cwd}') - uso default");
                cwd = DefaultCwd;                       // mai su stringa non valida (CWD('') → crash Robochat)
            }
            var (ok, where) = InstallSkill(cwd);
            // suite headless: il marker e' QUELLO nostro (contratto di pacchetto)
            RhinoApp.WriteLine(ok ? $"[Robino] onboarding headless (suite): skill in {cwd}" : $"[Robino] onboarding headless: {where}");
            // The flag is written even when the skill install failed, so a marker run never falls
            // back to the wizard.
            MarkDone(cwd);
            try { System.IO.File.Delete(MyMarker); } catch { }   // marker nostro, non di terzi
            return true;
        }
        if (System.IO.File.Exists(DoneFlag))
        {
            RhinoApp.WriteLine($"[Robino] onboarding: soppresso dal done-flag ({DoneFlag})");
            return true;
        }
        RhinoApp.WriteLine("[Robino] onboarding: nessun flag/marker - apro il wizard");
        // Open's result decides whether the next idle retries.
        return OnboardingWizard.Open();
    }

    // ── Installazione pezzi (wizard interattivo) ──

    /// <summary>Copia la skill kit/skill/robino nella cwd. Ritorna (ok, destinazione-o-motivo).</summary>
    public static (bool ok, string detail) InstallSkill(string cwd)
    {
        try
        {
            var skillDir = KitDir("skill", "robino");
            if (skillDir is null) return (false, "kit skill non trovato accanto al plugin");
            // The copy merges into <cwd>/.claude/skills/robino. Same-named files are overwritten
            // and extra files stay.
            var dest = System.IO.Path.Combine(cwd, ".claude", "skills", "robino");
            CopyDir(skillDir, dest);
            return (true, dest);
        }
        catch (Exception exc) { return (false, exc.Message); }
    }

    // Il kit vive accanto all'assemblato (plugin/kit/...) o, in dev, nella cartella del progetto (..\..\kit)
    private static string? KitDir(params string[] parts)
    {
        var pluginDir = System.IO.Path.GetDirectoryName(typeof(Onboarding).Assembly.Location)!;
        var rel = System.IO.Path.Combine(parts);
        var installed = System.IO.Path.Combine(pluginDir, "kit", rel);
        if (System.IO.Directory.Exists(installed)) return installed;
        // Dev layout is two folders above the plugin folder. A null return means neither exists,
        // and callers treat that as kit not found.
        var dev = System.IO.Path.GetFullPath(System.IO.Path.Combine(pluginDir, "..", "..", "kit", rel));
        return System.IO.Directory.Exists(dev) ? dev : null;
    }

    // Sezione ROBOCHAT: deposita la context-plugin Robino in %LocalAppData%\Robochat\context-plugins\.
    // Idempotente via VERSION in payload.json.
    public static void DepositRobochatContextPlugin()
    {
        try
        {
            var tmpl = KitDir("robochat-plugin");
            var skill = KitDir("skill", "robino");
            if (tmpl is null || skill is null) return;
            // Three components. An assembly with no version maps to "0.0.0".
            var ver = typeof(Onboarding).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
            var dest = System.IO.Path.Combine(Veldetix.Core.SuitePaths.LocalAppData, "Robochat", "context-plugins", "robino");
            var pj = System.IO.Path.Combine(dest, "skills", "robino", "payload.json");
            // The skip test is a substring match on the compact `"version":"x.y.z"` form written
            // below. A reformatted payload.json triggers a full recopy.
            if (System.IO.File.Exists(pj) && System.IO.File.ReadAllText(pj).Contains("\"version\":\"" + ver + "\"")) return;
            CopyDir(tmpl, dest);
            // The skill is copied after the template, so its files replace same-named template
            // files.
            CopyDir(skill, System.IO.Path.Combine(dest, "skills", "robino"));
            // The payload is written last, so an interrupted copy leaves no matching version and
            // the next call copies again.
            System.IO.File.WriteAllText(pj, $"{{\"app\":\"robino\",\"version\":\"{ver}\",\"generated\":\"{DateTime.UtcNow:o}\"}}");
            RhinoApp.WriteLine($"[Robino] context-plugin Robochat depositato (v{ver})");
        }
        catch (Exception exc) { RhinoApp.WriteLine($"[Robino] context-plugin: {exc.Message}"); }
    }

    /// <summary>
    /// Recursive merge. Files are overwritten, files absent from src are never deleted, and a
    /// missing src throws.
    /// </summary>
    private static void CopyDir(string src, string dst)
    {
        System.IO.Directory.CreateDirectory(dst);
        foreach (var f in System.IO.Directory.GetFiles(src))
            System.IO.File.Copy(f, System.IO.Path.Combine(dst, System.IO.Path.GetFileName(f)), true);
        foreach (var d in System.IO.Directory.GetDirectories(src))
            CopyDir(d, System.IO.Path.Combine(dst, System.IO.Path.GetFileName(d)));
    }

    /// <summary>Installa un companion per id e scrive il suo marker. Ritorna (ok, messaggio):
    ///  aggiunta riuscita = true anche se l'hot-load in sessione fallisce (il pkg e' gia' in
    ///  packages e si carica al riavvio).</summary>
    public static (bool ok, string detail) InstallCompanion(string id, string cwd) => id switch
    {
        "robochat" => InstallCompanionCore("robochat", "Robochat", "Robochat.rhp", cwd),
        "robohopper" => InstallCompanionCore("robohopper", "Robohopper", rhpName: null, cwd),
        _ => (false, $"companion sconosciuto: {id}"),
    };

    public static (bool ok, string detail) InstallRobochat(string cwd) => InstallCompanion("robochat", cwd);

    /// <summary>Pulizia un-shot pacchetto-orfano: se la cartella pkg esiste SENZA alcun
    /// contenuto (carcassa da un episodio di lock OneDrive / hot-load abortito), la rimuove
    /// cosi' il yak-install successivo scrive un'installazione pulita. Ritorna true se ha
    /// rimosso. Contratto: nessuna sottocartella con contenuto = carcassa.</summary>
    internal static bool RemoveCarcassIfAny(string pkgRoot)
    {
        if (!System.IO.Directory.Exists(pkgRoot)) return false;
        bool hasVersion = false;
        // Carcass means no subfolder holds any entry. Files at the root are ignored, so a root
        // holding only an empty "1.0" folder counts.
        try { hasVersion = System.IO.Directory.GetDirectories(pkgRoot).Any(d => System.IO.Directory.EnumerateFileSystemEntries(d).Any()); }
        catch { return false; }   // illeggibile (lock, accesso negato): non e' provato che sia una carcassa
        if (hasVersion) return false;   // contenuto presente: non e' una carcassa
        try { System.IO.Directory.Delete(pkgRoot, recursive: true); } catch { }
        // true reports that a carcass was detected. A failed delete is swallowed.
        return true;
    }

    private static (bool ok, string detail) InstallCompanionCore(string pkgId, string display, string? rhpName, string cwd)
    {
        try
        {
            var packages = System.IO.Path.Combine(Veldetix.Core.SuitePaths.McNeelRoot, "packages", "8.0");
            var pkg = System.IO.Path.Combine(packages, pkgId);
            if (RemoveCarcassIfAny(pkg)) RhinoApp.WriteLine($"[Robino] companion {pkgId}: carcassa pacchetto rilevata - rimuovo e reinstallo");
            if (!System.IO.Directory.Exists(pkg))
            {
                // Il package deve STARE NEI packages: yak install. Bloccante ma con timeout.
                var yak = Veldetix.Core.SuitePaths.YakExe;
                if (!System.IO.File.Exists(yak)) return (false, $"yak non trovato ({yak})");
                using var pyak = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(yak, $"install {pkgId}")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
                // Both pipes are drained asynchronously before waiting, so a full output buffer
                // cannot stall yak until the timeout.
                var errT = pyak.StandardError.ReadToEndAsync();
                _ = pyak.StandardOutput.ReadToEndAsync();
                if (!pyak.WaitForExit(180_000)) { try { pyak.Kill(); } catch { } return (false, $"yak install {pkgId}: timeout 3 min (rete giu'?)"); }
                var ye = "";
                try { ye = errT.GetAwaiter().GetResult(); } catch { }
                // Success needs exit code 0 and the package folder present.
                if (pyak.ExitCode != 0 || !System.IO.Directory.Exists(pkg))
                    return (false, $"yak install {pkgId} fallito" + (ye.Trim().Length > 0 ? $": {ye.Trim()}" : $" (exit {pyak.ExitCode})"));
            }
            System.IO.Directory.CreateDirectory(SuppressDir);
            // The marker ("<cwd>" plus newline) is written before any hot-load, so every later
            // return still leaves the companion its cwd for the next start.
            System.IO.File.WriteAllText(System.IO.Path.Combine(SuppressDir, pkgId), cwd + Environment.NewLine);
            if (rhpName is null) return (true, $"{display} installato (marker scritto); si carica al prossimo avvio di Grasshopper");
            // Hot-load in sessione SULL'UI THREAD e ATTENDIAMO il risultato (timeout 60s).
            // .rhp scelto deterministico: versione (nome cartella) piu' alta.
            var rhp = System.IO.Directory.GetDirectories(pkg)
                .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)
                .Select(d => System.IO.Path.Combine(d, rhpName))
                .FirstOrDefault(System.IO.File.Exists);
            if (rhp is null) return (false, $"{rhpName} non trovato nel pacchetto (marker scritto: caricera' al prossimo avvio)");
            string? resStr = null; Guid pid = Guid.Empty;
            using (var doneEv = new System.Threading.ManualResetEventSlim(false))
            {
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    try { resStr = Rhino.PlugIns.PlugIn.LoadPlugIn(rhp, out pid).ToString(); }
                    catch (Exception exc) { resStr = $"eccezione: {exc.Message}"; }
                    finally { doneEv.Set(); }
                }));
                // After 60 s this still reports ok. The queued load may run later on the UI
                // thread.
                if (!doneEv.Wait(60_000)) return (true, $"{display} installato (marker scritto); hot-load in coda sull'UI thread - se il pannello non appare, al prossimo avvio");
            }
            // A load result whose name starts with "Success" counts as loaded. Any other outcome
            // is still ok=true, because the package is installed.
            return resStr is not null && resStr.StartsWith("Success", StringComparison.OrdinalIgnoreCase)
                ? (true, $"{display} installato e caricato ({pid})")
                : (true, $"{display} installato (marker scritto); hot-load: {resStr} - caricamento al prossimo avvio");
        }
        catch (Exception exc) { return (false, exc.Message); }
    }

    /// <summary>A fine onboarding comunica il dock: aggiorna
    ///  il marker robochat se ancora presente (il consumer non e' ancora
    ///  partito: lo leggera' dopo). Se Robochat e' gia'
    ///  attivo, viene aperto da OpenRobochatAtFinish.</summary>
    public static void WriteRobochatDock(string cwd, string dock)
    {
        try
        {
            if (!System.IO.File.Exists(RobochatMarker)) return;
            // Any value other than "integrated" is normalized to "floating".
            if (dock != "integrated") dock = "floating";
            // Only an existing marker is rewritten, as the cwd line followed by a dock= line.
            System.IO.File.WriteAllText(RobochatMarker, $"{cwd}{Environment.NewLine}dock={dock}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>Apre la UI di Robochat al finish — unica superficie chat di
    /// Veldetix. Se Robochat non e' ancora caricato (install a caldo
    /// fallito o marker appena scritto), aspetta il riavvio: il marker glielo
    /// fara' aprire da solo sul dock scelto.</summary>
    public static void OpenRobochatAtFinish()
    {
        try
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    // A registered command means Robochat is loaded. Otherwise the only action is
                    // a note, and only if the package folder exists.
                    if (Rhino.Commands.Command.LookupCommandId("Robochat", true) != Guid.Empty)
                        RhinoApp.RunScript("_Robochat", false);
                    else if (System.IO.Directory.Exists(System.IO.Path.Combine(Veldetix.Core.SuitePaths.McNeelRoot, "packages", "8.0", "robochat")))
                        RhinoApp.WriteLine("[Robino] Robochat installato ma non ancora caricato: si apre al prossimo avvio di Rhino (comando Robochat)");
                }
                catch { }
            }));
        }
        catch { }
    }

    // ── Claude Code (installer ufficiale Anthropic, output live in pannello) ──

    public static void RunClaudeInstaller(Action<string> pushJs)
    {
        try
        {
            pushJs("window.__claudeInstall('line', 'Downloading the official installer...');");
            var psi = OperatingSystem.IsWindows()
                ? new System.Diagnostics.ProcessStartInfo("powershell",
                    "-NoProfile -ExecutionPolicy Bypass -Command \"irm https://claude.ai/install.ps1 | iex\"")
                : new System.Diagnostics.ProcessStartInfo("/bin/bash",
                    "-c \"curl -fsSL https://claude.ai/install.sh | bash\"");
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using var proc = System.Diagnostics.Process.Start(psi)!;
            // Serializing yields a quoted, escaped JS string literal. Blank lines are dropped.
            void forwardLine(string? d) { if (!string.IsNullOrWhiteSpace(d)) pushJs($"window.__claudeInstall('line', {System.Text.Json.JsonSerializer.Serialize(d)});"); }
            proc.OutputDataReceived += (_, e) => forwardLine(e.Data);
            proc.ErrorDataReceived += (_, e) => forwardLine(e.Data);
            proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
            // 600_000 ms is 10 minutes. Kill(true) ends the whole process tree, including the
            // download pipeline's children.
            if (!proc.WaitForExit(600_000))
            {
                try { proc.Kill(true); } catch { }
                try { proc.WaitForExit(5000); } catch { }
                pushJs("window.__claudeInstall('fail', 'installer timeout (10 min) - process terminated');");
                return;
            }
            proc.WaitForExit();   // senza timeout attende anche la fine dell'output rediretto: nessuna riga persa
            // The outcome rests on detection only. The installer's exit code is not checked.
            var found = DetectClaude();
            if (found is not null)
                pushJs($"window.__claudeInstall('done', {System.Text.Json.JsonSerializer.Serialize(found)});");
            else pushJs("window.__claudeInstall('fail', 'installer finished but claude was not detected');");
        }
        catch (Exception exc)
        {
            pushJs($"window.__claudeInstall('fail', {System.Text.Json.JsonSerializer.Serialize(exc.Message)});");
        }
    }

    public static string? DetectClaude()
    {
        try
        {
            // ~/.local/bin is checked first, then PATH entries in order. The first existing file
            // wins.
            var exe = OperatingSystem.IsWindows() ? new[] { "claude.exe", "claude.cmd" } : new[] { "claude" };
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var n in exe)
            {
                var p = System.IO.Path.Combine(home, ".local", "bin", n);
                if (System.IO.File.Exists(p)) return p;
            }
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (var dir in path.Split(System.IO.Path.PathSeparator))
            {
                // Blank PATH entries are skipped rather than combined into a bare file name.
                if (dir.Trim().Length == 0) continue;
                foreach (var n in exe)
                {
                    var p = System.IO.Path.Combine(dir.Trim(), n);
                    if (System.IO.File.Exists(p)) return p;
                }
            }
        }
        catch { }
        return null;
    }

    // ── Pannello suite: vetrina dei companion ──
    // Stato per pacchetto: none / full (pacchetto presente).
    public static string SuiteListJson()
    {
        var packagesDir = System.IO.Path.Combine(Veldetix.Core.SuitePaths.McNeelRoot, "packages", "8.0");
        var entries = new Dictionary<string, object?>[]
        {
            new Dictionary<string, object?> { ["id"] = "robochat", ["name"] = "Robochat", ["desc"] = "Claude terminal inside Rhino - chat with your AI copilot in a panel.", ["state"] = System.IO.Directory.Exists(System.IO.Path.Combine(packagesDir, "robochat")) ? "full" : "none" },
            new Dictionary<string, object?> { ["id"] = "robohopper", ["name"] = "Robohopper", ["desc"] = "AI bridge for Grasshopper - your agent reads, writes and runs the canvas.", ["state"] = System.IO.Directory.Exists(System.IO.Path.Combine(packagesDir, "robohopper")) ? "full" : "none" },
        };
        // "full" means only that the package folder exists.
        return System.Text.Json.JsonSerializer.Serialize(entries);
    }
    public static void MarkDone(string cwd)
    {
        // The target follows DoneFlag at call time. Errors are swallowed.
        try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(DoneFlag)!); System.IO.File.WriteAllText(DoneFlag, cwd + Environment.NewLine); }
        catch { }
    }
}
