/*
 * Installs, updates and removes the app. Install and Uninstall each run a fixed series of steps
 * and report each one through Say, which adds it to Log and raises Progress with a percentage.
 * Install stops any running copy and writes the payload bytes into the target folder; those bytes
 * come from a sibling ClipBowl.exe if one exists, or else from an embedded resource. It then
 * copies the running setup in as the uninstaller and sets the shortcuts, the Run-key value and the
 * Apps-and-features registry entry. Uninstall reverses these steps for both per-user and all-users
 * scopes, then deletes the install folder; if the uninstaller runs from inside that folder, a
 * delayed command does the last deletion. Static helpers that probe the payload, the runtime and
 * folder access serve the wizard before any install starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ClipBowl.Setup
{
    /// <summary>The work the wizard actually does: copy the app, write the
    /// shortcuts, the start-at-login switch and the Apps-and-features entry. It
    /// stands on its own and reports what it did, so the same class installs,
    /// updates and uninstalls.</summary>
    internal class InstallEngine
    {
        /// <summary>The embedded payload, used when the installer isn't sitting in the
        /// release folder beside ClipBowl.exe.</summary>
        public const string PayloadResource = "ClipBowl.payload";

        /// <summary>
        /// Raised with each step's message and a percent from 0 to 100; handlers run on whichever
        /// thread called Install or Uninstall.
        /// </summary>
        public event Action<string, int> Progress;
        /// <summary>
        /// Every message Say produced, in order, including the indented failure notes for steps
        /// that did not stop the run.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        public List<string> Log { get { return _log; } }

        /// <summary>
        /// Records before notifying, so Log is complete even when no handler is attached.
        /// </summary>
        private void Say(string message, int percent)
        {
            _log.Add(message);
            if (Progress != null) Progress(message, percent);
        }

        // --- payload -------------------------------------------------------------------

        /// <summary>The copy of ClipBowl that ships next to the setup, or null when
        /// there is none.</summary>
        public static string SiblingApp
        {
            get
            {
                try
                {
                    // SetupFolder, when set, takes the place of the running executable's own
                    // folder.
                    string here = SetupOptions.SetupFolder ?? Path.GetDirectoryName(Application.ExecutablePath);
                    if (string.IsNullOrEmpty(here)) return null;
                    string path = Path.Combine(here, "ClipBowl.exe");
                    // If the setup itself is named ClipBowl.exe in that folder it would find
                    // itself, so that case counts as no sibling.
                    if (string.Equals(path, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase)) return null;
                    return File.Exists(path) ? path : null;
                }
                catch { return null; }
            }
        }

        /// <summary>The bytes of the application to install: the sibling file first,
        /// else the one embedded at build time.</summary>
        public static byte[] ReadPayload()
        {
            string sibling = SiblingApp;
            if (sibling != null) return File.ReadAllBytes(sibling);

            // The fallback when no sibling exists. A null stream means no payload was embedded,
            // and Install turns that null into an error.
            using (Stream manifest = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResource))
            {
                if (manifest == null) return null;
                using (MemoryStream sink = new MemoryStream())
                {
                    // Copies in 64 KB chunks until Read returns 0, so a resource of any size ends
                    // up in one array.
                    byte[] buffer = new byte[65536];
                    int read;
                    while ((read = manifest.Read(buffer, 0, buffer.Length)) > 0) sink.Write(buffer, 0, read);
                    return sink.ToArray();
                }
            }
        }

        /// <summary>True when there is an application to install.</summary>
        public static bool HasPayload
        {
            get
            {
                try
                {
                    // Checks the same two sources in the same order as ReadPayload, but without
                    // reading any bytes.
                    if (SiblingApp != null) return true;
                    using (Stream manifest = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResource))
                        return manifest != null;
                }
                catch { return false; }
            }
        }

        /// <summary>True when the setup carries its own copy of the desktop runtime,
        /// marked by an embedded resource.</summary>
        public static bool SelfContained
        {
            get
            {
                try
                {
                    // Only the presence of the resource matters; its contents are never read.
                    using (Stream marker = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ClipBowl.selfcontained"))
                        return marker != null;
                }
                catch { return false; }
            }
        }

        /// <summary>The version of the app about to be installed, for the Apps-and-features
        /// entry. Read from the binary rather than guessed at.</summary>
        public static string PayloadVersion(string exePath)
        {
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(exePath);
                if (!string.IsNullOrEmpty(info.FileVersion))
                {
                    return info.FileVersion.Split('.').Length == 4
                        ? string.Join(".", info.FileVersion.Split('.'), 0, 3)
                        : info.FileVersion;
                }
            }
            catch { }
            // Reached when the file has no version text or reading it throws.
            return "0.1.0";
        }

        // --- install -------------------------------------------------------------------

        public void Install(SetupOptions o)
        {
            // Stopping the app first lets ClipBowl.exe be overwritten instead of failing on a file
            // in use.
            Say("Checking for a running copy", 5);
            StopRunningApp();

            Say("Creating " + o.Directory, 15);
            Directory.CreateDirectory(o.Directory);

            byte[] payload = ReadPayload();
            // Thrown before anything is written, so at this point only the created directory
            // exists.
            if (payload == null) throw new InvalidOperationException("This installer was built without ClipBowl.exe inside it or beside it. Rebuild with build-installer.ps1.");
            Say("Writing ClipBowl.exe", 35);
            File.WriteAllBytes(o.ExePath, payload);

            // The uninstaller is the setup itself, run a second time.
            Say("Writing the uninstaller", 50);
            // Overwrites an existing uninstaller. A failure is logged and the install carries on.
            try { File.Copy(Application.ExecutablePath, o.UninstallerPath, true); }
            catch (Exception error) { Say("  could not write the uninstaller: " + error.Message, 50); }

            Say(o.StartMenuShortcut ? "Adding the Start menu shortcut" : "Skipping the Start menu shortcut", 65);
            // An unticked option deletes any shortcut an earlier install made, so running setup
            // again also applies changed choices.
            if (o.StartMenuShortcut)
                Shortcut.Create(StartMenuLink(o.AllUsers), o.ExePath, string.Empty, o.Directory, "Clipboard manager");
            else
                Shortcut.Delete(StartMenuLink(o.AllUsers));

            if (o.DesktopShortcut)
            {
                Say("Adding the desktop shortcut", 75);
                Shortcut.Create(DesktopLink(o.AllUsers), o.ExePath, string.Empty, o.Directory, "Clipboard manager");
            }
            else Shortcut.Delete(DesktopLink(o.AllUsers));

            Say(o.RunAtLogin ? "Setting ClipBowl to start when you sign in" : "Not starting at sign in", 85);
            // With false this removes the Run value, the same call Uninstall makes.
            SetRunAtLogin(o.RunAtLogin, o.ExePath);

            Say("Registering with Apps and features", 95);
            // Passes the payload size so that EstimatedSize reflects the bytes actually written.
            WriteUninstallEntry(o, payload.Length);

            Say("Done", 100);
        }

        // --- uninstall -----------------------------------------------------------------

        public void Uninstall(SetupOptions o)
        {
            Say("Closing ClipBowl", 10);
            StopRunningApp();

            Say("Removing the start at sign in entry", 25);
            // Only the current user's Run key is touched, matching where SetRunAtLogin writes.
            SetRunAtLogin(false, null);

            Say("Removing shortcuts", 40);
            // Both per-user and all-users shortcuts are removed, whatever scope the install used.
            Shortcut.Delete(StartMenuLink(false));
            Shortcut.Delete(StartMenuLink(true));
            Shortcut.Delete(DesktopLink(false));
            Shortcut.Delete(DesktopLink(true));

            Say("Removing the Apps and features entry", 55);
            RemoveUninstallEntry(false);
            // The all-users entry is removed only when elevated; a per-user uninstall skips it
            // rather than failing.
            if (SetupOptions.IsElevated) RemoveUninstallEntry(true);

            if (o.RemoveData)
            {
                Say("Deleting your ClipBowl data (settings, history, add-ons)", 70);
                try
                {
                    string data = SetupOptions.DataDirectory();
                    // Deletes the whole data folder recursively. A failure is logged and the
                    // uninstall continues.
                    if (Directory.Exists(data)) Directory.Delete(data, true);
                }
                catch (Exception error) { Say("  data could not be deleted: " + error.Message, 70); }
            }
            else Say("Keeping your settings and clip history", 70);

            Say("Removing program files", 85);
            // Runs last, because the uninstaller may live in this folder and has to hand off its
            // own deletion.
            DeleteInstallFolder(o.Directory);

            Say("Done. Your saved game clips in Videos were left alone.", 100);
        }

        private void DeleteInstallFolder(string directory)
        {
            string ourselves = Application.ExecutablePath;
            bool runningFromIt = false;
            // Appending a backslash stops a folder such as C:\Apps\ClipBowl2 from matching
            // C:\Apps\ClipBowl. Any error leaves the flag false.
            try { runningFromIt = ourselves.StartsWith(directory.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase); }
            catch { }

            try
            {
                if (!Directory.Exists(directory)) return;
                foreach (string file in Directory.GetFiles(directory))
                {
                    // The running uninstaller cannot delete itself, so it is left for last.
                    if (runningFromIt && string.Equals(file, ourselves, StringComparison.OrdinalIgnoreCase)) continue;
                    // Files that cannot be deleted are skipped silently; the recursive delete or
                    // the delayed command below tries again.
                    try { File.Delete(file); } catch { }
                }
            }
            catch { }

            // When the uninstaller runs from elsewhere, the folder can be removed outright.
            if (!runningFromIt)
            {
                try { if (Directory.Exists(directory)) Directory.Delete(directory, true); } catch { }
                return;
            }

            // Delete the uninstaller and the folder once this process has gone, through a
            // hidden command that waits a few seconds first.
            try
            {
                // Three pings to the local address take about two seconds, giving this process
                // time to exit and release its file. The command then deletes the executable and
                // removes the folder tree quietly.
                string command = "/c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + ourselves + "\" & rmdir /s /q \"" + directory.TrimEnd('\\') + "\"";
                // Runs hidden and without shell execute, so no console window appears after
                // uninstall.
                Process.Start(new ProcessStartInfo("cmd.exe", command) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
            }
            catch { }
        }

        // --- process / registry helpers -------------------------------------------------

        /// <summary>Asks a running ClipBowl to close and waits for it, so the files below
        /// it can be replaced. Never throws.</summary>
        public static void StopRunningApp()
        {
            try
            {
                // Used to skip the setup's own process in case it runs under the same name.
                Process self = Process.GetCurrentProcess();
                foreach (Process process in Process.GetProcessesByName("ClipBowl"))
                {
                    try
                    {
                        if (process.Id == self.Id) continue;
                        // CloseMainWindow asks the app to close. False means it has no main
                        // window, so it is killed at once, and it is also killed if it is still
                        // open after 2 seconds.
                        bool asked = process.CloseMainWindow();
                        if (!asked || !process.WaitForExit(2000)) process.Kill();
                        // Gives the process up to 2 more seconds to exit after the close request
                        // or Kill.
                        process.WaitForExit(2000);
                    }
                    catch
                    {
                        // Any exception in the steps above falls back to Kill, and errors from
                        // Kill are ignored.
                        try { process.Kill(); } catch { }
                    }
                }
                // A fixed 250 ms pause follows the loop before the caller goes on to touch files.
                System.Threading.Thread.Sleep(250);
            }
            catch { }
        }

        public static string StartMenuLink(bool allUsers)
        {
            // The link name is the same in either scope; allUsers picks the common Programs folder
            // instead of the user's own.
            string programs = SetupOptions.FolderPath(allUsers ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs);
            return Path.Combine(programs, "ClipBowl.lnk");
        }

        public static string DesktopLink(bool allUsers)
        {
            string desktop = SetupOptions.FolderPath(allUsers ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory);
            return Path.Combine(desktop, "ClipBowl.lnk");
        }

        /// <summary>Sets or clears the start-at-login switch in the current user's Run key.</summary>
        public static void SetRunAtLogin(bool on, string exePath)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key == null) return;
                    // The path is quoted so that spaces in it stay part of one command. A null or
                    // empty path with on set to true goes to the delete branch.
                    if (on && !string.IsNullOrEmpty(exePath))
                        key.SetValue("ClipBowl", "\"" + exePath + "\"");
                    else if (key.GetValue("ClipBowl") != null)
                        key.DeleteValue("ClipBowl", false);
                }
            }
            catch { }
        }

        private void WriteUninstallEntry(SetupOptions o, int payloadBytes)
        {
            try
            {
                // If the root cannot be opened, key becomes null without CreateSubKey being
                // called.
                using (RegistryKey root = SetupOptions.UninstallRoot(o.AllUsers, true))
                using (RegistryKey key = root == null ? null : root.CreateSubKey("ClipBowl"))
                {
                    // Without the Uninstall key there is no entry, and the finish page says so.
                    if (key == null)
                    {
                        Say("  could not open the Apps and features list", 95);
                        return;
                    }
                    key.SetValue("DisplayName", "ClipBowl");
                    key.SetValue("DisplayIcon", o.ExePath);
                    key.SetValue("DisplayVersion", PayloadVersion(o.ExePath));
                    key.SetValue("Publisher", "Welvovio");
                    key.SetValue("URLInfoAbout", "https://welvovio.example/clipbowl/");
                    key.SetValue("InstallLocation", o.Directory);
                    // Both command lines run the copied setup again with --uninstall; the quiet
                    // form adds --silent.
                    key.SetValue("UninstallString", "\"" + o.UninstallerPath + "\" --uninstall");
                    key.SetValue("QuietUninstallString", "\"" + o.UninstallerPath + "\" --uninstall --silent");
                    // EstimatedSize is in kilobytes: a 3,500,000-byte payload gives 3417, and
                    // anything under 1 KB becomes 1.
                    key.SetValue("EstimatedSize", Math.Max(1, payloadBytes / 1024), RegistryValueKind.DWord);
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // Stored as yyyyMMdd text in local time.
                    key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                }
            }
            catch (Exception error) { Say("  could not register with Apps and features: " + error.Message, 95); }
        }

        private static void RemoveUninstallEntry(bool allUsers)
        {
            try
            {
                using (RegistryKey root = SetupOptions.UninstallRoot(allUsers, true))
                {
                    if (root == null) return;
                    // Passing false means a missing ClipBowl key is not treated as an error.
                    root.DeleteSubKeyTree("ClipBowl", false);
                }
            }
            catch { }
        }

        // --- launch --------------------------------------------------------------------

        public static void Launch(string exePath)
        {
            // Starts the app through the shell, working from its own folder; failures are ignored.
            try { Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exePath) }); }
            catch { }
        }

        /// <summary>True when the folder can be created and written here. Used to spot
        /// an install directory the current account simply can't use.</summary>
        public static bool CanWriteTo(string directory)
        {
            try
            {
                string probeParent = directory;
                // Walks up to the nearest folder that exists, since the target may not exist yet.
                // If no ancestor exists, the answer is false.
                while (!Directory.Exists(probeParent))
                {
                    string up = Path.GetDirectoryName(probeParent);
                    if (string.IsNullOrEmpty(up) || up == probeParent) return false;
                    probeParent = up;
                }
                string probe = Path.Combine(probeParent, "clipbowl-write-test.tmp");
                // DeleteOnClose removes the probe file when the using block ends, so a successful
                // test leaves nothing behind.
                using (File.Create(probe, 8, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>True when the machine already has a .NET 8 desktop runtime.</summary>
        public static bool DesktopRuntimePresent()
        {
            try
            {
                List<string> roots = new List<string>();
                string programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
                string programW6432 = Environment.GetEnvironmentVariable("ProgramW6432");
                if (!string.IsNullOrEmpty(programFiles)) roots.Add(programFiles);
                // In a 32-bit process ProgramFiles points at the x86 folder, so ProgramW6432 adds
                // the 64-bit one. The Contains check avoids scanning the same folder twice.
                if (!string.IsNullOrEmpty(programW6432) && !roots.Contains(programW6432)) roots.Add(programW6432);

                foreach (string root in roots)
                {
                    string shared = Path.Combine(root, @"dotnet\shared\Microsoft.WindowsDesktop.App");
                    if (!Directory.Exists(shared)) continue;
                    foreach (string folder in Directory.GetDirectories(shared))
                    {
                        string name = Path.GetFileName(folder);
                        int dot = name.IndexOf('.');
                        // The major version is the text before the first dot, so folder 8.0.11
                        // gives 8 and 10.0.1 gives 10.
                        string major = dot > 0 ? name.Substring(0, dot) : name;
                        int value;
                        // Version 8 or newer counts as present; folder names that don't parse as a
                        // number are skipped.
                        if (int.TryParse(major, out value) && value >= 8) return true;
                    }
                }
            }
            catch { }
            return false;
        }
    }
}
