/*
 * Exercises first-start onboarding in the sandbox, with every case reset so no package folder,
 * done flag, suppression folder or open wizard is left over. A first start is simulated by Install
 * followed by one RaiseIdle, and its effect is judged from the captured output added since then.
 * The cases cover a launch marker that installs the skill with no wizard, suppression by the done
 * flag, a once-per-version deposit, moving the flag into the package folder, both wizard front
 * ends, companion installs and a streamed installer. The private static _open fields, read by
 * reflection, tell whether a wizard is open.
 */
using System.Reflection;
using Rhino;
using Veldetix.Core;
using Veldetix.Onboarding;
using Xunit;

namespace Veldetix.Tests;

using Onboarding = Veldetix.Onboarding.Onboarding;

public class OnboardingTests
{
    /// <summary>
    /// Once the robino folder exists here, DoneFlag resolves inside it, as the migration case
    /// asserts.
    /// </summary>
    private static string Packages => Path.Combine(SuitePaths.RoamingAppData, "McNeel", "Rhinoceros", "packages", "8.0");
    /// <summary>
    /// xUnit makes a new instance for each test, so each case gets its own workspace folder.
    /// </summary>
    private readonly string _workspace = Path.Combine(TestHost.Sandbox, "ws-" + Guid.NewGuid().ToString("N"));

    /// <summary>Each case starts as a first start: no flag, no marker, no package, no wizard.</summary>
    public OnboardingTests()
    {
        _ = TestHost.Loaded;
        if (Directory.Exists(Path.Combine(Packages, "robino"))) Directory.Delete(Path.Combine(Packages, "robino"), true);
        File.Delete(Onboarding.DoneFlag);
        if (Directory.Exists(Onboarding.SuppressDir)) Directory.Delete(Onboarding.SuppressDir, true);
        // Closes a wizard left open by an earlier case, so EtoWizard starts out null.
        EtoWizard()?.Close();
    }

