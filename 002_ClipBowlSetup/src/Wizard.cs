using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ClipBowl.Setup
{
    /// <summary>The setup window: a choices page (install or uninstall), a progress page
    /// while InstallEngine works on another thread, and a finish page that shows what
    /// went wrong, if anything.</summary>
    internal class Wizard : Form
    {
        private readonly Label _title = new Label();
        private readonly Panel _page = new Panel();
        private readonly Button _primary = new Button();
        private readonly Button _secondary = new Button();
        private EventHandler _onPrimary;
        private bool _busy;

        // The install page's fields.
        private TextBox _folder;
        private CheckBox _startMenu, _desktop, _runAtLogin, _allUsers;
        private Label _message;

        public Wizard(bool uninstall)
        {
            Text = uninstall ? "Uninstall ClipBowl" : "ClipBowl Setup";
            ClientSize = new Size(560, 380);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 9.5f);

            _title.SetBounds(24, 18, 512, 40);
            _title.Font = new Font("Segoe UI", 16f);
            _page.SetBounds(24, 70, 512, 240);
            StyleButton(_primary, 436, Theme.Accent);
            StyleButton(_secondary, 326, Theme.Field);
            _primary.Click += delegate(object s, EventArgs e) { if (_onPrimary != null) _onPrimary(s, e); };
            _secondary.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { _title, _page, _primary, _secondary });
            // The window can't be closed while the engine is working.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (_busy) e.Cancel = true; };

            if (uninstall) ShowUninstallPage();
            else ShowInstallPage();
        }

        private void StyleButton(Button button, int x, Color back)
        {
            button.SetBounds(x, 328, 100, 32);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = back;
            button.ForeColor = Color.White;
        }

        /// <summary>Fills the page with the title, the controls and the buttons; a null
        /// secondary text hides that button.</summary>
        private void ShowPage(string title, string primary, string secondary, EventHandler onPrimary, params Control[] controls)
        {
            _title.Text = title;
            _page.Controls.Clear();
            _page.Controls.AddRange(controls);
            _primary.Text = primary;
            _primary.Visible = primary != null;
            _secondary.Text = secondary;
            _secondary.Visible = secondary != null;
            _onPrimary = onPrimary;
        }

        private static T Place<T>(T control, int x, int y, int width, int height, string text) where T : Control
        {
            control.SetBounds(x, y, width, height);
            control.Text = text;
            return control;
        }

        // --- install -------------------------------------------------------------------

        private void ShowInstallPage()
        {
            _folder = Place(new TextBox(), 0, 24, 400, 26, SetupOptions.DefaultDirectory(false));
            _folder.BackColor = Theme.Field;
            _folder.ForeColor = Theme.Text;
            _folder.BorderStyle = BorderStyle.FixedSingle;
            _folder.TextChanged += delegate { Check(); };
            Button browse = Place(new Button(), 410, 22, 102, 28, "Browse...");
            browse.FlatStyle = FlatStyle.Flat;
            browse.Click += delegate { Browse(); };

            _startMenu = Place(new CheckBox(), 0, 64, 512, 24, "Add ClipBowl to the Start menu");
            _desktop = Place(new CheckBox(), 0, 90, 512, 24, "Add a desktop shortcut");
            _runAtLogin = Place(new CheckBox(), 0, 116, 512, 24, "Start ClipBowl when I sign in");
            _allUsers = Place(new CheckBox(), 0, 142, 512, 24, SetupOptions.IsElevated ? "Install for everyone on this PC" : "Install for everyone on this PC (run setup as administrator)");
            _startMenu.Checked = _runAtLogin.Checked = true;
            // Installing for every user writes to Program Files and HKLM, which needs an
            // administrator.
            _allUsers.Enabled = SetupOptions.IsElevated;
            _allUsers.CheckedChanged += delegate
            {
                // The folder follows the scope unless the user typed one of their own.
                if (_folder.Text == SetupOptions.DefaultDirectory(!_allUsers.Checked)) _folder.Text = SetupOptions.DefaultDirectory(_allUsers.Checked);
            };

            _message = Place(new Label(), 0, 172, 512, 68, string.Empty);
            _message.ForeColor = Theme.Warning;
            Label caption = Place(new Label(), 0, 0, 512, 20, "Install to");
            caption.ForeColor = Theme.Muted;

            ShowPage("Install ClipBowl", "Install", "Cancel", delegate { Install(); },
                caption, _folder, browse, _startMenu, _desktop, _runAtLogin, _allUsers, _message);
            Check();
        }

        /// <summary>Shows what stands in the way: no app to install or a folder that can't
        /// be written block the install; a missing desktop runtime only warns, since the
        /// app can be started once it is installed.</summary>
        private void Check()
        {
            List<string> problems = new List<string>();
            if (!InstallEngine.HasPayload) problems.Add("This setup has no ClipBowl.exe inside it or beside it. Put ClipBowl.exe next to it, or rebuild it with build-installer.ps1.");
            if (!InstallEngine.CanWriteTo(_folder.Text.Trim())) problems.Add("Setup can't write to this folder. Choose another, or run setup as administrator.");
            _primary.Enabled = problems.Count == 0;
            _primary.BackColor = _primary.Enabled ? Theme.Accent : Theme.Field;
            if (!InstallEngine.SelfContained && !InstallEngine.DesktopRuntimePresent())
                problems.Add("ClipBowl needs the .NET 8 Desktop Runtime, which this PC doesn't have yet: get it from https://dotnet.microsoft.com/download/dotnet/8.0");
            _message.Text = string.Join(Environment.NewLine, problems.ToArray());
        }

        private void Browse()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = _folder.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK) _folder.Text = dialog.SelectedPath;
            }
        }

        private void Install()
        {
            SetupOptions o = new SetupOptions();
            o.Directory = _folder.Text.Trim();
            o.StartMenuShortcut = _startMenu.Checked;
            o.DesktopShortcut = _desktop.Checked;
            o.RunAtLogin = _runAtLogin.Checked;
            o.AllUsers = _allUsers.Checked;

            Run("Installing ClipBowl", delegate(InstallEngine engine) { engine.Install(o); }, delegate(string problems)
            {
                CheckBox launch = Place(new CheckBox(), 0, 0, 512, 24, "Start ClipBowl now");
                launch.Checked = true;
                Label notes = Place(new Label(), 0, 34, 512, 200, problems);
                notes.ForeColor = Theme.Warning;
                ShowPage("ClipBowl is installed", "Finish", null, delegate
                {
                    if (launch.Checked) InstallEngine.Launch(o.ExePath);
                    Close();
                }, launch, notes);
            });
        }

        // --- uninstall -----------------------------------------------------------------

        private void ShowUninstallPage()
        {
            SetupOptions o = Program.Installed();
            Label where = Place(new Label(), 0, 0, 512, 60, "ClipBowl will be removed from " + o.Directory + ", with its shortcuts and its start at sign in.");
            CheckBox removeData = Place(new CheckBox(), 0, 70, 512, 24, "Also delete my settings, clip history and add-ons");
            ShowPage("Uninstall ClipBowl", "Uninstall", "Cancel", delegate
            {
                o.RemoveData = removeData.Checked;
                Run("Removing ClipBowl", delegate(InstallEngine engine) { engine.Uninstall(o); }, delegate(string problems)
                {
                    // The engine deletes this uninstaller and its folder about two seconds after
                    // it ends, which works only once this process has gone: close at once unless
                    // there is something to read.
                    if (problems.Length == 0) { Close(); return; }
                    ShowPage("ClipBowl was removed", "Close", null, delegate { Close(); },
                        Place(new Label(), 0, 0, 512, 200, "Your saved game clips in Videos were left alone." + Environment.NewLine + problems));
                });
            }, where, removeData);
        }

        // --- progress ------------------------------------------------------------------

        /// <summary>Shows the progress page and runs the work on a background thread. When
        /// it ends, the finish page gets the problems the engine logged (its indented lines);
        /// a failure shows its message on a page of its own.</summary>
        private void Run(string title, Action<InstallEngine> work, Action<string> finished)
        {
            Label step = Place(new Label(), 0, 60, 512, 24, string.Empty);
            ProgressStrip strip = Place(new ProgressStrip(), 0, 90, 512, 14, string.Empty);
            strip.BackColor = Theme.Background;
            ShowPage(title, null, null, null, step, strip);
            _busy = true;

            InstallEngine engine = new InstallEngine();
            engine.Progress += delegate(string message, int percent)
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    step.Text = message;
                    strip.Value = percent;
                });
            };
            Thread worker = new Thread(delegate()
            {
                Exception error = null;
                try { work(engine); }
                catch (Exception e) { error = e; }
                BeginInvoke((MethodInvoker)delegate
                {
                    _busy = false;
                    if (error != null)
                    {
                        Label text = Place(new Label(), 0, 0, 512, 200, error.Message);
                        text.ForeColor = Theme.Warning;
                        ShowPage("Setup could not finish", "Close", null, delegate { Close(); }, text);
                    }
                    else finished(string.Join(Environment.NewLine, engine.Log.FindAll(delegate(string line) { return line.StartsWith("  "); }).ToArray()));
                });
            });
            worker.IsBackground = true;
            worker.Start();
        }
    }
}
