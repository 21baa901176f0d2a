using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ClipBowl.Setup
{
    internal static class Program
    {
        /// <summary>Starts the install wizard. With --uninstall it opens the uninstall flow
        /// instead, and with --uninstall --silent (the QuietUninstallString) it uninstalls
        /// with no window, keeping the user's data; the exit code is 1 when that fails.</summary>
        [STAThread]
        private static int Main(string[] args)
        {
            bool uninstall = HasArg(args, "--uninstall");
            if (uninstall && HasArg(args, "--silent"))
            {
                try
                {
                    new InstallEngine().Uninstall(Installed());
                    return 0;
                }
                catch { return 1; }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Wizard(uninstall));
            return 0;
        }

        /// <summary>The options to uninstall with: the folder the Apps-and-features entry
        /// names, else this uninstaller's own folder, since Install writes it there.</summary>
        public static SetupOptions Installed()
        {
            SetupOptions o = new SetupOptions();
            o.Directory = RegisteredLocation(false) ?? RegisteredLocation(true) ?? Path.GetDirectoryName(Application.ExecutablePath);
            return o;
        }

        /// <summary>InstallLocation of the per-user or machine-wide entry, or null.</summary>
        private static string RegisteredLocation(bool allUsers)
        {
            try
            {
                using (RegistryKey root = SetupOptions.UninstallRoot(allUsers, false))
                using (RegistryKey entry = root == null ? null : root.OpenSubKey("ClipBowl"))
                    return entry == null ? null : entry.GetValue("InstallLocation") as string;
            }
            catch { return null; }
        }

        private static bool HasArg(string[] args, string name)
        {
            return Array.Exists(args, delegate(string a) { return string.Equals(a, name, StringComparison.OrdinalIgnoreCase); });
        }
    }
}
