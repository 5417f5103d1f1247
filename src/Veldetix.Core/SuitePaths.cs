namespace Veldetix.Core;

using System.IO;

/// <summary>
/// Path resolution for the Veldetix suite that can be redirected into a THROWAWAY sandbox during the
/// onboarding test (what matters is the INVARIANT:
/// the mechanism physically cannot touch the host's real data at any layer; it does NOT have to
/// be the same mechanism as real end-user install).
///
/// SINGLE SOURCE OF TRUTH. EVERY writer AND READER of a suite path in obvomex must resolve
/// it through this class, so that setting OBVOMEX_ONBOARD_SANDBOX confines writers and readers
/// (e.g. <see cref="Veldetix.Bridge.ServerDiscovery"/>) alike.
///
/// Resolution rule:
///   - OBVOMEX_ONBOARD_SANDBOX unset or blank (the normal case) ⇒ identical behaviour to
///     Environment.SpecialFolder.LocalApplicationData / ApplicationData on Windows, and the
///     $HOME-derived Application Support root elsewhere.
///   - OBVOMEX_ONBOARD_SANDBOX set ⇒ both bases live under that sandbox root
///     ("local" / "roaming").
/// </summary>
public static class SuitePaths
{
    public const string SandboxEnv = "OBVOMEX_ONBOARD_SANDBOX";

    /// <summary>The SANDBOX root, or null when the suite resolves normally.</summary>
    private static string? Sandbox
    {
        get
        {
            // The variable is read on every access, so setting or clearing it mid-process changes
            // all later resolutions. For example, sandbox "/tmp/sb" gives LocalAppData
            // "/tmp/sb/local" and RoamingAppData "/tmp/sb/roaming".
            string? s = System.Environment.GetEnvironmentVariable(SandboxEnv);
            // A whitespace-only value counts as unset, so "  " resolves to the real user folders
            // rather than a relative "  /local".
            if (!string.IsNullOrWhiteSpace(s)) return s;
            return null;
        }
    }

    /// <summary>The macOS Application Support root, derived from the user profile (or $HOME)
    /// rather than from SpecialFolder.LocalApplicationData, so a suite path never becomes a
    /// relative string resolved against the host's working directory. There is no Mac analogue
    /// of the Windows "Local" vs "Roaming" split, so this single derived root serves BOTH
    /// bases. Fails loud when no home directory can be resolved.</summary>
    private static string MacBase()
    {
        // UserProfile can come back empty, which is why $HOME is tried next.
        string home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(home))
            home = System.Environment.GetEnvironmentVariable("HOME");
        // Throwing here prevents Path.Combine from producing the relative "Library/Application
        // Support" out of an empty home.
        if (string.IsNullOrEmpty(home))
            throw new System.InvalidOperationException(
                "HOME non risolvibile: guardia §39.3 (fail-loud, mai path relativo).");
        // For example, home "/Users/name" gives "/Users/name/Library/Application Support".
        return Path.Combine(home, "Library", "Application Support");
    }

    /// <summary>
    /// Equivalent of Environment.SpecialFolder.LocalApplicationData (discovery.json,
    /// bridge.live.json), except that under the onboarding sandbox it lands inside the
    /// throwaway root instead. Outside Windows it is derived from $HOME.
    /// </summary>
    public static string LocalAppData =>
        Sandbox is { } s ? Path.Combine(s, "local")
        : (System.OperatingSystem.IsWindows()
            ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData)
            : MacBase());

    /// <summary>
    /// Equivalent of Environment.SpecialFolder.ApplicationData — roaming-backed.
    /// Under the onboarding sandbox this lands inside the throwaway root instead of the
    /// operator's real %APPDATA%.
    /// </summary>
    public static string RoamingAppData =>
        Sandbox is { } s ? Path.Combine(s, "roaming")
        : (System.OperatingSystem.IsWindows()
            ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData)
            // macOS has no Local/Roaming split — same root as LocalAppData.
            : MacBase());

    /// <summary>The Rhinoceros settings root under the roaming base.</summary>
    public static string McNeelRoot => Path.Combine(RoamingAppData, "McNeel", "Rhinoceros");

    /// <summary>
    /// YAK CLI path — platform-correct. Yak ships inside the Rhino.app bundle on Mac.
    /// </summary>
    public static string YakExe =>
        System.OperatingSystem.IsWindows()
            ? @"C:\Program Files\Rhino 8\System\Yak.exe"
            : "/Applications/Rhino 8.app/Contents/Resources/bin/yak";
}
