using System;
using System.Drawing;
using System.Windows.Forms;

namespace RyGT
{
    // Dark palette and control theming for the loader, plus the native hooks that
    // darken the title bar and the standard scrollbars.
    internal static class Dark
    {
        public static readonly Color Back = Color.FromArgb(30, 30, 30);
        public static readonly Color Field = Color.FromArgb(45, 45, 48);
        public static readonly Color Button = Color.FromArgb(58, 58, 61);
        public static readonly Color ButtonHover = Color.FromArgb(75, 75, 80);
        public static readonly Color Accent = Color.FromArgb(178, 24, 36);
        public static readonly Color AccentHover = Color.FromArgb(206, 40, 52);
        public static readonly Color Heading = Color.FromArgb(240, 96, 96);
        public static readonly Color Border = Color.FromArgb(70, 70, 74);
        public static readonly Color Text = Color.FromArgb(230, 230, 230);
        public static readonly Color DimText = Color.FromArgb(150, 150, 150);

        // Restyles an existing control tree; call it once the form is fully built.
        // Buttons tagged "accent" get the red fill, every other button stays neutral.
        public static void Apply(Control control)
        {
            // Only opaque colours are replaced, so controls already set to Transparent, such as
            // DarkCheckBox and GlassPanel, keep letting the backdrop through.
            if (control.BackColor.A == 255)
                control.BackColor = Back;
            // Controls tagged "heading" keep whatever fore colour they were given.
            if (control.Tag as string != "heading")
                control.ForeColor = Text;

            Button button = control as Button;
            if (button != null)
            {
                bool accent = button.Tag as string == "accent";
                button.FlatStyle = FlatStyle.Flat;
                // Accent buttons keep their fill when pressed, while neutral ones drop to the
                // border colour.
                button.BackColor = accent ? Accent : Button;
                button.FlatAppearance.BorderColor = accent ? Accent : Border;
                button.FlatAppearance.MouseOverBackColor = accent ? AccentHover : ButtonHover;
                button.FlatAppearance.MouseDownBackColor = accent ? Accent : Border;
                button.Padding = new Padding(10, 2, 10, 2);
            }

            TextBox box = control as TextBox;
            if (box != null)
            {
                box.BackColor = Field;
                box.BorderStyle = BorderStyle.FixedSingle;
                // The slim scrollbar only attaches once the native window exists.
                box.HandleCreated += delegate { Native.SetWindowTheme(box.Handle, "DarkMode_Explorer", null); };
            }

            CheckBox check = control as CheckBox;
            // DarkCheckBox paints itself, so it keeps its own FlatStyle.
            if (check != null && !(check is DarkCheckBox))
                check.FlatStyle = FlatStyle.Flat;

            ComboBox combo = control as ComboBox;
            if (combo != null)
                combo.BackColor = Field;

            // Recurses into every child, so a single call on the form covers nested panels.
            foreach (Control child in control.Controls)
                Apply(child);
        }

        // DWMWA_USE_IMMERSIVE_DARK_MODE, honoured by Windows 10 1809+ and Windows 11.
        public static void TitleBar(Form form)
        {
            int on = 1;
            // The value is a 4-byte BOOL. A non-zero HRESULT means attribute 20 was refused, so
            // attribute 19, used by earlier Windows 10 builds, is tried instead.
            if (Native.DwmSetWindowAttribute(form.Handle, 20, ref on, 4) != 0)
                Native.DwmSetWindowAttribute(form.Handle, 19, ref on, 4);
        }
    }

    // The .NET checkbox draws a themed light box even in owner-draw mode, so this
    // one paints itself throughout.
    internal class DarkCheckBox : CheckBox
    {
        public DarkCheckBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size text = TextRenderer.MeasureText(Text, Font);
            // The 24 extra pixels cover the box at x=1 (14 wide) and the 7-pixel gap before the
            // text, with 2 to spare. The height is at least 16 so the box fits. For example, text
            // measuring 60x15 gives 84x18.
            return new Size(text.Width + 24, Math.Max(text.Height, 16) + 2);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            PaintBehind(this, e.Graphics);
        }

