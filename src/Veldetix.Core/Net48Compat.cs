// .NET Framework 4.8 (what Rhino 8 loads) lacks five .NET 5+ members the sources use; this file
// supplies exactly those, so the sources stay as written. Two namespaces, hence block-scoped.

namespace System
{
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;

    /// <summary>The .NET 5+ members the plug-in calls, for net48.</summary>
    internal static class Net48Compat
    {
        /// <summary>
        /// The extension block adds a static IsWindows to OperatingSystem itself, so calls written
        /// as OperatingSystem.IsWindows() compile on net48 as they would on .NET 5+.
        /// </summary>
        extension(OperatingSystem)
        {
            /// <summary>True when running on Windows.</summary>
            public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        /// <summary>Typed Control.Invoke: runs <paramref name="method"/> on the control's thread.</summary>
        public static T Invoke<T>(this Control control, Func<T> method) => (T)control.Invoke(method);

        /// <summary>Kills the process, and first its child processes when <paramref name="entireProcessTree"/>.</summary>
        public static void Kill(this Process process, bool entireProcessTree)
        {
            if (entireProcessTree)
            {
                var windows = OperatingSystem.IsWindows();
                // Process.Start may give null, hence the null-conditional wait. taskkill /T /F
                // ends the whole tree, but pkill -P signals only direct children.
                using var killer = Process.Start(windows ? "taskkill" : "pkill",
                    windows ? $"/T /F /PID {process.Id}" : $"-KILL -P {process.Id}");
                // The wait lets the tree kill finish before HasExited is checked below.
                killer?.WaitForExit();
            }
            if (!process.HasExited) process.Kill();   // taskkill /T ends the process too
        }

        /// <summary>Adds the key, or replaces its value when present.</summary>
        public static void AddOrUpdate<TKey, TValue>(this ConditionalWeakTable<TKey, TValue> table, TKey key, TValue value)
            where TKey : class where TValue : class
        {
            // Remove and Add are two calls. Without the lock, two callers racing on one key could
            // both remove, and then the second Add throws for a duplicate key. Only callers of
            // this method share the lock.
            lock (table)
            {
                table.Remove(key);
                table.Add(key, value);
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Lets records and init accessors compile for net48.</summary>
    internal static class IsExternalInit { }
}
