/*
 * Supplies the window's shared fonts, its palette and the helpers that apply them to forms,
 * buttons, text boxes and owner-painted panels. Each colour property asks Pick, which checks the
 * high-contrast setting on every read, so a colour follows the setting in force at that moment.
 * Apply, Primary, Outline and PaintDisabledButton do nothing in high contrast, which leaves the
 * system's own look in place. The Paint helpers are meant to be called from Paint handlers and
 * draw straight into the handler's Graphics.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TortaNor
{
    /// <summary>
    /// Fonts and colours of the window: the dark palette of the HTML report's stylesheet
    /// (Report.ToHtml). With the system's high-contrast setting every colour is a system colour,
    /// so the system colours stay.
    /// </summary>
    internal static class Theme
    {
        /// <summary>
        /// Created once and held for the life of the process; callers share these instances and
        /// should not dispose them.
        /// </summary>
        public static readonly Font Body = new Font("Segoe UI", 9.75f);
        public static readonly Font Heading = new Font("Segoe UI Semibold", 18f, FontStyle.Bold);
        public static readonly Font Subhead = new Font("Segoe UI", 9.75f);
        public static readonly Font KpiValue = new Font("Segoe UI Semibold", 14f, FontStyle.Bold);
        public static readonly Font KpiLabel = new Font("Segoe UI", 8.25f);
        public static readonly Font Section = new Font("Segoe UI Semibold", 9.75f, FontStyle.Bold);

        public static bool HighContrast { get { return SystemInformation.HighContrast; } }

        static Color Pick(string hex, Color system) { return HighContrast ? system : ColorTranslator.FromHtml(hex); }

        /// <summary>
        /// Private because only the form and the text of a Primary button use it.
        /// </summary>
        static Color Background { get { return Pick("#050d1f", SystemColors.Control); } }
        public static Color Surface { get { return Pick("#091428", SystemColors.Window); } }
        public static Color Surface2 { get { return Pick("#0d1e3a", SystemColors.Window); } }
        public static Color Surface3 { get { return Pick("#12294f", SystemColors.Highlight); } }
        public static Color Border { get { return Pick("#07374f", SystemColors.WindowFrame); } }
        public static Color BorderStrong { get { return Pick("#065773", SystemColors.WindowFrame); } }
        public static Color FocusRing { get { return Pick("#00d4ff", SystemColors.Highlight); } }
        public static Color Accent { get { return Pick("#00d4ff", SystemColors.Highlight); } }
        public static Color Text { get { return Pick("#f0f4ff", SystemColors.WindowText); } }
        public static Color Muted { get { return Pick("#8899bb", SystemColors.GrayText); } }
        public static Color Gold { get { return Pick("#f0c040", SystemColors.WindowText); } }
        public static Color Success { get { return Pick("#4cd98a", SystemColors.WindowText); } }
        public static Color Warning { get { return Pick("#ffa94d", SystemColors.WindowText); } }
        public static Color Danger { get { return Pick("#ff6b7a", SystemColors.WindowText); } }

        /// <summary>
        /// Dark form with light text, which labels, check boxes and buttons take over unless they have
        /// colours of their own; lists, trees and text boxes keep their own colours, so they are set too.
        /// </summary>
        public static void Apply(Form form)
        {
            // In high contrast the form keeps its system colours, so nothing below it is touched
            // either.
            if (HighContrast) return;
            form.BackColor = Background;
            form.ForeColor = Text;
            Apply(form.Controls);
        }

        /// <summary>
        /// Walks depth first, so controls inside panels and group boxes are reached too.
        /// </summary>
        static void Apply(Control.ControlCollection controls)
        {
            foreach (Control c in controls)
            {
                // TextBoxBase covers both TextBox and RichTextBox; other controls keep the ambient
                // colours they take over from their parent.
                if (c is TextBoxBase || c is ListView || c is TreeView)
                {
                    c.BackColor = Surface2;
                    c.ForeColor = Text;
                }
                Apply(c.Controls);
            }
        }

        public static void PaintGradientBackground(Control c, PaintEventArgs e)
        {
            Rectangle r = c.ClientRectangle;
            // The gradient brush cannot be built on an empty rectangle, which a minimised window
            // can have. The 85 degree angle runs the gradient almost straight down.
            if (HighContrast || r.Width <= 0 || r.Height <= 0) return;
            using (LinearGradientBrush b = new LinearGradientBrush(r, ColorTranslator.FromHtml("#0d1e3a"), ColorTranslator.FromHtml("#02080f"), 85f))
                e.Graphics.FillRectangle(b, r);
        }

        /// <summary>A card with a border and an accent stripe on its left edge.</summary>
        public static void PaintStatusCard(Control c, PaintEventArgs e, Color fill, Color accent)
        {
            // One pixel is taken off each side because DrawRectangle draws its right and bottom
            // edges on those coordinates; a 200×80 panel gives a 199×79 rectangle whose border
            // stays visible.
            Rectangle r = new Rectangle(0, 0, c.ClientSize.Width - 1, c.ClientSize.Height - 1);
            if (r.Width <= 0 || r.Height <= 0) return;
            using (SolidBrush b = new SolidBrush(fill)) e.Graphics.FillRectangle(b, r);
            // Height + 1 makes the 4-pixel stripe cover the full client height.
            using (SolidBrush b = new SolidBrush(accent)) e.Graphics.FillRectangle(b, 0, 0, 4, r.Height + 1);
            using (Pen p = new Pen(Border)) e.Graphics.DrawRectangle(p, r);
        }

        /// <summary>Sets the status line and colours it by its first word.</summary>
        public static void SetStatus(Label status, string text)
        {
            status.Text = text;
            // The prefixes are checked in order, and any other text, such as a progress message,
            // turns Muted.
            if (text.StartsWith("Erfolg:")) status.ForeColor = Success;
            else if (text.StartsWith("Fehler:")) status.ForeColor = Danger;
            else if (text.StartsWith("Teilweise:")) status.ForeColor = Warning;
            else status.ForeColor = Muted;
        }

        public static void Primary(Button b)
        {
            // Accent fill with dark text, so the accent button stands out from the Outline ones.
            Flat(b, Accent, Background, Accent);
        }

        public static void Outline(Button b)
        {
            Flat(b, Surface, Text, BorderStrong);
        }

        static void Flat(Button b, Color back, Color fore, Color border)
        {
            if (HighContrast) return;
            b.FlatStyle = FlatStyle.Flat;
            // Without this the visual style paints its own background and BackColor is ignored.
            b.UseVisualStyleBackColor = false;
            b.BackColor = back;
            b.ForeColor = fore;
            b.FlatAppearance.BorderColor = border;
        }

        /// <summary>Makes the report preview read-only, monospace and dark.</summary>
        public static void DarkReadonly(TextBox t)
        {
            t.ReadOnly = true;
            Font mono = new Font("Consolas", 9.75f);
            // If Consolas is missing the font is replaced by another one whose Name differs, so
            // the generic monospace family is used instead.
            t.Font = mono.Name == "Consolas" ? mono : new Font(FontFamily.GenericMonospace, 9.75f);
            t.BackColor = Surface2;
            t.ForeColor = Text;
        }

        /// <summary>Paint handler: a disabled button is drawn muted on the dark surface, where the
        /// system's grey text would be hard to read.</summary>
        public static void PaintDisabledButton(object sender, PaintEventArgs e)
        {
            Button b = (Button)sender;
            // Enabled buttons keep the normal painting; this handler paints over it only when the
            // button is disabled.
            if (b.Enabled || HighContrast) return;
            Rectangle r = new Rectangle(0, 0, b.Width - 1, b.Height - 1);
            using (SolidBrush back = new SolidBrush(Surface)) e.Graphics.FillRectangle(back, b.ClientRectangle);
            using (Pen p = new Pen(Border)) e.Graphics.DrawRectangle(p, r);
            Size text = TextRenderer.MeasureText(e.Graphics, b.Text, b.Font);
            int imageWidth = b.Image != null ? b.Image.Width + 4 : 0;
            // The image and text are centred as one group. For example, a 120-pixel button with
            // 60-pixel text and a 16-pixel image gives imageWidth 20 and x (120 − 60 − 20) / 2 =
            // 20, so the image starts at 20 and the text at 40.
            int x = (b.Width - text.Width - imageWidth) / 2;
            if (b.Image != null) e.Graphics.DrawImage(b.Image, x, (b.Height - b.Image.Height) / 2);
            TextRenderer.DrawText(e.Graphics, b.Text, b.Font, new Point(x + imageWidth, (b.Height - text.Height) / 2), Muted);
        }
    }
}
