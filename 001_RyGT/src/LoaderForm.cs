using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RyGT
{
    // The loader's window: the saved folders over the game's picture, and Launch, which turns the
    // game's eboot.bin into a plain ELF, prepares game.exe and starts it with the settings.
    internal class LoaderForm : Form
    {
        /// <summary>
        /// The settings file and game.exe are looked for beside the loader's own assembly, not in
        /// the working folder, so starting it from elsewhere finds the same files.
        /// </summary>
        private static readonly string Home = Path.GetDirectoryName(typeof(LoaderForm).Assembly.Location);
        private readonly string settingsPath = Path.Combine(Home, "RyGT.ini");
        private readonly Settings settings;
        private readonly TextBox game, update, modules, fonts;
        private readonly Image backdrop;

        public LoaderForm()
        {
            settings = new Settings(settingsPath);
            Text = "RyGT";
            ClientSize = new Size(640, 360);

            GlassPanel panel = new GlassPanel { ColumnCount = 3, Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(12) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Label heading = new Label { Text = "RyGT", Tag = "heading", ForeColor = Dark.Heading, BackColor = Color.Transparent, AutoSize = true,
                Font = new Font(Font.FontFamily, 14f, FontStyle.Bold), Margin = new Padding(3, 0, 3, 8) };
            panel.Controls.Add(heading, 0, 0);
            panel.SetColumnSpan(heading, 3);
            game = Row(panel, 1, "Game", settings.Game);
            update = Row(panel, 2, "Update", settings.Update);
            modules = Row(panel, 3, "Modules", settings.Modules);
            fonts = Row(panel, 4, "Fonts", settings.Fonts);
            Button launch = new Button { Text = "Launch", Tag = "accent", AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(3, 8, 3, 0) };
            launch.Click += delegate { Launch(); };
            panel.Controls.Add(launch, 2, 5);
            Controls.Add(panel);

            string picture = Path.Combine(settings.Game, "sce_sys", "pic1.png");
            // Path.Combine with an empty game folder gives a relative path, which would look for
            // the picture in the working folder; the empty check keeps that from happening.
            if (settings.Game != "" && File.Exists(picture))
                backdrop = Image.FromFile(picture);
            // Called last, once the panel and every row have been added.
            Dark.Apply(this);
        }

        // A label, the folder's box and a button that browses for it.
        private TextBox Row(TableLayoutPanel panel, int row, string name, string folder)
        {
            TextBox box = new TextBox { Text = folder, Dock = DockStyle.Fill };
            Button browse = new Button { Text = "...", AutoSize = true };
            browse.Click += delegate
            {
                // The dialog opens at whatever is typed in the box.
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = box.Text })
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        box.Text = dialog.SelectedPath;
            };
            panel.Controls.Add(new Label { Text = name, AutoSize = true, Anchor = AnchorStyles.Left, BackColor = Color.Transparent }, 0, row);
            panel.Controls.Add(box, 1, row);
            panel.Controls.Add(browse, 2, row);
            return box;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The title bar needs a window handle, and this runs again whenever the handle is
            // recreated.
            Dark.TitleBar(this);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Without a picture the default background is painted.
            if (!PaintBackdrop(this, e.Graphics))
                base.OnPaintBackground(e);
        }

        // Draws the part of the picture, stretched over the client area, that lies behind control.
        // Returns false when there is no picture.
        public bool PaintBackdrop(Control control, Graphics g)
        {
            if (backdrop == null)
                return false;
            Point at = Point.Empty;
            // Sums each control's offset up to the form. For example, a button at (5, 4) in a
            // panel at (0, 300) ends at (5, 304), so the picture is drawn from (-5, -304) and
            // lines up with the form's. A control not on this form stops at its top parent.
            for (Control walker = control; walker != null && walker != this; walker = walker.Parent)
                at.Offset(walker.Left, walker.Top);
            // Stretched to the client area rather than drawn at the picture's own size.
            g.DrawImage(backdrop, new Rectangle(-at.X, -at.Y, ClientSize.Width, ClientSize.Height));
            return true;
        }

        private void Launch()
        {
            try
            {
                // The folders are saved before any check, so they are kept even when the launch
                // then fails.
                settings.Game = game.Text.Trim();
                settings.Update = update.Text.Trim();
                settings.Modules = modules.Text.Trim();
                settings.Fonts = fonts.Text.Trim();
                settings.Save();
                if (settings.Game == "")
                    throw new Exception("Choose the game folder first.");

                // The game runs the update's eboot.bin when it has one.
                string eboot = Path.Combine(settings.Update, "eboot.bin");
                // The empty check is needed because Path.Combine("", "eboot.bin") would name a
                // file in the working folder.
                if (settings.Update == "" || !File.Exists(eboot))
                    eboot = Path.Combine(settings.Game, "eboot.bin");
                if (!File.Exists(eboot))
                    throw new Exception("There is no eboot.bin in " + settings.Game + ".");
                byte[] data = File.ReadAllBytes(eboot);
                // The converted ELF overwrites the SELF in place, so a later launch finds an ELF
                // and leaves it as it is.
                if (!Self.IsElf(data))
                    File.WriteAllBytes(eboot, Self.RelroToLoad(Self.ToElf(data, eboot)));

                string exe = Path.Combine(Home, "game.exe");
                if (!File.Exists(exe))
                    throw new Exception("game.exe is missing beside RyGT.exe.");
                // Prepare runs only once; preparing twice gives the same file.
                if (!GameExe.IsPrepared(exe))
                    GameExe.Prepare(exe);
                // The quotes keep a settings path with spaces as one argument.
                Process.Start(new ProcessStartInfo(exe, "\"" + settingsPath + "\"") { UseShellExecute = false });
                // The loader closes only after the game has started.
                Close();
            }
            catch (Exception error)
            {
                // Any failure, including a file error, is shown, and the window stays open to try
                // again.
                MessageBox.Show(this, error.Message, "RyGT", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
