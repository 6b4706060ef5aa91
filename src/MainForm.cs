/*
 * Builds the main window of a read-only inventory tool: it collects this machine's hardware,
 * installed programs and user folder sizes, scores how ready they are, and exports a report.
 * RunCheck starts Collector.Collect on a worker thread and brings the result back to the UI thread
 * with BeginInvoke. There it fills the hardware tree, the program list and the preview, then
 * StartFolders measures folders in a second background step. Only when that second step ends is
 * collecting cleared and are the report buttons enabled. The UI thread alone reads and writes
 * snap, hasSnapshot and collecting, while the volatile closing flag is also read by the worker
 * continuations. The dashboard, lists and report text are all rebuilt from snap and alt whenever
 * something changes, and Save and CopyReport are gated by ReportReady plus a confirmation when
 * private data is shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TortaNor
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor and passed to every count, row and report call. RunCheck
        /// never reloads it, so changes to the list file are picked up only when a new window is
        /// built.
        /// </summary>
        AltList alt;
        /// <summary>
        /// Starts as an empty instance so Score and Report.Counts have something to read before the
        /// first check. RunCheck replaces it with a fresh one at the start of every run.
        /// </summary>
        Snapshot snap = new Snapshot();
        /// <summary>
        /// Set by FormClosing on the UI thread and read by the background continuations and the
        /// folder stop callback, hence volatile. Once it is true, no further result is posted to
        /// the form.
        /// </summary>
        volatile bool closing = false;
        /// <summary>
        /// collecting covers both phases of a check, from RunCheck until folder measurement ends.
        /// hasSnapshot turns true as soon as hardware and programs arrive, so both are true while
        /// folders are still being measured.
        /// </summary>
        bool collecting = false, hasSnapshot = false;

        /// <summary>
        /// Shown only in high-contrast mode. Otherwise BuildSections moves the page contents into
        /// panels and this control is never added to the form.
        /// </summary>
        readonly TabControl tabs = new TabControl();
        readonly TreeView hw = new TreeView();
        readonly ListView prog = new ListView(), data = new ListView();
        readonly TextBox filter = new TextBox(), preview = new TextBox();
        readonly Label progInfo = new Label(), dataInfo = new Label(), status = new Label();
        readonly CheckBox sens = new CheckBox(), reviewOnly = new CheckBox();
        readonly Button btnHtml = new Button(), btnTxt = new Button(), btnCopy = new Button(), btnRefresh = new Button();
        /// <summary>
        /// Custom-painted by PaintScore; the filled width is the score as a share of the bar's
        /// width.
        /// </summary>
        readonly Panel scoreBar = new Panel();
        /// <summary>
        /// The three chips show program counts by category next to the score; UpdateDashboard sets
        /// their text and colour.
        /// </summary>
        readonly Label lblScore = new Label(), chipOk = new Label(), chipWarn = new Label(), chipBlock = new Label();
        readonly Label brandTitle = new Label(), brandSub = new Label();

        public MainForm()
        {
            Text = "Umstiegs-Check " + App.Version;
            Font = Theme.Body;
            AutoScaleMode = AutoScaleMode.Font;
            MinimumSize = new Size(880, 560);
            this.Size = new Size(1120, 740);
            this.StartPosition = FormStartPosition.CenterScreen;
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // KeyPreview lets the form see keys before the focused control does, so the shortcuts
            // below also work inside the lists and text boxes.
            this.KeyPreview = true;
            // Escape closes the window, F5 starts a check (RunCheck ignores it while one is
            // running), and Ctrl+S saves HTML through the same gate and confirmation as the
            // button.
            this.KeyDown += delegate (object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Escape) { this.Close(); e.Handled = true; }
                else if (e.KeyCode == Keys.F5) { RunCheck(); e.Handled = true; e.SuppressKeyPress = true; }
                else if (e.Control && e.KeyCode == Keys.S) { Save("html"); e.Handled = true; }
            };
            string warn;
            // warn carries a message from loading the list, or null when there is nothing to say;
            // it is shown only after the window is visible, in the Shown handler.
            alt = App.LoadAlternatives(out warn);

            TableLayoutPanel root = new TableLayoutPanel();
            // Four rows: header, dashboard, working area and footer. Only the third row is
            // percent-sized, so it alone absorbs resizing while the others keep fixed pixel
            // heights.
            root.Dock = DockStyle.Fill; root.ColumnCount = 1; root.RowCount = 4;
            root.Padding = new Padding(20, 12, 20, 8);
            root.Paint += delegate (object s, PaintEventArgs e) { Theme.PaintGradientBackground(root, e); };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 108));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

            Panel header = new Panel();
            header.Dock = DockStyle.Fill; header.BackColor = Color.Transparent;
            header.Margin = new Padding(0, 0, 0, 8);
            header.Paint += delegate (object s, PaintEventArgs e) {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Draws a 14-pixel accent dot at the left edge; the title starts at x 26 to clear
                // it.
                using (SolidBrush b = new SolidBrush(Theme.Accent)) e.Graphics.FillEllipse(b, 0, 14, 14, 14);
                using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 0, header.Height - 1, header.Width, header.Height - 1);
            };
            brandTitle.Text = "Umstiegs-Check";
            brandTitle.Font = Theme.Heading;
            brandTitle.ForeColor = Theme.Text;
            brandTitle.AutoSize = true;
            brandTitle.Location = new Point(26, 2);
            brandTitle.BackColor = Color.Transparent;
            brandSub.Text = "Hardware und Programme lesend prüfen · lokal, ohne Konto · vor dem Linux-Umstieg";
            brandSub.Font = Theme.Subhead;
            brandSub.ForeColor = Theme.Muted;
            brandSub.AutoSize = true;
            brandSub.Location = new Point(28, 36);
            brandSub.BackColor = Color.Transparent;
            BrandTypography.StyleTitle(brandTitle);
            header.Controls.Add(brandTitle);
            header.Controls.Add(brandSub);
            root.Controls.Add(header, 0, 0);

            Panel dash = new Panel();
            dash.Dock = DockStyle.Fill; dash.Padding = new Padding(0, 4, 0, 6);
            dash.BackColor = Color.Transparent;
            dash.Paint += delegate (object s, PaintEventArgs e) { Theme.PaintStatusCard(dash, e, Theme.Surface, Theme.Accent); };

            // The dashboard stacks the score text, the bar and the chips from top to bottom.
            lblScore.Dock = DockStyle.Top; lblScore.Height = 36;
            lblScore.Padding = new Padding(14, 6, 0, 0);
            lblScore.Text = "Bereitschaft: –"; lblScore.Font = Theme.KpiValue;
            lblScore.BackColor = Color.Transparent;
            scoreBar.Dock = DockStyle.Top; scoreBar.Height = 12;
            scoreBar.Margin = new Padding(14, 2, 14, 2);
            scoreBar.Paint += this.PaintScore;
            FlowLayoutPanel chips = new FlowLayoutPanel();
            chips.Dock = DockStyle.Fill; chips.WrapContents = false;
            chips.Padding = new Padding(14, 6, 0, 0);
            chips.BackColor = Color.Transparent;
            StyleChip(chipOk); StyleChip(chipWarn); StyleChip(chipBlock);
            chips.Controls.AddRange(new Control[] { chipOk, chipWarn, chipBlock });
            // Docking takes controls from the last added to the first, so lblScore (added last)
            // takes the top edge, scoreBar sits under it and chips fill what is left. Changing the
            // add order changes the stacking.
            dash.Controls.Add(chips);
            dash.Controls.Add(scoreBar);
            dash.Controls.Add(lblScore);

            root.Controls.Add(dash, 0, 1);

            tabs.Dock = DockStyle.Fill;
            tabs.AccessibleName = "Bereiche";
            tabs.SizeMode = TabSizeMode.Fixed;
            tabs.ItemSize = new Size(140, 32);

            TabPage hardwarePage = new TabPage("Hardware"); TabPage programsPage = new TabPage("Programme");
            TabPage dataPage = new TabPage("Daten"); TabPage reportPage = new TabPage("Bericht");
            TabPage[] pages = new TabPage[] { hardwarePage, programsPage, dataPage, reportPage };

            hw.Dock = DockStyle.Fill;
            hw.BackColor = Theme.Surface2; hw.ForeColor = Theme.Text;
            hw.ShowLines = true; hw.HideSelection = false;
            hw.ShowNodeToolTips = true;
            hw.BorderStyle = BorderStyle.FixedSingle;
            hw.AccessibleName = "Erkannte Hardware";
            hardwarePage.Controls.Add(hw);

            Panel filterPanel = new Panel();
            filterPanel.Dock = DockStyle.Top; filterPanel.Height = 64;
            filterPanel.Padding = new Padding(6, 6, 6, 4);
            Label fl = new Label();
            fl.Text = "Filter:"; fl.AutoSize = true; fl.Left = 6; fl.Top = 10;
            fl.ForeColor = Theme.Muted; fl.BackColor = Color.Transparent;
            filter.Left = 56; filter.Top = 6; filter.Width = 280; filter.Height = 32;
            filter.AccessibleName = "Filter nach Programmname";
            // Every keystroke rebuilds the program list from all rows; the filter only affects
            // which rows are shown, never snap.
            filter.TextChanged += delegate (object s, EventArgs e) { FillPrograms(); };
            progInfo.AutoSize = true; progInfo.Left = 8; progInfo.Top = 35;
            reviewOnly.Text = "&Klärungsbedarf";
            reviewOnly.AutoSize = true; reviewOnly.Left = 350; reviewOnly.Top = 10;
            reviewOnly.AccessibleDescription = "Zeigt unbekannte, nicht verfügbare oder nur indirekt nutzbare Programme.";
            // The review checkbox combines with the text filter, so a row must pass both tests to
            // appear.
            reviewOnly.CheckedChanged += delegate (object s, EventArgs e) { FillPrograms(); };
            progInfo.ForeColor = Theme.Muted; progInfo.BackColor = Color.Transparent;
            filterPanel.Controls.AddRange(new Control[] { fl, filter, reviewOnly, progInfo });

            // The header names are split on ';' and paired by index with the widths, so both must
            // list the same number of columns.
            SetupList(prog, "Programm;Version;Einordnung;Alternativen;Hinweis", new int[] { 300, 90, 210, 300, 330 });
            prog.AccessibleName = "Installierte Programme";
            // prog is added before filterPanel, so the panel docks first at the top and the list
            // fills the space below it.
            programsPage.Controls.Add(prog); programsPage.Controls.Add(filterPanel);

            dataInfo.Dock = DockStyle.Top; dataInfo.Height = 30;
            dataInfo.Padding = new Padding(6, 8, 0, 0);
            dataInfo.ForeColor = Theme.Muted; dataInfo.BackColor = Color.Transparent;
            dataInfo.Text = "Größen werden berechnet, sobald die Hardware gelesen ist ...";
            // Stays empty until StartFolders finishes and FillFolders runs.
            SetupList(data, "Ordner;Größe;Dateien;Nur in der Cloud;Hinweis", new int[] { 140, 120, 90, 230, 400 });
            data.AccessibleName = "Ordnergrößen";
            dataPage.Controls.Add(data); dataPage.Controls.Add(dataInfo);

            Panel reportButtons = new Panel();
            reportButtons.Dock = DockStyle.Bottom; reportButtons.Height = 56;
            reportButtons.Padding = new Padding(6, 5, 6, 5);
            FlowLayoutPanel row = new FlowLayoutPanel();
            row.Dock = DockStyle.Fill; row.WrapContents = false;
            Setup(btnHtml, "HTML speichern …", delegate (object s, EventArgs e) { Save("html"); });
            Setup(btnTxt, "Text speichern …", delegate (object s, EventArgs e) { Save("txt"); });
            Setup(btnCopy, "Kopieren", delegate (object s, EventArgs e) { CopyReport(); });
            Setup(btnRefresh, "Erneut prüfen", delegate (object s, EventArgs e) { RunCheck(); });
            sens.Text = "Private Daten";
            sens.AccessibleDescription = "Namen und Seriennummern im Bericht anzeigen";
            sens.AutoSize = true;
            sens.Margin = new Padding(14, 8, 0, 0);
            // Toggling the checkbox rebuilds the preview at once. Save and CopyReport read the
            // checkbox again when they build their own text.
            sens.CheckedChanged += delegate (object s, EventArgs e) { RefreshReport(); };
            row.Controls.AddRange(new Control[] { btnHtml, btnTxt, btnCopy, btnRefresh, sens });
            reportButtons.Controls.Add(row);
            preview.Dock = DockStyle.Fill;
            preview.Multiline = true; preview.ScrollBars = ScrollBars.Both; preview.WordWrap = false;
            preview.AccessibleName = "Berichtsvorschau";
            reportPage.Controls.Add(preview); reportPage.Controls.Add(reportButtons);

            Panel statusBar = new Panel();
            statusBar.Dock = DockStyle.Fill;
            statusBar.BackColor = Color.Transparent;
            Button help = new Button();
            help.Text = "Hilfe"; help.AutoSize = true; help.Dock = DockStyle.Right;
            help.Click += delegate (object s, EventArgs e) {
                MessageBox.Show(this,
"Umstiegs-Check - Nutzung\r\n\r\n" +
"Das Programm liest nur lesend Hardware und installierte Programme dieses " +
"Rechners und zeigt, was beim Wechsel zu Linux zu beachten ist. Es installiert " +
"kein Linux, partitioniert nichts und verändert nichts.\r\n\r\n" +
"REITER\r\n" +
"- Hardware: Prozessor, Grafik, WLAN und Netzwerk, Drucker, Fingerabdruckleser, " +
"Audio, Startmodus (UEFI oder BIOS), Secure Boot und TPM. Die Hinweise sind " +
"allgemeine Hinweise, keine Treiberzusagen.\r\n" +
"- Programme: installierte Programme mit Einordnung (gibt es für Linux, " +
"Alternative, im Browser nutzbar, keine bekannte Alternative, nicht erfasst). " +
"Mit dem Filter nach Namen suchen.\r\n" +
"- Daten: Größe von Dokumente, Bilder, Videos, Musik, Downloads und Desktop. Es " +
"werden nur Dateigrößen gelesen. Das Berechnen kann bei großen Ordnern dauern; " +
"Dateien, die nur in der Cloud liegen, werden getrennt ausgewiesen.\r\n" +
"- Bericht: als HTML oder Text speichern oder kopieren. Namen und Seriennummern " +
"sind standardmäßig maskiert; 'Sensible Daten anzeigen' hebt das auf.\r\n\r\n" +
"ALTERNATIVENLISTE\r\n" +
"- Die Datei alternativen.txt gehört zum Paket (mit Datum \'Stand\'). Sie ist von " +
"Hand zusammengestellt, unverbindlich und ohne Gewähr. Liegt die Datei neben der " +
"Programmdatei, wird sie verwendet und kann ergänzt werden; sonst gilt die " +
"eingebaute Kopie.\r\n\r\n" +
"GRENZEN\r\n" +
"- Keine Aussage zur Treiberverfügbarkeit unter Linux; vorher mit einem Live-System " +
"vom USB-Stick testen.\r\n" +
"- Programme, die nicht in der Liste stehen, sind nicht automatisch ungeeignet. " +
"Store-Apps und portable Programme werden nicht erkannt.\r\n\r\n" +
"DATENSCHUTZ\r\n" +
"- Keine Netzwerkverbindung, keine Telemetrie. Berichte entstehen nur auf Ihre " +
"Anweisung und werden nicht gesendet.\r\n\r\n" +
"Lizenz: MIT. Keine Gewährleistung.\r\n" +
"Kontakt: https://hilfe.example/",
                    "Umstiegs-Check - Hilfe", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            status.Dock = DockStyle.Fill;
            status.Padding = new Padding(0, 6, 8, 0);
            status.ForeColor = Theme.Muted;
            status.BackColor = Color.Transparent;
            status.AccessibleName = "Prüfstatus";
            status.AccessibleRole = AccessibleRole.StatusBar;
            Theme.SetStatus(status, "Bereit: Hardware und Programme werden lokal geprüft.");
            statusBar.Controls.Add(status);
            // status fills the bar and help is added after it, so help docks at the right first
            // and the label takes the rest.
            statusBar.Controls.Add(help);
            statusBar.Dock = DockStyle.Bottom; statusBar.Height = 40;

            Panel tabArea = new Panel();
            tabArea.Dock = DockStyle.Fill;
            tabArea.Controls.Add(this.BuildSections(pages));
            // The status bar is added after the sections, so it docks at the bottom first and the
            // sections fill the space above it.
            tabArea.Controls.Add(statusBar);
            root.Controls.Add(tabArea, 0, 2);

            Label foot = new Label();
            foot.Text = "Umstiegs-Check " + App.Version + "  ·  RaldaZo-Ware  ·  nur lesend";
            foot.Dock = DockStyle.Fill; foot.ForeColor = Theme.Muted;
            foot.Font = Theme.KpiLabel;
            foot.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            foot.BackColor = Color.Transparent;
            root.Controls.Add(foot, 0, 3);
            ToolTip tip = new ToolTip();
            tip.SetToolTip(sens, "Namen und Seriennummern im Bericht anzeigen. Standardmäßig maskiert.");
            tip.SetToolTip(btnHtml, "Erzeugt einen HTML-Bericht zum Ansehen im Browser (ohne Netzwerkzugriff) mit den Linux-Alternativen.");
            tip.SetToolTip(btnTxt, "Speichert den Bericht als Textdatei (UTF-8), geeignet zum Archivieren oder Weitergeben.");
            tip.SetToolTip(btnCopy, "Kopiert den Textbericht in die Zwischenablage.");
            tip.SetToolTip(help, "Nutzungshinweise: was das Programm liest, was es nicht tut, und wie die Reiter zu verstehen sind.");

            Button escBtn = new Button();
            // The hidden button gives CancelButton a target, so Escape closes the form through the
            // dialog-key path as well. It is hidden by its size: an invisible button takes no click.
            escBtn.Size = Size.Empty; escBtn.TabStop = false;
            escBtn.Click += delegate (object s, EventArgs e) { Close(); };
            // CancelButton makes Escape click escBtn even when KeyPreview does not handle the key.
            this.CancelButton = escBtn;

            this.Controls.Add(root);
            this.Controls.Add(escBtn);

            // Only raises the flag. Background work already running is not awaited; its
            // continuations check the flag and stop posting to the form.
            FormClosing += delegate (object s, FormClosingEventArgs e) { closing = true; };

            Theme.Apply(this);
            Theme.Primary(btnHtml);
            Theme.Outline(btnTxt); Theme.Outline(btnCopy); Theme.Outline(btnRefresh);
            Theme.Outline(help);
            ActionIcons.Attach(btnRefresh, ActionGlyph.Refresh);
            ActionIcons.Attach(help, ActionGlyph.Help);
            Theme.DarkReadonly(preview);
            // These colours are set again after Theme.Apply(this), so the header and footer keep
            // these values whatever Apply assigned.
            brandTitle.ForeColor = Theme.Text;
            brandTitle.BackColor = Color.Transparent;
            brandSub.ForeColor = Theme.Muted;
            brandSub.BackColor = Color.Transparent;
            foot.ForeColor = Theme.Muted;
            // Hooks Theme.PaintDisabledButton into the Paint event of the four action buttons,
            // which are switched on and off as checks run.
            foreach (Button bb in new[] { btnHtml, btnTxt, btnCopy, btnRefresh })
                bb.Paint += Theme.PaintDisabledButton;
            // No check has run yet, so hasSnapshot is false: the dashboard shows placeholders, the
            // bar stays empty and the report buttons are off.
            this.UpdateDashboard();
            SetReportButtons(false);

            // Shown fires once the window first appears, so the warning box has a visible owner
            // and the first check starts without a click.
            Shown += delegate (object s, EventArgs e) {
                if (warn != null)
                    MessageBox.Show(this, warn, "Hinweis", MessageBoxButtons.OK, MessageBoxIcon.Information);
                RunCheck();
            };
            // Before any snapshot this only puts the placeholder text in the preview.
            RefreshReport();
            UpdateDashboard();
        }

        Control BuildSections(TabPage[] pages)
        {
            // In high-contrast mode the standard TabControl is returned with the pages added.
            // Otherwise the pages become plain panels switched by a row of toggle buttons.
            if (Theme.HighContrast)
            {
                tabs.TabPages.AddRange(pages);
                return tabs;
            }
            Panel host = new Panel();
            host.Dock = DockStyle.Fill;
            host.BackColor = Theme.Surface;
            Panel content = new Panel();
            content.Dock = DockStyle.Fill;
            content.Padding = new Padding(6);
            content.BackColor = Theme.Surface;
            FlowLayoutPanel nav = new FlowLayoutPanel();
            nav.Dock = DockStyle.Top;
            nav.Height = 44;
            nav.Padding = new Padding(6, 3, 0, 3);
            nav.BackColor = Theme.Surface;
            nav.AccessibleName = "Bereiche";
            // Each page becomes one hidden section plus one toggle button with the page's caption.
            foreach (TabPage page in pages)
            {
                page.UseVisualStyleBackColor = false;
                Panel section = new Panel();
                section.Dock = DockStyle.Fill;
                section.BackColor = Theme.Surface;
                section.Visible = false;
                section.AccessibleName = page.Text;
                while (page.Controls.Count > 0) section.Controls.Add(page.Controls[0]);
                content.Controls.Add(section);
                RadioButton nb = new RadioButton();
                nb.Text = page.Text; nb.Appearance = Appearance.Button;
                nb.AutoSize = true; nb.MinimumSize = new Size(116, 35);
                nb.TextAlign = ContentAlignment.MiddleCenter;
                nb.Margin = new Padding(0, 0, 6, 0);
                nb.FlatStyle = FlatStyle.Flat;
                nb.UseVisualStyleBackColor = false;
                nb.FlatAppearance.BorderColor = Theme.BorderStrong;
                nb.FlatAppearance.CheckedBackColor = Theme.Surface3;
                // Radio buttons in one container exclude each other, so checking one unchecks the
                // previous one. Both fire this handler, which hides the old section and shows and
                // raises the new one.
                nb.CheckedChanged += delegate (object sender, EventArgs args) {
                    section.Visible = nb.Checked;
                    nb.BackColor = nb.Checked ? Theme.Surface3 : Theme.Surface;
                    nb.FlatAppearance.BorderColor = nb.Checked ? Theme.FocusRing : Theme.BorderStrong;
                    if (nb.Checked) section.BringToFront();
                };
                nav.Controls.Add(nb);
                // The TabPage only supplied controls; once they have moved it is disposed and
                // never shown.
                page.Dispose();
            }
            host.Controls.Add(content);
            host.Controls.Add(nav);
            // Checking the first button once the nav has a handle makes the first section visible
            // at startup. This requires the pages array to be non-empty.
            nav.HandleCreated += delegate (object sender, EventArgs args) { ((RadioButton)nav.Controls[0]).Checked = true; };
            return host;
        }

        static void StyleChip(Label l)
        {
            l.AutoSize = true;
            l.Padding = new Padding(10, 4, 10, 4);
            l.Margin = new Padding(0, 0, 8, 0);
            l.BackColor = Theme.Surface2;
            l.Font = Theme.Section;
        }

        /// <summary>
        /// Readiness from 0 to 100. Programs counted as Sys are left out; Linux and Web count
        /// fully; Alt, Wine and Unknown count 0.45 each. Caps then apply for missing devices and
        /// for several blockers.
        /// </summary>
        int Score()
        {
            var c = Report.Counts(snap, alt);
            int sys = c[Status.Sys];
            // Clamped at zero so an odd count can never make the denominator negative.
            int countable = snap.Programs.Count - sys;
            if (countable < 0) countable = 0;
            int ready = c[Status.Linux] + c[Status.Web];
            int warn = c[Status.Alt] + c[Status.Wine] + c[Status.Unknown];
            int blocked = c[Status.Keine];
            int score;
            // With no countable programs the score is a neutral 50 rather than a division by zero.
            if (countable == 0)
                score = 50;
            else
                score = (int)Math.Round(100.0 * (ready + 0.45 * warn) / countable);
            // With no device list the score is capped at 55, which keeps it in the warning band.
            if (snap.Devices == null || snap.Devices.Count == 0)
                score = Math.Min(score, 55);
            // Three or more Keine programs cap it at 39, which is always below 40 and so always
            // drawn in the danger colour.
            if (blocked >= 3)
                score = Math.Min(score, 39);
            // The final clamp to 0..100 keeps the bar width and the colour bands in range.
            if (score < 0) score = 0;
            if (score > 100) score = 100;
            return score;
        }

        /// <summary>
        /// Bands: below 40 danger, 40 to 70 warning, above 70 success. For example, 70 is still
        /// warning and 71 is success.
        /// </summary>
        Color ScoreColor(int score)
        {
            if (score < 40) return Theme.Danger;
            if (score <= 70) return Theme.Warning;
            return Theme.Success;
        }

        void PaintScore(object sender, PaintEventArgs e)
        {
            // Without a snapshot the score is taken as 0, so only the background and the frame are
            // drawn.
            int s = hasSnapshot ? Score() : 0;
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Theme.Surface2);
            // Example: a bar 400 pixels wide with score 61 fills 244 pixels; the cast drops the
            // fraction.
            int w = (int)(scoreBar.ClientSize.Width * (s / 100.0));
            if (w > 0)
            {
                using (SolidBrush b = new SolidBrush(ScoreColor(s)))
                    g.FillRectangle(b, 0, 0, w, scoreBar.ClientSize.Height);
            }
            using (Pen p = new Pen(Theme.Border))
                g.DrawRectangle(p, 0, 0, scoreBar.ClientSize.Width - 1, scoreBar.ClientSize.Height - 1);
        }

        void UpdateDashboard()
        {
            // Score runs even without a snapshot, on whatever snap holds; the label then shows a
            // state message instead of the number.
            int s = Score();
            // The label has three states: the score once results exist, a running message while
            // collecting, and a no-result message otherwise.
            lblScore.Text = hasSnapshot ? "Bereitschaft: " + s.ToString() + " / 100" : collecting ? "Bereitschaft: Prüfung läuft …" : "Bereitschaft: kein Prüfergebnis";
            lblScore.ForeColor = Theme.HighContrast ? SystemColors.WindowText : Theme.Gold;
            // The chips use the same counts as Score, but the Prüfen chip leaves out Unknown,
            // which Score still weighs at 0.45.
            var c = Report.Counts(snap, alt);
            int good = c[Status.Linux] + c[Status.Web];
            int warn = c[Status.Alt] + c[Status.Wine];
            int block = c[Status.Keine];
            chipOk.Text = "Kompatibel  " + (hasSnapshot ? good.ToString() : "–");
            chipOk.ForeColor = Theme.HighContrast ? SystemColors.WindowText : Theme.Success;
            chipWarn.Text = "Prüfen  " + (hasSnapshot ? warn.ToString() : "–");
            chipWarn.ForeColor = Theme.HighContrast ? SystemColors.WindowText : Theme.Warning;
            chipBlock.Text = "Blocker  " + (hasSnapshot ? block.ToString() : "–");
            chipBlock.ForeColor = Theme.HighContrast ? SystemColors.WindowText : Theme.Danger;
            // Invalidate makes the bar repaint with the new score.
            scoreBar.Invalidate();
        }

        static void SetupList(ListView lv, string cols, int[] widths)
        {
            lv.Dock = DockStyle.Fill;
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.GridLines = false;
            lv.HideSelection = false;
            lv.ShowItemToolTips = true;
            lv.BorderStyle = BorderStyle.FixedSingle;
            string[] c = cols.Split(';');
            // A widths array shorter than the column list throws IndexOutOfRangeException here.
            for (int i = 0; i < c.Length; i++) lv.Columns.Add(c[i], widths[i]);
        }

        static void Setup(Button b, string text, EventHandler click)
        {
            b.Text = text; b.AutoSize = true; b.Margin = new Padding(0, 0, 8, 0);
            // The handler is added, not replaced, so calling this twice for one button would run
            // both handlers.
            b.Click += click;
        }

        void RunCheck()
        {
            // Re-entry guard: F5 and the refresh button both call this, and nothing restarts until
            // StartFolders clears the flag.
            if (collecting) return;
            collecting = true;
            btnRefresh.Enabled = false;
            hasSnapshot = false;
            SetReportButtons(false);
            // A fresh snapshot and emptied views keep results from the previous run from mixing
            // with the new one while it is collected.
            snap = new Snapshot();
            hw.Nodes.Clear(); prog.Items.Clear(); data.Items.Clear(); preview.Clear();
            dataInfo.Text = "Noch keine Ordnerdaten für diese Prüfung.";
            Theme.SetStatus(status, "Läuft: Hardware und Programme werden geprüft …");
            UpdateDashboard();
            // Collect runs on the thread pool. The continuation also runs off the UI thread, so it
            // checks closing and then posts all control work with BeginInvoke.
            Task.Run<Snapshot>(delegate { return Collector.Collect(); })
                .ContinueWith(delegate (Task<Snapshot> t) {
                if (closing) return;
                this.BeginInvoke((Action)delegate {
                    if (t.IsFaulted) {
                        // Reading Exception marks the fault as observed. hasSnapshot stays false,
                        // so the report buttons stay off and the preview keeps its placeholder.
                        var ignored = t.Exception;
                        Theme.SetStatus(status, "Fehler: Bestandsaufnahme nicht abgeschlossen. Mit F5 erneut prüfen.");
                        collecting = false;
                        btnRefresh.Enabled = true;
                        return;
                    }
                    snap = t.Result;
                    hasSnapshot = true;
                    // Hardware, programs and the preview are filled from the new snapshot before
                    // any folder data exists.
                    FillHardware(); FillPrograms(); RefreshReport();
                    Theme.SetStatus(status, "Läuft: Ordnergrößen werden lokal ermittelt.");
                    // collecting stays true here; only the continuation in StartFolders clears it
                    // and re-enables the buttons.
                    StartFolders();
                });
            });
        }

        void StartFolders()
        {
            dataInfo.Text = "Größen werden berechnet ...";
            // Folders are measured into a separate snapshot, so the worker never writes to snap
            // while the UI thread reads it. Only the two folder fields are copied over, on the UI
            // thread.
            var tmp = new Snapshot();
            Task.Run(delegate {
                // The first delegate posts each progress text to dataInfo unless the window is
                // closing; the second returns the closing flag to MeasureFolders.
                Collector.MeasureFolders(tmp,
                    delegate(string s) {
                        if (!closing) this.BeginInvoke(
                            (Action)delegate {
                                dataInfo.Text = s; });
                    },
                    delegate { return closing; });
            }).ContinueWith(delegate(Task t) {
                if (closing) return;
                this.BeginInvoke((Action)delegate {
                    // snap still belongs to the run that started this measurement, because the
                    // collecting guard blocks any new RunCheck until the code below clears it.
                    snap.Folders = tmp.Folders;
                    snap.FoldersDone = tmp.FoldersDone;
                    FillFolders();
                    RefreshReport();
                    if (t.IsFaulted) { var ignoredFolders = t.Exception; }
                    // The result counts as incomplete if the task faulted, the measurement did not
                    // set FoldersDone, or any folder carries error text. Partial results are still
                    // copied and shown.
                    bool incomplete = t.IsFaulted || !snap.FoldersDone || System.Linq.Enumerable.Any(snap.Folders, delegate(FolderSize x) { return !String.IsNullOrEmpty(x.Error); });
                    Theme.SetStatus(status, incomplete ? "Teilweise: Ordnerdaten sind unvollständig. Der Bericht weist darauf hin." : "Erfolg: Lokale Prüfung abgeschlossen. Es wurden keine Daten gesendet.");
                    // The report buttons open only now, after both phases, and only if the first
                    // phase produced a snapshot.
                    SetReportButtons(hasSnapshot);
                    collecting = false;
                    btnRefresh.Enabled = true;
                });
            });
        }

        void FillHardware()
        {
            hw.BeginUpdate();
            hw.Nodes.Clear();
            // Groups are keyed case-insensitively under the current culture, so categories
            // differing only in case share one node. Groups appear in the order they are first
            // seen.
            var groups = new Dictionary<string, TreeNode>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var d in snap.Devices)
            {
                TreeNode g;
                if (!groups.TryGetValue(d.Category, out g))
                {
                    g = new TreeNode(d.Category); g.ForeColor = Theme.Accent;
                    groups[d.Category] = g;
                    hw.Nodes.Add(g);
                }
                string hint = HwHints.For(d);
                // Detail is appended in parentheses only when it is not empty, for example Name
                // (Detail).
                var n = new TreeNode(d.Name + (d.Detail.Length > 0 ? " (" + d.Detail + ")" : ""));
                // A non-empty hint turns the device warning-coloured and adds a hint child node;
                // high contrast forces the system text colour instead.
                n.ForeColor = Theme.HighContrast ? SystemColors.WindowText : (hint.Length > 0 ? Theme.Warning : Theme.Text);
                n.ToolTipText = hint;
                if (d.HwId.Length > 0)
                    n.Nodes.Add(new TreeNode("Hardware-ID: " + d.HwId) { ForeColor = Theme.Muted });
                if (hint.Length > 0)
                    n.Nodes.Add(new TreeNode("Hinweis: " + hint) { ForeColor = Theme.Warning });
                g.Nodes.Add(n);
            }
            hw.ExpandAll();
            hw.EndUpdate();
            UpdateDashboard();
        }

        void FillPrograms()
        {
            prog.BeginUpdate();
            prog.Items.Clear();
            string f = filter.Text.Trim();
            // All rows are rebuilt on every call; the text and review filters are applied to them
            // afterwards.
            var all = Report.Rows(snap, alt, false);
            int shown = 0;
            foreach (var row in all)
            {
                // A case-insensitive substring match on the name; a filter that is empty after
                // trimming lets every row through.
                if (f.Length > 0 && row.P.Name.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) < 0)
                    continue;
                if (reviewOnly.Checked && !Report.NeedsReview(row.M.Status))
                    continue;
                var item = new ListViewItem(row.P.Name);
                item.SubItems.Add(row.P.Version);
                item.SubItems.Add(row.StatusLabel);
                item.SubItems.Add(row.M.Alternatives);
                item.SubItems.Add(row.M.Note);
                item.ToolTipText = row.StatusLabel +
                    (row.M.Note.Length > 0 ? "\r\n" + row.M.Note : "") +
                    (row.M.Alternatives.Length > 0 ? "\r\nAlternative: " + row.M.Alternatives : "");
                // The stripe is based on rows already added, not on the position in all rows, so a
                // filtered list still alternates evenly.
                item.BackColor = Theme.HighContrast ? SystemColors.Window : (prog.Items.Count % 2 == 0 ? Theme.Surface : Theme.Surface2);
                // Red for Keine, warning for Alt and Wine, success for Linux and Web; other
                // statuses keep the default colour.
                if (row.M.Status == Status.Keine) item.ForeColor = Theme.Danger;
                else if (row.M.Status == Status.Alt || row.M.Status == Status.Wine) item.ForeColor = Theme.Warning;
                else if (row.M.Status == Status.Linux || row.M.Status == Status.Web) item.ForeColor = Theme.Success;
                if (Theme.HighContrast) item.ForeColor = SystemColors.WindowText;
                prog.Items.Add(item);
                shown++;
            }
            prog.EndUpdate();
            // shown counts the rows that passed the filters, and all.Count counts every row from
            // Report.Rows.
            progInfo.Text = shown + " von " + all.Count + " Programmen (Systemkomponenten ausgeblendet). " +
                "Liste: Stand " + (alt.Date.Length > 0 ? alt.Date : "unbekannt") + ", " + alt.Source;
            UpdateDashboard();
        }

        void FillFolders()
        {
            data.BeginUpdate();
            data.Items.Clear();
            foreach (var f in snap.Folders)
            {
                var item = new ListViewItem(f.Label);
                item.SubItems.Add(Util.Bytes(f.Bytes));
                item.SubItems.Add(f.Files.ToString());
                // The cloud column stays empty when a folder has no cloud-only files.
                item.SubItems.Add(f.CloudFiles > 0 ? f.CloudFiles + " Dateien, " + Util.Bytes(f.CloudBytes) : "");
                item.SubItems.Add(f.Error);
                item.ToolTipText = f.Error;
                item.BackColor = Theme.HighContrast ? SystemColors.Window : (data.Items.Count % 2 == 0 ? Theme.Surface : Theme.Surface2);
                data.Items.Add(item);
            }
            data.EndUpdate();
            // The message depends on FoldersDone, which StartFolders copied from the measurement.
            dataInfo.Text = snap.FoldersDone ? "Es werden nur Dateigrößen gelesen, keine Inhalte." : "Berechnung nicht abgeschlossen.";
            UpdateDashboard();
        }

        void RefreshReport()
        {
            if (!hasSnapshot) { preview.Text = "Noch kein Bericht. Führen Sie zuerst eine Prüfung durch."; return; }
            // Line endings are normalised for the multiline TextBox, which breaks lines only on
            // CRLF. Example: "a\r\nb\nc" becomes "a\nb\nc" and then "a\r\nb\r\nc". Skipping the
            // first replace would turn each existing CRLF into CR CR LF.
            preview.Text = Report.ToText(snap, alt, sens.Checked).Replace("\r\n","\n").Replace("\n","\r\n");
        }

        void SetReportButtons(bool enabled)
        {
            btnHtml.Enabled = btnTxt.Enabled = btnCopy.Enabled = enabled;
        }

        bool ReportReady()
        {
            // While a check is running or without a result, the reason is written straight to
            // status.Text and the caller stops.
            if (collecting || !hasSnapshot) {
                status.Text = "Der Bericht ist noch nicht vollständig: bitte warten, bis die Prüfung beendet ist.";
                return false;
            }
            return true;
        }

        void Save(string fmt)
        {
            if (!ReportReady()) return;
            // When private data is shown, the user must confirm explicitly; the default button is
            // No, so pressing Enter cancels.
            if (sens.Checked && MessageBox.Show(this,
                "Der Bericht enthält Namen und Seriennummern unmaskiert. Nicht öffentlich teilen. Fortfahren?", "Hinweis",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Filter = fmt == "html" ? "HTML-Bericht (*.html)|*.html" : "Textbericht (*.txt)|*.txt";
                d.FileName = "umstieg-bericht";
                // DefaultExt adds the extension when the user types a bare name.
                d.DefaultExt = fmt;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    File.WriteAllText(d.FileName,
                        fmt == "html" ? Report.ToHtml(snap, alt, sens.Checked) : Report.ToText(snap, alt, sens.Checked),
                        new UTF8Encoding(true));
                    Theme.SetStatus(status, "Erfolg: Bericht gespeichert.");
                    // Only the HTML report offers to open the file; it is opened through the shell
                    // with the default handler for .html.
                    if (fmt == "html" && MessageBox.Show(this, "Bericht gespeichert. Jetzt im Browser öffnen?", "Umstiegs-Check", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        Process.Start(new ProcessStartInfo(d.FileName) { UseShellExecute = true });
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Speichern fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        void CopyReport()
        {
            if (!ReportReady()) return;
            if (sens.Checked && MessageBox.Show(this,
                "Der Bericht enthält Namen und Seriennummern unmaskiert und landet in der Zwischenablage (kann vom Windows-Verlauf gespeichert werden). Fortfahren?", "Hinweis",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            try
            {
                // Clipboard.SetText throws ExternalException when the clipboard cannot be written,
                // for example while another process holds it. Only that case is caught and
                // reported in the status bar.
                Clipboard.SetText(Report.ToText(snap, alt, sens.Checked));
                Theme.SetStatus(status, "Erfolg: Bericht in die Zwischenablage kopiert.");
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                Theme.SetStatus(status, "Fehler: Kopieren fehlgeschlagen. Zwischenablage prüfen.");
            }
        }
    }
}