    /// <summary>
    /// A null _open means no Eto wizard is open.
    /// </summary>
    private static OnboardingWizard? EtoWizard() =>
        (OnboardingWizard?)typeof(OnboardingWizard).GetField("_open", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

    private static string SkillIn(string cwd) => Path.Combine(cwd, ".claude", "skills", "robino", "SKILL.md");

    /// <summary>Rhino's first idle after the load; returns what it wrote to the command line.</summary>
    private static string FirstStart()
    {
        // Recording the length first lets only the text written by this start be returned.
        int from = TestHost.Output.Length;
        Onboarding.Install();
        RhinoApp.RaiseIdle();
        return TestHost.Output.Substring(from);
    }

    private static void WriteMarker(string path, string cwd)
    {
        // The suppression folder is recreated because the constructor deletes it.
        Directory.CreateDirectory(Onboarding.SuppressDir);
        File.WriteAllText(path, cwd + "\n");
    }

    [Fact]
    public void ALaunchMarkerInstallsTheSkillHeadlessly()
    {
        // A marker naming an absolute folder installs the skill there, records that folder in the
        // done flag and is consumed. The wizard is not opened.
        WriteMarker(Onboarding.MyMarker, _workspace);
        var output = FirstStart();
        Assert.True(File.Exists(SkillIn(_workspace)));
        Assert.Equal(_workspace, File.ReadAllText(Onboarding.DoneFlag).Trim());
        Assert.False(File.Exists(Onboarding.MyMarker));
        Assert.DoesNotContain("apro il wizard", output);

        // A relative folder is refused with a message, and the skill goes to DefaultCwd instead.
        WriteMarker(Onboarding.MyMarker, "relative/dir");
        Assert.Contains("cwd non assoluta", FirstStart());
        Assert.True(File.Exists(SkillIn(Onboarding.DefaultCwd)));
    }

    [Fact]
    public void TheDoneFlagSuppressesTheWizardAndWithoutItTheEtoWizardOpens()
    {
        Onboarding.MarkDone(_workspace);
        Assert.Contains("soppresso dal done-flag", FirstStart());
        Assert.Null(EtoWizard());

        // With the flag gone and no browser factory in AppDomain data, the wizard falls back to
        // the Eto WebView.
        File.Delete(Onboarding.DoneFlag);
        Assert.Contains("[Robino] wizard: render fallback Eto (WebView)", FirstStart());
        Assert.NotNull(EtoWizard());
    }

    [Fact]
    public void TheRobochatContextPluginIsDepositedOncePerVersion()
    {
        var deposit = Path.Combine(SuitePaths.LocalAppData, "Robochat", "context-plugins", "robino");
        // Deleted first so the first call must write both files. The second call must log nothing,
        // since this version is already deposited.
        if (Directory.Exists(deposit)) Directory.Delete(deposit, true);
        Onboarding.DepositRobochatContextPlugin();
        Assert.True(File.Exists(Path.Combine(deposit, "plugin.json")));
        Assert.True(File.Exists(Path.Combine(deposit, "skills", "robino", "SKILL.md")));

        int from = TestHost.Output.Length;
        Onboarding.DepositRobochatContextPlugin();
        Assert.DoesNotContain("depositato", TestHost.Output.Substring(from));
    }

    [Fact]
    public void ADoneFlagLeftAtTheDevelopmentLocationMovesIntoThePackage()
    {
        // Written before the package folder exists, so the flag lands at the development location.
        // Creating the folder makes the next first start move it there.
        Onboarding.MarkDone(_workspace);
        var devFlag = Onboarding.DoneFlag;
        Directory.CreateDirectory(Path.Combine(Packages, "robino"));
        Assert.Contains("done-flag migrato", FirstStart());
        Assert.False(File.Exists(devFlag));
        Assert.Equal(Path.Combine(Packages, "robino", "onboarding-done"), Onboarding.DoneFlag);
        Assert.True(File.Exists(Onboarding.DoneFlag));
    }

    [Fact]
    public void TheEtoWizardAnswersTheShimAndFinishesInTheChosenWorkspace()
    {
        Assert.True(OnboardingWizard.Open());
        var wizard = EtoWizard()!;
        var page = (Eto.Forms.WebView)typeof(OnboardingWizard).GetField("_wv", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(wizard)!;
        // The WebView is driven by setting its Url to a robotahost: URI holding escaped JSON {id,
        // fn, args}. WaitFor checks for the __hostResolve script the wizard sends back for that
        // id.
        void Call(int id, string fn, string args) =>
            page.Url = new Uri("robotahost:" + Uri.EscapeDataString($"{{\"id\":{id},\"fn\":\"{fn}\",\"args\":{args}}}"));
        bool closed = false;
        wizard.Closed += (_, _) => closed = true;
        // An old marker is written so finishing must rewrite it with the chosen dock.
        WriteMarker(Onboarding.RobochatMarker, "old");

        Call(1, "suiteList", "[]");
        TestHost.WaitFor("window.__hostResolve(1, \"[{\\u0022id\\u0022:\\u0022robochat\\u0022");
        Assert.Contains("robohopper", TestHost.Output);
        Call(2, "setWorkspace", System.Text.Json.JsonSerializer.Serialize(new[] { _workspace }));
        // The argument is a JSON string wrapping JSON with an empty cwd, so the workspace given by
        // setWorkspace is used instead.
        Call(3, "finishOnboarding", "[\"{\\\"cwd\\\":\\\"\\\",\\\"dock\\\":\\\"integrated\\\"}\"]");
        TestHost.WaitFor("window.__hostResolve(3, true);");

        Assert.True(File.Exists(SkillIn(_workspace)));
        Assert.Equal(_workspace, File.ReadAllText(Onboarding.DoneFlag).Trim());
        Assert.Contains("dock=integrated", File.ReadAllText(Onboarding.RobochatMarker));
        Assert.True(closed);
    }

    [Fact]
    public void TheCefWizardBindsItsHostObjectWhoseFinishKeepsTheWorkspace()
    {
        object? bound = null;
        var domain = AppDomain.CurrentDomain;
        // With these AppDomain entries set, Open takes the CEF path. The factory captures the host
        // object instead of making a browser, and the script runner does nothing. The finally
        // block clears both entries so other cases get the Eto wizard.
        domain.SetData("Veldetix.Suite.CefBrowserFactory2", new Func<string, object?, string, IDictionary<string, object>?, System.Windows.Forms.Control>(
            (url, host, name, state) => { bound = host; return new System.Windows.Forms.Control(); }));
        domain.SetData("Veldetix.Suite.CefExecuteScript", new Action<System.Windows.Forms.Control, string>((_, _) => { }));
        var open = typeof(OnboardingCefHost).Assembly.GetType("Veldetix.Onboarding.OnboardingCefWizard")!.GetField("_open", BindingFlags.NonPublic | BindingFlags.Static)!;
        try
        {
            Assert.True(OnboardingWizard.Open());
            var host = Assert.IsType<OnboardingCefHost>(bound);
            Assert.Contains("robohopper", host.suiteList());
            host.setWorkspace(_workspace);
            Assert.True(host.finishOnboarding("{\"cwd\":\"\",\"dock\":\"floating\"}"));
            Assert.True(File.Exists(SkillIn(_workspace)));
            Assert.Equal(_workspace, File.ReadAllText(Onboarding.DoneFlag).Trim());
            // Closing is not immediate, so messages are pumped up to 100 times, 20 ms apart (about
            // 2 s), until _open clears.
            for (int i = 0; i < 100 && open.GetValue(null) is not null; i++) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(20); }
            Assert.Null(open.GetValue(null));
        }
        finally
        {
            domain.SetData("Veldetix.Suite.CefBrowserFactory2", null);
            domain.SetData("Veldetix.Suite.CefExecuteScript", null);
        }
    }

    [Fact]
    public void CompanionsInstallThroughYakAndAnUnknownOneIsRefused()
    {
        // One companion unpacks under packages/<name>/1.0.0 and records the workspace in a
        // suppression file named after it. Another reports a failed hot-load in its detail. An
        // unknown name returns false with a message.
        Assert.True(Onboarding.InstallCompanion("robohopper", _workspace).ok);
        Assert.True(Directory.Exists(Path.Combine(Packages, "robohopper", "1.0.0")));
        Assert.Equal(_workspace, File.ReadAllText(Path.Combine(Onboarding.SuppressDir, "robohopper")).Trim());
        Assert.Contains("hot-load: ErrorUnknown", Onboarding.InstallCompanion("robochat", _workspace).detail);
        Assert.Equal((false, "companion sconosciuto: nope"), Onboarding.InstallCompanion("nope", _workspace));
    }

    [Fact]
    public void TheClaudeInstallerStreamsItsLinesThenDoneWithThePath()
    {
        // The callback may run off the test thread, hence the lock. It must get line pushes and
        // exactly one done push, which ends with the installed path.
        var pushed = new List<string>();
        Onboarding.RunClaudeInstaller(js => { lock (pushed) pushed.Add(js); });
        lock (pushed)
        {
            Assert.Contains(pushed, js => js.StartsWith("window.__claudeInstall('line', \"Setting up Claude Code"));
            Assert.EndsWith("/.local/bin/claude\");", Assert.Single(pushed, js => js.StartsWith("window.__claudeInstall('done'")));
        }
    }
}
