using System.Windows.Forms;
using Rhino;

namespace Veldetix.Onboarding;

// Renderer del wizard tramite il motore NEUTRO della suite:
//  - factory cross-process via AppDomain.CurrentDomain.GetData
//    (CefBrowserFactory2 / CefExecuteScript), rcuiHost bindato a
//    OnboardingCefHost (il backend c# del wizard).
//  - se il motore non e' presente → false e fallback Eto.
internal sealed class OnboardingCefWizard
{
    // Slot engine NEUTRO pubblicati in AppDomain — nessun riferimento a pacchetti third-party.
    public const string FactorySlot = "Veldetix.Suite.CefBrowserFactory2"; // Func<url, rcuiHost, theme, Control>
    /// <summary>
    /// The factory actually read from FactorySlot takes four arguments: url, host object, host name
    /// and a state dictionary.
    /// </summary>
    public const string ScriptSlot = "Veldetix.Suite.CefExecuteScript";     // Action<Control, script>

    /// <summary>
    /// At most one open wizard. It is cleared in FormClosed.
    /// </summary>
    private static OnboardingCefWizard? _open;
    private readonly Form _form;
    private readonly Control _browser;
    private readonly Action<Control, string> _exec;

    public static bool TryOpen(string htmlPath)
    {
        try
        {
            // A second call focuses the existing form and still reports success.
            if (_open is not null) { try { _open._form.Activate(); } catch { } return true; }
            // A missing slot, or one holding another delegate type, returns false and the caller
            // falls back to Eto.
            if (AppDomain.CurrentDomain.GetData(FactorySlot) is not Func<string, object?, string, IDictionary<string, object>?, Control> factory)
                return false;
            if (AppDomain.CurrentDomain.GetData(ScriptSlot) is not Action<Control, string> exec)
                return false;
            _open = new OnboardingCefWizard(factory, exec, htmlPath);
            RhinoApp.WriteLine("[Robino] wizard: render via motore neutro suite (Factory2, rcuiHost bindato)");
            return true;
        }
        catch (Exception exc)
        {
            RhinoApp.WriteLine($"[Robino] wizard: Factory2 fallita ({exc.Message}) - fallback Eto");
            // A constructor failure leaves no instance registered.
            _open = null;
            return false;
        }
    }

    // cwd del wizard
    private string _cwd = Onboarding.DefaultCwd;
    internal Form Form => _form;
    internal string Cwd { get => _cwd; set => _cwd = value; }

    private OnboardingCefWizard(Func<string, object?, string, IDictionary<string, object>?, Control> factory, Action<Control, string> exec, string htmlPath)
    {
        _exec = exec;
        var claude = Onboarding.DetectClaude();
        var hostState = new Dictionary<string, object>
        {
            ["claudeFound"] = claude is not null,
            ["claudePath"] = claude ?? "",
            ["cwd"] = _cwd,
            // Identità del pacchetto per host.js.
            ["productName"] = "Robino",
            ["commandName"] = "Robino",
        };
        // il renderer carica l'HTML via file:///
        var url = "file:///" + htmlPath.Replace("\\", "/");
        // The host object is exposed to the page as "rcuiHost". A null browser throws, and TryOpen
        // catches it.
        _browser = factory(url, new OnboardingCefHost(this), "rcuiHost", hostState)
                   ?? throw new InvalidOperationException("la factory ha ritornato null");

        _form = new Form
        {
            Text = "Robino - setup",
            ClientSize = new System.Drawing.Size(760, 600),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.None, // chrome in pagina
        };
        try { _form.Icon = global::Veldetix.Ui.VeldetixIcon.Icon(); } catch { }
        try { WizardDragNative.SetOwner(_form.Handle, RhinoApp.MainWindowHandle()); } catch { }
        _browser.Dock = DockStyle.Fill;
        _form.Controls.Add(_browser);
        _form.FormClosing += (_, _) =>
        {
            // The browser is detached from the form before its disposal.
            try { _form.Controls.Remove(_browser); } catch { } // desacopla prima del dispose (pattern Robochat)
        };
        _form.FormClosed += (_, _) => { _open = null; DisposeBrowser(); };
        _form.Show();
    }

    private void DisposeBrowser()
    {
        // Disposal is posted to the browser's thread. If posting fails it is disposed inline.
        try { _browser.BeginInvoke(new Action(() => { try { _browser.Dispose(); } catch { } })); }
        catch { try { _browser.Dispose(); } catch { } }
    }

    // push JS al renderer, sempre via _exec.
    internal void Push(string js)
    {
        try { _exec(_browser, js); }
        catch (Exception exc) { RhinoApp.WriteLine($"[Robino] wizard push: {exc.Message}"); }
    }

    // close sul thread UI (i bottoni scatenano da WebView)
    internal void CloseForm()
    {
        // BeginInvoke marshals the close onto the form's thread, since calls can arrive from
        // browser callbacks.
        try { _form.BeginInvoke(new Action(_form.Close)); } catch { }
    }
}