        // Shared by every control that draws its own pixels, so the form's backdrop
        // shows through transparent ancestors too.
        public static void PaintBehind(Control control, Graphics g)
        {
            LoaderForm owner = control.FindForm() as LoaderForm;
            // When PaintBackdrop reports that it drew nothing, or the form is not a LoaderForm, a
            // solid Back fill is used.
            if (owner == null || !owner.PaintBackdrop(control, g))
                using (SolidBrush back = new SolidBrush(Dark.Back))
                    g.FillRectangle(back, control.ClientRectangle);

            // The nearest GlassPanel's tint is laid over it too, matching what that
            // panel paints behind itself.
            for (Control walker = control.Parent; walker != null; walker = walker.Parent)
            {
                GlassPanel panel = walker as GlassPanel;
                if (panel == null)
                    continue;
                using (SolidBrush tint = new SolidBrush(panel.Overlay))
                    g.FillRectangle(tint, control.ClientRectangle);
                // Only the nearest GlassPanel's tint is applied. Stacking several tints would come
                // out darker than any panel paints itself.
                break;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            OnPaintBackground(e);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            int box = 14;
            // The box is centred vertically. For example, a Height of 18 puts its top at 2.
            Rectangle mark = new Rectangle(1, (Height - box) / 2, box, box);
            // Hover is read from the cursor at paint time, which is why the enter and leave
            // overrides below force a repaint.
            bool hover = ClientRectangle.Contains(PointToClient(Cursor.Position));

            using (SolidBrush fill = new SolidBrush(!Enabled ? Color.FromArgb(40, 40, 42) :
                Checked ? Dark.Accent : Color.FromArgb(32, 32, 34)))
                g.FillRectangle(fill, mark);
            using (Pen border = new Pen(!Enabled ? Color.FromArgb(70, 70, 72) :
                Checked ? Dark.AccentHover : hover ? Color.FromArgb(150, 150, 155) : Color.FromArgb(105, 105, 110)))
                g.DrawRectangle(border, mark);

            if (Checked)
            {
                using (Pen tick = new Pen(Enabled ? Color.White : Color.FromArgb(150, 150, 150), 2f))
                    g.DrawLines(tick, new PointF[] {
                        new PointF(mark.Left + 3f, mark.Top + 7.5f),
                        new PointF(mark.Left + 6f, mark.Top + 10.5f),
                        new PointF(mark.Left + 11f, mark.Top + 4f) });
            }

            // NoPrefix draws '&' literally instead of treating it as a mnemonic underline.
            TextRenderer.DrawText(g, Text, Font,
                new Point(mark.Right + 7, (Height - TextRenderer.MeasureText(Text, Font).Height) / 2),
                Enabled ? ForeColor : Dark.DimText, TextFormatFlags.NoPrefix);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Invalidate(); }
    }

    // Dims whatever is behind it by a translucent tint, so the controls above it read
    // as floating over a paused backdrop.
    internal class GlassPanel : TableLayoutPanel
    {
        // Kept fairly light: the controls above it are dark themselves.
        public Color Overlay = Color.FromArgb(150, 12, 12, 14);

        public GlassPanel()
        {
            // ResizeRedraw is needed because the tint covers the whole client area.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Same sequence as PaintBehind, so children drawing through PaintBehind line up with
            // the panel around them.
            LoaderForm owner = FindForm() as LoaderForm;
            if (owner == null || !owner.PaintBackdrop(this, e.Graphics))
                using (SolidBrush back = new SolidBrush(Dark.Back))
                    e.Graphics.FillRectangle(back, ClientRectangle);

            using (SolidBrush tint = new SolidBrush(Overlay))
                e.Graphics.FillRectangle(tint, ClientRectangle);
        }
    }
}
