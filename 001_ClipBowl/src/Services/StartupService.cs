/*
 * Reads and writes one per-user Run registry value that decides whether the app starts at Windows
 * sign-in, and keeps the saved LaunchAtStartup setting in line with it. IsEnabled and
 * RegisteredPath only read the value. SetEnabled writes or removes it, then reads it back through
 * IsEnabled to confirm. Reconcile first copies the registry state into the settings, then repoints
 * a registered entry whose target executable has vanished. Every method catches and logs its own
 * exceptions.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace ClipBowl.Services;

/// <summary>
/// Whether ClipBowl launches at Windows sign-in - the one HKCU Run value.
/// It reads and writes the registry directly rather than going through
/// <c>settings.json</c>.
/// </summary>
public static class StartupService
{
    /// <summary>This exact Run-key path.</summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>This exact value name. A different name would register a second
    /// ClipBowl entry rather than replacing this one.</summary>
    private const string ValueName = "ClipBowl";

    /// <summary>
    /// Does the Run value exist right now? Checked against the REGISTRY, not
    /// against <c>settings.json</c> - see <see cref="Reconcile"/> for why the registry is
    /// the authority.
    /// </summary>
    /// <remarks>
    /// <para>Any failure is logged and answered false rather than thrown: a startup check that
    /// blows up would be worse than one that says "not registered".</para>
    /// </remarks>
    public static bool IsEnabled()
    {
        try
        {
            // OpenSubKey opens the key read-only and returns null when the Run key itself is
            // missing; the null-conditional on the next line turns that into false without
            // throwing.
            using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            // Only the presence of the value is tested. A value of any type or content counts as
            // enabled.
            return runKey?.GetValue(ValueName) != null;
        }
        catch (Exception ex)
        {
            Log.Warn("StartupService.IsEnabled failed", ex);
            return false;
        }
    }

    /// <summary>
    /// The raw value the Run key holds right now - as written (typically
    /// quoted), or null when there is no value or it could not be read.
    /// </summary>
    /// <remarks>
    /// Used by <see cref="Reconcile"/> to find a STALE entry - one that points at an exe
    /// which no longer exists but still launches at sign-in.
    /// </remarks>
    public static string? RegisteredPath()
    {
        try
        {
            using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            // The as-cast turns a value of a non-string registry type into null, so callers get
            // the same answer as for a missing value.
            return runKey?.GetValue(ValueName) as string;
        }
        catch (Exception ex)
        {
            Log.Warn("StartupService.RegisteredPath failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Creates or deletes the <c>ClipBowl</c> Run value: the full
    /// <c>Environment.ProcessPath</c> quoted so a path with spaces survives. Deleting a
    /// value that is already absent succeeds.
    /// </summary>
    public static bool SetEnabled(bool enabled)
    {
        try
        {
            // With writable true, CreateSubKey opens the key for writing and creates it first if
            // it is absent, so a missing Run key is not itself a failure here.
            using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
            if (runKey == null)
            {
                Log.Warn("StartupService.SetEnabled: could not open the Run key.");
                return false;
            }

            if (enabled)
            {
                var processPath = Environment.ProcessPath;
                if (string.IsNullOrEmpty(processPath))
                {
                    Log.Warn("StartupService.SetEnabled: Environment.ProcessPath is empty.");
                    return false;
                }

                // The quotes written here are stripped again by Reconcile before it compares
                // paths.
                runKey.SetValue(ValueName, "\"" + processPath + "\"");
            }
            else
            {
                runKey.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            Log.Error($"StartupService.SetEnabled({enabled}) failed", ex);
            return false;
        }

        // Read it straight back rather than assuming the write landed, so a blocked Run key
        // is surfaced instead of reported as success.
        return IsEnabled() == enabled;
    }

    /// <summary>
    /// Brings <c>settings.json</c> in line with the Run key and repoints a stale entry.
    /// </summary>
    /// <remarks>
    /// <para>The Run key is what Windows reads at sign-in, so when the two disagree the key wins
    /// and the settings file is brought back in line.</para>
    /// </remarks>
    public static void Reconcile(SettingsService settings)
    {
        try
        {
            // The settings are corrected first, so the repoint step below runs only once both
            // sides agree that the entry should exist.
            var registered = IsEnabled();
            if (settings.Current.LaunchAtStartup != registered)
            {
                Log.Info($"Startup desync: settings.json said {settings.Current.LaunchAtStartup}, " +
                         $"Run key says {registered} — taking the Run key as truth.");
                settings.Current.LaunchAtStartup = registered;
                settings.Save();
            }

            // A MATCHING flag is not the same as a WORKING entry: the value may point at an exe
            // that no longer exists. Repoint only when the OLD target is actually gone.
            if (!registered)
                return;

            // Trim removes the quotes that SetEnabled puts around the path, so a stored "X.exe" in
            // quotes compares equal to the bare ProcessPath X.exe.
            var target = RegisteredPath()?.Trim('"');
            var current = Environment.ProcessPath;
            if (string.IsNullOrEmpty(current) || string.IsNullOrEmpty(target))
                return;

            if (string.Equals(target, current, StringComparison.OrdinalIgnoreCase))
                return; // already pointing at us

            if (File.Exists(target))
                return; // a real instance - possibly elsewhere, possibly not running just now

            Log.Info($"Startup entry pointed at '{target}', which no longer exists — repointing it to '{current}'.");
            // This rewrites the same value name with the running executable's quoted path, so the
            // stale target is replaced rather than joined by a second entry.
            SetEnabled(true);
        }
        catch (Exception ex)
        {
            Log.Warn("StartupService.Reconcile failed", ex);
        }
    }
}
