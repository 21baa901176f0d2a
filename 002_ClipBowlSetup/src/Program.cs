using System;
using System.IO;
using System.Windows.Forms;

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

        /// <summary>The options to uninstall with: the uninstaller is the copy of the setup
        /// that Install wrote into the app's folder, so that folder is the one removed.</summary>
        public static SetupOptions Installed()
        {
            SetupOptions o = new SetupOptions();
            o.Directory = Path.GetDirectoryName(Application.ExecutablePath);
            return o;
        }

        private static bool HasArg(string[] args, string name)
        {
            return Array.Exists(args, delegate(string a) { return string.Equals(a, name, StringComparison.OrdinalIgnoreCase); });
        }
    }
}
