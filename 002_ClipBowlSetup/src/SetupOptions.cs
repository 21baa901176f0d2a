using System;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace ClipBowl.Setup
{
    /// <summary>The choices the wizard gathers and InstallEngine reads: where the app
    /// goes, which shortcuts it gets, whether it starts at sign-in, and for uninstall,
    /// whether the user's data goes too.</summary>
    internal class SetupOptions
    {
        /// <summary>Looks up a special folder (Start menu, desktop, local app data,
        /// Program Files). The tests point it at temporary folders.</summary>
        public static Func<Environment.SpecialFolder, string> FolderPath = Environment.GetFolderPath;

        /// <summary>Where InstallEngine looks for a ClipBowl.exe beside the setup; null means
        /// the setup's own folder. The tests point it at a temporary one.</summary>
        public static string SetupFolder;

        public string Directory { get; set; }
        public bool StartMenuShortcut { get; set; }
        public bool DesktopShortcut { get; set; }
        public bool RunAtLogin { get; set; }
        public bool AllUsers { get; set; }
        public bool RemoveData { get; set; }

        /// <summary>The installed app.</summary>
        public string ExePath { get { return Path.Combine(Directory, "ClipBowl.exe"); } }

        /// <summary>The copy of the setup that Install writes beside the app; run with
        /// --uninstall it removes the app again.</summary>
        public string UninstallerPath { get { return Path.Combine(Directory, "Uninstall.exe"); } }

        /// <summary>Where the app goes unless the user picks another folder: the user's own
        /// programs folder, or Program Files for every user.</summary>
        public static string DefaultDirectory(bool allUsers)
        {
            if (allUsers) return Path.Combine(FolderPath(Environment.SpecialFolder.ProgramFiles), "ClipBowl");
            return Path.Combine(FolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ClipBowl");
        }

        /// <summary>The Apps-and-features key, under HKLM for every user or HKCU for this
        /// one; null when it is missing.</summary>
        public static RegistryKey UninstallRoot(bool allUsers, bool writable)
        {
            RegistryKey hive = allUsers ? Registry.LocalMachine : Registry.CurrentUser;
            return hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", writable);
        }

        /// <summary>True when the setup runs as an administrator, so it may write for
        /// every user.</summary>
        public static bool IsElevated
        {
            get
            {
                try
                {
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch { return false; }
            }
        }

        /// <summary>The app's data folder (settings, clip history, add-ons): the same folder
        /// as the app's SettingsService.DataDir, %LOCALAPPDATA%\ClipBowl.</summary>
        public static string DataDirectory()
        {
            return Path.Combine(FolderPath(Environment.SpecialFolder.LocalApplicationData), "ClipBowl");
        }
    }
}
