using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace ClipBowl.Setup.Tests
{
    /// <summary>Installs and uninstalls through InstallEngine as the wizard does. The
    /// install folder, the Start menu, the desktop and the data folder are temporary ones;
    /// the registry is the real one (under Mono its own, in ~/.mono/registry), and what
    /// the tests write there the uninstall in Dispose removes.</summary>
    public class InstallEngineTests : IDisposable
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        private readonly string _temp = Path.Combine(Path.GetTempPath(), "clipbowl-test-" + Guid.NewGuid().ToString("N"));
        private readonly string _payload;
        private readonly string[] _madeKeys;

        public InstallEngineTests()
        {
            SetupOptions.FolderPath = delegate(Environment.SpecialFolder folder) { return Directory.CreateDirectory(Path.Combine(_temp, folder.ToString())).FullName; };
            // The app to install sits beside the setup, as in a release folder.
            SetupOptions.SetupFolder = Directory.CreateDirectory(Path.Combine(_temp, "release")).FullName;
            _payload = Path.Combine(SetupOptions.SetupFolder, "ClipBowl.exe");
            File.WriteAllBytes(_payload, new byte[] { 77, 90, 1, 2 });
            // Mono's registry starts empty, and the engine writes only into existing Run and
            // Uninstall keys: the keys missing here are made, and deleted again in Dispose.
            _madeKeys = new string[] { FirstMissingKey(RunKey), FirstMissingKey(UninstallKey) };
            Registry.CurrentUser.CreateSubKey(RunKey).Close();
            Registry.CurrentUser.CreateSubKey(UninstallKey).Close();
        }

        public void Dispose()
        {
            new InstallEngine().Uninstall(Options());
            foreach (string key in _madeKeys)
                if (key != null) Registry.CurrentUser.DeleteSubKeyTree(key, false);
            SetupOptions.FolderPath = Environment.GetFolderPath;
            SetupOptions.SetupFolder = null;
            Directory.Delete(_temp, true);
        }

        [Fact]
        public void InstallWritesTheAppShortcutsRunValueAndEntryAndARerunDropsWhatIsTurnedOff()
        {
            SetupOptions o = Options();
            new InstallEngine().Install(o);

            Assert.Equal(new byte[] { 77, 90, 1, 2 }, File.ReadAllBytes(o.ExePath));
            Assert.True(File.Exists(o.UninstallerPath));
            // A shell reads the target at LinkInfo's (after the 76-byte header) LocalBasePathOffset
            // (+16, ANSI) and LocalBasePathOffsetUnicode (+28), each ending in a NUL.
            byte[] link = File.ReadAllBytes(InstallEngine.StartMenuLink(false));
            Assert.Equal(o.ExePath + "\0", Encoding.Default.GetString(link, 0x4C + BitConverter.ToInt32(link, 0x4C + 16), Encoding.Default.GetByteCount(o.ExePath) + 1));
            Assert.Equal(o.ExePath + "\0", Encoding.Unicode.GetString(link, 0x4C + BitConverter.ToInt32(link, 0x4C + 28), o.ExePath.Length * 2 + 2));
            Assert.True(File.Exists(InstallEngine.DesktopLink(false)));
            Assert.Equal("\"" + o.ExePath + "\"", RunValue());
            using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(UninstallKey + @"\ClipBowl"))
            {
                Assert.Equal(o.Directory, entry.GetValue("InstallLocation"));
                Assert.Equal("\"" + o.UninstallerPath + "\" --uninstall --silent", entry.GetValue("QuietUninstallString"));
            }

            o.StartMenuShortcut = o.DesktopShortcut = o.RunAtLogin = false;
            new InstallEngine().Install(o);
            Assert.False(File.Exists(InstallEngine.StartMenuLink(false)));
            Assert.False(File.Exists(InstallEngine.DesktopLink(false)));
            Assert.Null(RunValue());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UninstallRemovesTheInstallAndTheDataOnlyWhenAsked(bool removeData)
        {
            SetupOptions o = Options();
            new InstallEngine().Install(o);
            string data = Directory.CreateDirectory(SetupOptions.DataDirectory()).FullName;
            File.WriteAllText(Path.Combine(data, "settings.json"), "{}");

            o.RemoveData = removeData;
            new InstallEngine().Uninstall(o);

            Assert.False(Directory.Exists(o.Directory));
            Assert.False(File.Exists(InstallEngine.StartMenuLink(false)));
            Assert.False(File.Exists(InstallEngine.DesktopLink(false)));
            Assert.Null(RunValue());
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey + @"\ClipBowl"));
            Assert.Equal(!removeData, File.Exists(Path.Combine(data, "settings.json")));
        }

        [Fact]
        public void TheUninstallFlowTakesTheFolderTheEntryNames()
        {
            SetupOptions o = Options();
            new InstallEngine().Install(o);

            Assert.Equal(o.Directory, Program.Installed().Directory);
        }

        [Fact]
        public void InstallWithoutAPayloadFailsBeforeWritingTheApp()
        {
            File.Delete(_payload);
            SetupOptions o = Options();

            InvalidOperationException error = Assert.Throws<InvalidOperationException>(delegate { new InstallEngine().Install(o); });
            Assert.Contains("build-installer.ps1", error.Message);
            Assert.False(File.Exists(o.ExePath));
        }

        private SetupOptions Options()
        {
            SetupOptions o = new SetupOptions();
            o.Directory = Path.Combine(_temp, "Clip Bowl");
            o.StartMenuShortcut = o.DesktopShortcut = o.RunAtLogin = true;
            return o;
        }

        private static string RunValue()
        {
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                return (string)run.GetValue("ClipBowl");
        }

        /// <summary>The first key on the path that doesn't exist yet, or null.</summary>
        private static string FirstMissingKey(string path)
        {
            string[] parts = path.Split('\\');
            for (int i = 1; i <= parts.Length; i++)
            {
                string key = string.Join("\\", parts, 0, i);
                using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(key))
                    if (existing == null) return key;
            }
            return null;
        }
    }
}
