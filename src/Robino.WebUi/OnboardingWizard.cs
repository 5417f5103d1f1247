using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace Veldetix.Onboarding;

/// <summary>
/// Wizard di setup di Robino: fallback Eto.WebView quando il wizard CEF non parte.
///
/// La pagina parla con l'host via rcuiHost: ogni chiamata e' una navigazione
/// robotahost: intercettata e cancellata. Funzioni: suiteList/setWorkspace/suiteInstall/
/// finishOnboarding/closeOnboarding/pickFolder/installClaude (+ startDrag no-op).
/// Lo stato iniziale viene iniettato al primo DocumentLoaded.
/// </summary>
public sealed partial class OnboardingWizard : Form
{
    private static OnboardingWizard? _open;

    /// <summary>Entry point: CEF-first, fallback Eto+WebView; dedup singleton; true = finestra confermata aperta.</summary>
    public static bool Open()
    {
        if (OnboardingCefWizard.TryOpen(ExtractHtml()))
        {
            return true;
        }

        // Fallback Eto + WebView: resta vivo se CEF non parte
        if (_open is not null)
        {
            try { _open.BringToFront(); } catch { }
            return true;
        }

        var w = new OnboardingWizard();
        _open = w;
        w.Closed += (_, __) => _open = null;
        try { w.Owner = RhinoEtoApp.MainWindow; } catch { }
        w.Show();
        RhinoApp.WriteLine("[Robino] wizard: render fallback Eto (WebView)");
        return _open != null;
    }

    private readonly WebView _wv = new();
    private bool _injected;
    private int _reloads;
    private string _cwd = Onboarding.DefaultCwd;

    private OnboardingWizard()
    {
        Title = "Robino - setup";
        ClientSize = new Size(760, 600);
        WindowStyle = WindowStyle.None;
        Resizable = false;
        Content = _wv;
        // Icona del wizard = stessa icona del plugin, embeddata come risorsa
        try
        {
            using var icoStream = typeof(OnboardingWizard).Assembly.GetManifestResourceStream("Veldetix.Resources.veldetix.ico");
            if (icoStream != null) Icon = new Icon(icoStream);
        }
        catch { }

        _wv.DocumentLoading += (s, e) =>
        {
            if (!e.Uri.OriginalString.StartsWith("robotahost:", StringComparison.OrdinalIgnoreCase)) return;
            e.Cancel = true;   // canale RPC: mai navigare davvero
            var raw = Uri.UnescapeDataString(e.Uri.OriginalString.Substring("robotahost:".Length));
            try { Dispatch(raw); }
            catch (Exception ex) { RhinoApp.WriteLine("[Robino] wizard host: " + ex.Message); }
        };

        _wv.DocumentLoaded += (s, e) =>
        {
            if (_injected)
            {
                // le navigation-cancel di WebView2 ri-scatenano DocumentLoaded: scartate (cadenza diag sotto)
                if (++_reloads == 1)
                    RhinoApp.WriteLine("[Robino] wizard: DocumentLoaded ri-scatta dopo l'inject (navigation-cancel WebView2, atteso) - inject one-shot attivo");
                return;
            }
            _injected = true;
            InjectHostAndState();
        };

        _wv.Url = new Uri(ExtractHtml());
    }

    /// <summary>Estrae l'HTML del wizard dalla risorsa embeddata in una cartella temp e ne ritorna il path.</summary>
    internal static string ExtractHtml()   // internal: OnboardingCefWizard riusa la stessa estrazione
    {
        var root = Path.Combine(Path.GetTempPath(), "veldetix-onboarding");
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "veldetix-onboarding.html");
        using var s = typeof(OnboardingWizard).Assembly.GetManifestResourceStream("Veldetix.Resources.veldetix-onboarding.html")
            ?? throw new InvalidOperationException("risorsa wizard assente");
        using var f = File.Create(path);
        s.CopyTo(f);
        return path;
    }

    private void InjectHostAndState()
    {
        try
        {
            // shim rcuiHost (fn matrix): call() manda la richiesta via navigazione robotahost:
            // e l'handler la risolve con __hostResolve(id, json)
            _wv.ExecuteScript(@"(function(){
                if (window.rcuiHost) return;
                var seq = 0, pend = {};
                function call(fn){
                    var args = Array.prototype.slice.call(arguments, 1);
                    var id = ++seq;
                    var p = new Promise(function(res){ pend[id] = res; });
                    location.href = 'robotahost:' + encodeURIComponent(JSON.stringify({id:id, fn:fn, args:args}));
                    return p;
                }
                window.__hostResolve = function(id, value){ var r = pend[id]; if (r){ delete pend[id]; r(value); } };
                window.rcuiHost = {
                    suiteList: function(){ return call('suiteList'); },
                    setWorkspace: function(p){ return call('setWorkspace', p); },
                    suiteInstall: function(c){ return call('suiteInstall', c); },
                    finishOnboarding: function(j){ return call('finishOnboarding', j); },
                    closeOnboarding: function(){ return call('closeOnboarding'); },
                    pickFolder: function(){ return call('pickFolder'); },
                    installClaude: function(){ return call('installClaude'); },
                    startDrag: function(){ /* NO-OP nel fallback Eto (bug 2026-07-07): la pagina
                        chiama startDrag a ogni mousedown su superfici non-controllo e qui ogni
                        call = NAVIGAZIONE robotahost: -> tempesta di navigation-cancel: cursore
                        che trema + click mangiati (checkbox/Continua morti). Il drag resta pieno
                        sul percorso CEF (binding vero); il fallback privilegia la funzione. */ }
                };
            })();");

            var claudePath = Onboarding.DetectClaude();
            // JsonSerializer (non string-concat)
            var stateJson = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["claudeFound"] = claudePath != null, ["claudePath"] = claudePath ?? "",
                ["cwd"] = _cwd, ["productName"] = "Robino", ["commandName"] = "Robino"
            });
            _wv.ExecuteScript("window.__setState(" + stateJson + ");");
        }
        catch (Exception ex) { RhinoApp.WriteLine("[Robino] wizard inject: " + ex.Message); }
    }

    private void Resolve(int id, string valueJsonLiteral) =>
        Application.Instance.AsyncInvoke(() =>
        {
            try { _wv.ExecuteScript($"window.__hostResolve({id}, {valueJsonLiteral});"); } catch { }
        });

    private void Emit(string js) =>
        Application.Instance.AsyncInvoke(() =>
        {
            try { _wv.ExecuteScript(js); } catch { }
        });
}
