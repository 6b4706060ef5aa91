/*
 * Builds the main window of a read-only check that lists this computer's hardware, installed
 * programs and folder sizes, and rates how ready it is for a move to Linux. The constructor lays
 * out a dashboard, four tabs, an action bar and a status bar. Once the form is shown, it applies
 * the theme, shows any warning from loading the alternatives list, and calls RunCheck. RunCheck
 * collects hardware and programs on a pool thread, then fills the tree and program list on the UI
 * thread and starts the folder measurement, whose end re-enables the refresh button. The Snapshot
 * in snap and the alternatives in alt are shared by every Fill method, the dashboard and the
 * report exports.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TortaNor
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Replaced wholesale by each completed collection; it starts empty so the dashboard and
        /// report have something to render before the first run.
        /// </summary>
        private Snapshot snap = new Snapshot();
        /// <summary>
        /// Loaded once in the constructor and then read by scoring, the program list and every
        /// report.
        /// </summary>
        private AltList alt;
        /// <summary>
        /// Written from FormClosing and read in pool-thread continuations, which check it before
        /// posting work back to the form; volatile so those reads see the write.
        /// </summary>
        private volatile bool closing = false;
        /// <summary>
        /// Cleared only when a run ends, either on a collection fault in RunCheck or after folder
        /// sizes in StartFolders, so both phases count as one run.
        /// </summary>
        private bool collecting = false;   // laufende Messung verhindert Doppelstart
        /// <summary>
        /// While false, the bar paints empty and the label says the score is being determined, even
        /// though Score still runs.
        /// </summary>
        private bool hasSnapshot = false;  // Dashboard bis zum Abschluss als ungeprüft anzeigen

        private readonly TabControl tabs = new TabControl();
        private readonly TreeView hw = new TreeView();
        private readonly ListView prog = new ListView();
        private readonly TextBox filter = new TextBox();
        private readonly Label progInfo = new Label();
        private readonly ListView data = new ListView();
        private readonly Label dataInfo = new Label();
        private readonly TextBox preview = new TextBox();
        private readonly CheckBox sens = new CheckBox();
        private readonly Label status = new Label();
        private readonly Button btnHtml = new Button(), btnTxt = new Button(), btnCopy = new Button(), btnRefresh = new Button();
        private readonly Panel scoreBar = new Panel();
        private readonly Label lblScore = new Label();
        private readonly Label chipOk = new Label(), chipWarn = new Label(), chipBlock = new Label();

        public MainForm()
        {
            // Theme erst nach dem Konstruktor anwenden.
            Shown += (sender, args) =>
            {
                // Handlers fire in subscription order, so this one runs before the Shown handler
                // added further down and the theme is in place before the warning box and the
                // first RunCheck.
                Theme.Apply(this);
                Theme.Primary(btnHtml);
                Theme.Outline(btnTxt); Theme.Outline(btnCopy); Theme.Outline(btnRefresh);
                UpdateDashboard();
            };
            Text = "TortaNor 1.1.1";
            Font = Theme.Body;
            AutoScaleMode = AutoScaleMode.Font;
            MinimumSize = new Size(820, 520);
            Size = new Size(1100, 700);
            StartPosition = FormStartPosition.CenterScreen;
            // ExtractAssociatedIcon can throw; if it does, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            KeyPreview = true;
            // With KeyPreview the form sees keys before the focused control: Escape closes the
            // window and Ctrl+S starts the HTML export.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; return; } if (e.Control && e.KeyCode == Keys.S) { Save("html"); e.Handled = true; } };

            string warn;
            // Any warning from loading the list is kept in warn and shown only once the form is
            // visible, by the Shown handler below.
            alt = App.LoadAlternatives(out warn);

            // Dashboard: Bereitschafts-Score + Statuszaehler
            var dash = new Panel { Dock = DockStyle.Top, Height = 120, Padding = new Padding(10, 8, 10, 6) };
            // Docked controls are laid out from the last added to the first, so lblScore, added
            // last to dash, sits at the top, scoreBar sits beneath it, and chips fills the rest.
            lblScore.Dock = DockStyle.Top; lblScore.Height = 46;
            lblScore.Text = "Bereitschaft: –"; lblScore.Font = new Font(Theme.Heading.FontFamily, 23, FontStyle.Bold);
            scoreBar.Dock = DockStyle.Top; scoreBar.Height = 14;
            scoreBar.Margin = new Padding(0, 4, 0, 4);
            // The bar is custom-drawn; UpdateDashboard invalidates it to trigger a repaint.
            scoreBar.Paint += PaintScore;
            var chips = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            StyleChip(chipOk); StyleChip(chipWarn); StyleChip(chipBlock);
            chips.Controls.AddRange(new Control[] { chipOk, chipWarn, chipBlock });
            dash.Controls.Add(chips);
            dash.Controls.Add(scoreBar);
            dash.Controls.Add(lblScore);

            // Tabs
            tabs.Dock = DockStyle.Fill;
            tabs.AccessibleName = "Bereiche";
            var tpHw = new TabPage("Hardware");
            var tpProg = new TabPage("Programme");
            var tpData = new TabPage("Daten");
            var tpPrev = new TabPage("Bericht");
            tabs.TabPages.AddRange(new TabPage[] { tpHw, tpProg, tpData, tpPrev });

            hw.Dock = DockStyle.Fill;
            hw.BackColor = Theme.Surface2; hw.ForeColor = Theme.Text; hw.ShowLines = true;
            hw.HideSelection = false; hw.ShowNodeToolTips = true;
            hw.AccessibleName = "Erkannte Hardware";
            tpHw.Controls.Add(hw);

            // Filterleiste ueber der Programmliste
            var filterBar = new Panel { Dock = DockStyle.Top, Height = 34 };
            var lbl = new Label { Text = "Filter:", AutoSize = true, Left = 6, Top = 9 };
            filter.Left = 56; filter.Top = 5; filter.Width = 260;
            filter.AccessibleName = "Filter nach Programmname";
            // Every keystroke rebuilds the whole program list from the current snapshot.
            filter.TextChanged += (s, e) => FillPrograms();
            progInfo.AutoSize = true; progInfo.Left = 330; progInfo.Top = 9;
            filterBar.Controls.AddRange(new Control[] { lbl, filter, progInfo });

            // Five header names paired by position with five column widths.
            SetupList(prog, "Programm;Version;Einordnung;Alternativen;Hinweis", new int[] { 300, 90, 210, 300, 330 });
            prog.AccessibleName = "Installierte Programme";
            tpProg.Controls.Add(prog);
            // Added after prog, so the Top-docked filter bar claims its strip first and the list
            // fills the space below it.
            tpProg.Controls.Add(filterBar);

            dataInfo.Dock = DockStyle.Top; dataInfo.Height = 30; dataInfo.Padding = new Padding(6, 8, 0, 0);
            dataInfo.Text = "Größen werden berechnet, sobald die Hardware gelesen ist ...";
            SetupList(data, "Ordner;Größe;Dateien;Nur in der Cloud;Hinweis", new int[] { 140, 120, 90, 230, 400 });
            data.AccessibleName = "Ordnergrößen";
            tpData.Controls.Add(data);
            tpData.Controls.Add(dataInfo);

            // Bericht: Vorschau im Reiter, Aktionen in einer Leiste unten
            var actions = new Panel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(10, 8, 10, 8) };
            var af = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            Setup(btnHtml, "Bericht exportieren ...", (s, e) => Save("html"));
            Setup(btnTxt, "Als Text speichern ...", (s, e) => Save("txt"));
            Setup(btnCopy, "Kopieren", (s, e) => CopyReport());
            Setup(btnRefresh, "Erneut prüfen", (s, e) => RunCheck());
            sens.Text = "Sensible Daten anzeigen (Namen, Seriennummern)";
            sens.AutoSize = true; sens.Margin = new Padding(14, 8, 0, 0);
            // Toggling masking regenerates the preview at once; the exports and copy read the
            // checkbox at the moment they run.
            sens.CheckedChanged += (s, e) => RefreshReport();
            af.Controls.AddRange(new Control[] { btnHtml, btnTxt, btnCopy, btnRefresh, sens });
            actions.Controls.Add(af);

            preview.Dock = DockStyle.Fill; preview.Multiline = true; preview.ReadOnly = true;
            preview.ScrollBars = ScrollBars.Both; preview.WordWrap = false;
            preview.Font = Theme.Mono;
            preview.AccessibleName = "Berichtsvorschau";
            tpPrev.Controls.Add(preview);

            // Statusleiste + Hilfe am unteren Rand
            var bottomBar = new Panel { Dock = DockStyle.Bottom, Height = 34 };
            var help = new Button { Text = "Hilfe", AutoSize = true, Dock = DockStyle.Right, Padding = new Padding(8, 2, 8, 2) };
            help.Click += (s, e) => MessageBox.Show(this,
                "TortaNor - Nutzung\n" +
                "\nDas Programm liest nur lesend Hardware und installierte Programme dieses Rechners und zeigt, was beim Wechsel zu Linux zu beachten ist. Es installiert kein Linux, partitioniert nichts und verändert nichts.\n" +
                "\nREITER\n" +
                "- Hardware: Prozessor, Grafik, WLAN und Netzwerk, Drucker, Fingerabdruckleser, Audio, Startmodus (UEFI oder BIOS), Secure Boot und TPM. Die Hinweise sind allgemeine Hinweise, keine Treiberzusagen.\n" +
                "- Programme: installierte Programme mit Einordnung (gibt es für Linux, Alternative, im Browser nutzbar, keine bekannte Alternative, nicht erfasst). Mit dem Filter nach Namen suchen.\n" +
                "- Daten: Größe von Dokumente, Bilder, Videos, Musik, Downloads und Desktop. Es werden nur Dateigrößen gelesen. Das Berechnen kann bei großen Ordnern dauern; Dateien, die nur in der Cloud liegen, werden getrennt ausgewiesen.\n" +
                "- Bericht: als HTML oder Text speichern oder kopieren. Namen und Seriennummern sind standardmäßig maskiert; 'Sensible Daten anzeigen' hebt das auf.\n" +
                "\nALTERNATIVENLISTE\n" +
                "- Die Datei alternativen.txt gehört zum Paket (mit Datum 'Stand'). Sie ist von Hand zusammengestellt, unverbindlich und ohne Gewähr. Liegt die Datei neben der Programmdatei, wird sie verwendet und kann ergänzt werden; sonst gilt die eingebaute Kopie.\n" +
                "\nGRENZEN\n" +
                "- Keine Aussage zur Treiberverfügbarkeit unter Linux; vorher mit einem Live-System vom USB-Stick testen.\n" +
                "- Programme, die nicht in der Liste stehen, sind nicht automatisch ungeeignet. Store-Apps und portable Programme werden nicht erkannt.\n" +
                "\nDATENSCHUTZ\n" +
                "- Keine Netzwerkverbindung, keine Telemetrie. Berichte entstehen nur auf Ihre Anweisung und werden nicht gesendet.\n" +
                "\nLizenz: MIT. Keine Gewährleistung.\nKontakt: https://umstieg-kontakt.example/",
                "TortaNor - Hilfe", MessageBoxButtons.OK, MessageBoxIcon.Information);
            status.Dock = DockStyle.Fill; status.Padding = new Padding(6, 9, 0, 0);
            status.Text = "Lese Hardware und Programme ...";
            bottomBar.Controls.Add(status);
            bottomBar.Controls.Add(help);
            var tips = new ToolTip();
            tips.SetToolTip(btnHtml, "Erzeugt einen ansprechenden interaktiven HTML-Bericht mit direkten Download-Links zu Linux-Alternativen.");
            tips.SetToolTip(btnTxt, "Speichert den Bericht als Textdatei (UTF-8), geeignet zum Archivieren oder Weitergeben.");
            tips.SetToolTip(btnCopy, "Kopiert den Textbericht in die Zwischenablage.");
            tips.SetToolTip(help, "Nutzungshinweise: was das Programm liest, was es nicht tut, und wie die Reiter zu verstehen sind.");

            // Escape schliesst das Fenster
            var cancelBtn = new Button { Visible = false, TabStop = false };
            cancelBtn.Click += (s, e) => Close();
            // A hidden button set as CancelButton gives Escape a second route to closing the
            // window.
            CancelButton = cancelBtn;

            // Given this order, bottomBar docks to the very bottom first, actions sits above it,
            // dash goes at the top, and tabs fills what is left.
            Controls.Add(tabs);     // Fill zuerst
            Controls.Add(dash);
            Controls.Add(actions);
            Controls.Add(bottomBar);
            Controls.Add(cancelBtn);

            FormClosing += (s, e) => closing = true;
            // warn is captured by this closure; the first collection starts only after the window
            // is visible.
            Shown += (s, e) => { if (warn != null) MessageBox.Show(this, warn, "Hinweis", MessageBoxButtons.OK, MessageBoxIcon.Information); RunCheck(); };
            // Render the report and dashboard from the empty Snapshot so neither is blank before
            // the first collection finishes.
            RefreshReport();
            UpdateDashboard();
        }

        private static void StyleChip(Label l)
        {
            l.AutoSize = true;
            l.Padding = new Padding(10, 4, 10, 4);
            l.Margin = new Padding(0, 0, 8, 0);
            l.BackColor = Theme.Surface2;
        }

        // Orientierendes Bereitschafts-Maß aus Linux-fertig, verwendbar und Blockern
        private int Score()
        {
            // Counts are indexed by status. Example: 20 programs with 4 Sys give prog 16; 6 Linux
            // + 2 Web give good 8; 3 Alt + 1 Wine + 2 Unknown give mid 6. The score is round(100 ×
            // (8 + 0.45 × 6) / 16) = round(66.875) = 67.
            var c = Report.Counts(snap, alt);
            // System components leave the denominator, and Max keeps it from going negative.
            int prog = Math.Max(0, snap.Programs.Count - c[Status.Sys]);
            int good = c[Status.Linux] + c[Status.Web];
            int mid = c[Status.Alt] + c[Status.Wine] + c[Status.Unknown];
            // Keine programs stay in the denominator but add nothing to the numerator, so each one
            // lowers the score.
            int bad = c[Status.Keine];
            // With no counted programs the score falls back to a neutral 50.
            int score = prog == 0 ? 50 : (int)Math.Round(100.0 * (good + 0.45 * mid) / prog);
            // Without detected devices the score is capped at 55. Three or more Keine programs cap
            // it at 39, just under ScoreColor's 40 threshold, so that case always paints as
            // Danger.
            if (snap.Devices == null || snap.Devices.Count == 0) score = Math.Min(score, 55);
            if (bad >= 3) score = Math.Min(score, 39);
            // Clamp the result to 0–100 before it drives the bar width and colour.
            if (score < 0) score = 0;
            if (score > 100) score = 100;
            return score;
        }

        private Color ScoreColor(int score)
        {
            // Bands: 0–39 Danger, 40–70 Warning, 71–100 Success; the example score 67 paints as
            // Warning.
            if (score < 40) return Theme.Danger;
            if (score <= 70) return Theme.Warning;
            return Theme.Success;
        }

        private void PaintScore(object sender, PaintEventArgs e)
        {
            int score = hasSnapshot ? Score() : 0;
            e.Graphics.Clear(Theme.Surface2);
            // The fill is proportional: at score 67 a 600-pixel bar fills 402 pixels. Before a
            // snapshot exists the score is 0 and nothing is filled.
            int w = (int)(scoreBar.ClientSize.Width * (score / 100.0));
            if (w > 0)
            {
                using (var b = new SolidBrush(ScoreColor(score)))
                    e.Graphics.FillRectangle(b, 0, 0, w, scoreBar.ClientSize.Height);
            }
            // DrawRectangle covers width + 1 pixels, so subtracting one keeps the border inside
            // the client area.
            using (var pen = new Pen(Theme.Border))
                e.Graphics.DrawRectangle(pen, 0, 0, scoreBar.ClientSize.Width - 1, scoreBar.ClientSize.Height - 1);
        }

        private void UpdateDashboard()
        {
            // Called after every Fill and at each run start, and recomputed from the current snap
            // and alt each time.
            int score = Score();
            lblScore.Text = hasSnapshot ? "Bereitschaft: " + score + " / 100" : "Bereitschaft: wird ermittelt";
            lblScore.ForeColor = Theme.Gold;
            var c = Report.Counts(snap, alt);
            // The Prüfen chip counts only Alt and Wine, while Score also weighs Unknown programs.
            int good = c[Status.Linux] + c[Status.Web], mid = c[Status.Alt] + c[Status.Wine], bad = c[Status.Keine];
            chipOk.Text = "✓ Kompatibel  " + good; chipOk.ForeColor = Theme.Success;
            chipWarn.Text = "⚠ Prüfen  " + mid; chipWarn.ForeColor = Theme.Warning;
            chipBlock.Text = "✗ Blocker  " + bad; chipBlock.ForeColor = Theme.Danger;
            scoreBar.Invalidate();
        }

        private static void SetupList(ListView lv, string cols, int[] widths)
        {
            lv.Dock = DockStyle.Fill;
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.GridLines = true;
            lv.HideSelection = false;
            lv.ShowItemToolTips = true;
            // widths must hold at least as many entries as there are ';'-separated headers,
            // matched by index.
            string[] head = cols.Split(';');
            for (int i = 0; i < head.Length; i++)
                lv.Columns.Add(head[i], widths[i]);
        }

        private static void Setup(Button b, string text, EventHandler click)
        {
            b.Text = text;
            b.AutoSize = true;
            // The right margin spaces the buttons inside the FlowLayoutPanel.
            b.Margin = new Padding(0, 0, 6, 0);
            b.Padding = new Padding(8, 2, 8, 2);
            b.Click += click;
        }

        private void RunCheck()
        {
            // A run in progress blocks a second start. collecting is cleared only when collection
            // fails or the whole run, including folder sizes, ends.
            if (collecting) return;
            collecting = true;
            btnRefresh.Enabled = false;
            hasSnapshot = false;
            status.Text = "Hardware und Programme werden erneut geprüft ...";
            UpdateDashboard();
            // Collect runs on a pool thread and the continuation also runs off the UI thread, so
            // every control update goes through BeginInvoke.
            Task.Run(() => Collector.Collect()).ContinueWith(t =>
            {
                // Once the form is closing, nothing more is posted to it.
                if (closing) return;
                BeginInvoke(new Action(() =>
                {
                    // On a fault the old snapshot stays with hasSnapshot false, and the run ends
                    // here without measuring folders.
                    if (t.IsFaulted)
                    {
                        status.Text = "Fehler beim Lesen: " + t.Exception.GetBaseException().Message;
                        collecting = false; btnRefresh.Enabled = true;
                        return;
                    }
                    // t.Result is read only after the fault check, and the new snapshot replaces
                    // the old one before any Fill method reads it.
                    snap = t.Result;
                    hasSnapshot = true;
                    FillHardware();
                    FillPrograms();
                    RefreshReport();
                    // Ordnergroessen separat (dauert bei grossen Ordnern)
                    status.Text = "Hardware und Programme gelesen. Alles lokal, nichts wird gesendet. Größen der Ordner werden berechnet ...";
                    // Folder sizes run as a second phase, so hardware and programs appear before
                    // the slow measurement finishes.
                    StartFolders();
                }));
            });
        }

        private void StartFolders()
        {
            dataInfo.Text = "Größen werden berechnet ...";
            // The measurement writes into a separate Snapshot, so the pool thread never touches
            // snap; its results are copied over on the UI thread.
            Snapshot tmp = new Snapshot();
            // The progress callback posts each text to dataInfo, and the final delegate hands the
            // measurement the closing flag.
            Task.Run(() => Collector.MeasureFolders(tmp, s =>
            {
                if (closing) return;
                BeginInvoke(new Action(() => { dataInfo.Text = s; }));
            }, () => closing)).ContinueWith(t =>
            {
                if (closing) return;
                BeginInvoke(new Action(() =>
                {
                    // These fields are copied whether or not the task faulted, so partial results
                    // still show; FoldersDone decides the info text.
                    snap.Folders = tmp.Folders;
                    snap.FoldersDone = tmp.FoldersDone;
                    FillFolders();
                    RefreshReport();
                    status.Text = t.IsFaulted
                        ? "Ordnergrößen: Fehler " + t.Exception.GetBaseException().Message
                        : "Fertig. Alles lokal, nichts wird gesendet.";
                    // Only here does a successful run end, re-enabling RunCheck.
                    collecting = false;
                    btnRefresh.Enabled = true;
                }));
            });
        }

        private void FillHardware()
        {
            // BeginUpdate suppresses redraws while the tree is rebuilt from scratch.
            hw.BeginUpdate();
            hw.Nodes.Clear();
            // Categories group case-insensitively under the current culture. The first spelling
            // seen names the node, and categories keep their order of first appearance.
            var cats = new Dictionary<string, TreeNode>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var d in snap.Devices)
            {
                TreeNode cn;
                if (!cats.TryGetValue(d.Category, out cn))
                {
                    cn = new TreeNode(d.Category) { ForeColor = Theme.Accent };
                    cats[d.Category] = cn;
                    hw.Nodes.Add(cn);
                }
                string hint = HwHints.For(d);
                // A device with a non-empty Detail shows as "Name (Detail)"; otherwise only the
                // name is shown.
                var node = new TreeNode(d.Name + (d.Detail.Length > 0 ? " (" + d.Detail + ")" : ""));
                // A non-empty hint colours the device as a warning, becomes its tooltip and adds a
                // child node.
                node.ForeColor = hint.Length > 0 ? Theme.Warning : Theme.Text;
                node.ToolTipText = hint;
                if (d.HwId.Length > 0) node.Nodes.Add(new TreeNode("Hardware-ID: " + d.HwId) { ForeColor = Theme.Muted });
                if (hint.Length > 0) node.Nodes.Add(new TreeNode("Hinweis: " + hint) { ForeColor = Theme.Warning });
                cn.Nodes.Add(node);
            }
            hw.ExpandAll();
            hw.EndUpdate();
            UpdateDashboard();
        }

        private void FillPrograms()
        {
            prog.BeginUpdate();
            prog.Items.Clear();
            // The filter is trimmed and matched as a case-insensitive substring of the name, so
            // "edit" matches "Editor"; an empty filter shows every row.
            string f = filter.Text.Trim();
            var rows = Report.Rows(snap, alt, false);
            int shown = 0;
            foreach (var r in rows)
            {
                if (f.Length > 0 && r.P.Name.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                var item = new ListViewItem(r.P.Name);
                item.SubItems.Add(r.P.Version);
                item.SubItems.Add(r.StatusLabel);
                item.SubItems.Add(r.M.Alternatives);
                item.SubItems.Add(r.M.Note);
                item.ToolTipText = r.StatusLabel + (r.M.Note.Length > 0 ? "\r\n" + r.M.Note : "") + (r.M.Alternatives.Length > 0 ? "\r\nAlternative: " + r.M.Alternatives : "");
                // Items.Count before adding is the new row's index among visible rows, so the
                // stripes follow what is shown, not the unfiltered order.
                item.BackColor = (prog.Items.Count % 2 == 0) ? Theme.Surface : Theme.Surface2;
                // Statuses other than those three keep the default text colour.
                if (r.M.Status == Status.Keine) item.ForeColor = Theme.Danger;
                else if (r.M.Status == Status.Alt || r.M.Status == Status.Wine) item.ForeColor = Theme.Warning;
                else if (r.M.Status == Status.Linux || r.M.Status == Status.Web) item.ForeColor = Theme.Success;
                prog.Items.Add(item);
                shown++;
            }
            prog.EndUpdate();
            // shown counts rows passing the filter, rows.Count is the total from Report.Rows, and
            // an empty list date shows as "unbekannt".
            progInfo.Text = shown + " von " + rows.Count + " Programmen (Systemkomponenten ausgeblendet). Liste: Stand " + (alt.Date.Length > 0 ? alt.Date : "unbekannt") + ", " + alt.Source;
            UpdateDashboard();
        }

        private void FillFolders()
        {
            data.BeginUpdate();
            data.Items.Clear();
            foreach (var fo in snap.Folders)
            {
                var item = new ListViewItem(fo.Label);
                item.SubItems.Add(Util.Bytes(fo.Bytes));
                item.SubItems.Add(fo.Files.ToString());
                // The cloud column stays blank when a folder has no cloud-only files.
                item.SubItems.Add(fo.CloudFiles > 0 ? fo.CloudFiles + " Dateien, " + Util.Bytes(fo.CloudBytes) : "");
                item.SubItems.Add(fo.Error);
                item.ToolTipText = fo.Error;
                item.BackColor = (data.Items.Count % 2 == 0) ? Theme.Surface : Theme.Surface2;
                data.Items.Add(item);
            }
            data.EndUpdate();
            // FoldersDone picks the info text, so a partial measurement is labelled as unfinished.
            dataInfo.Text = snap.FoldersDone ? "Es werden nur Dateigrößen gelesen, keine Inhalte." : "Berechnung nicht abgeschlossen.";
            UpdateDashboard();
        }

        /// <summary>
        /// Converting CRLF to LF first and then every LF to CRLF leaves no CR doubled: "a\r\nb\nc"
        /// becomes "a\nb\nc" and then "a\r\nb\r\nc", which the multiline TextBox needs to break
        /// lines.
        /// </summary>
        private void RefreshReport()
        {
            // Zeilenumbrueche fuer die Textbox einheitlich auf CRLF bringen
            preview.Text = Report.ToText(snap, alt, sens.Checked).Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        private void Save(string fmt)
        {
            // Unmasked output needs an explicit Yes. The default button is No, and any answer
            // other than Yes aborts.
            if (sens.Checked)
            {
                if (MessageBox.Show(this, "Der Bericht enthält Namen und Seriennummern unmaskiert. Nicht öffentlich teilen. Fortfahren?", "Hinweis",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }
            using (var dlg = new SaveFileDialog())
            {
                // Any fmt other than "html" produces the text format.
                dlg.Filter = fmt == "html" ? "HTML-Bericht (*.html)|*.html" : "Textbericht (*.txt)|*.txt";
                dlg.FileName = "umstieg-bericht";
                dlg.DefaultExt = fmt;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Failures while building, writing or opening the file are shown in an error box
                // instead of leaving the click handler.
                try
                {
                    // Content is built only after a file name is chosen, and the text export keeps
                    // Report's own line breaks rather than the CRLF form used in the preview.
                    var content = fmt == "html" ? Report.ToHtml(snap, alt, sens.Checked) : Report.ToText(snap, alt, sens.Checked);
                    // UTF8Encoding(true) writes a byte-order mark at the start of the file.
                    File.WriteAllText(dlg.FileName, content, new System.Text.UTF8Encoding(true));
                    status.Text = "Gespeichert: " + dlg.FileName;
                    if (fmt == "html")
                    {
                        // UseShellExecute opens the file with whatever program is registered for
                        // .html files.
                        if (MessageBox.Show(this, "Bericht gespeichert. Jetzt im Browser öffnen?", "Umstiegs-Check", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
                    }
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Speichern fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        private void CopyReport()
        {
            // Clipboard failures are reported in the status line rather than in a dialog.
            try { Clipboard.SetText(Report.ToText(snap, alt, sens.Checked)); status.Text = "Bericht in die Zwischenablage kopiert."; }
            catch (Exception e) { status.Text = "Kopieren fehlgeschlagen: " + e.Message; }
        }
    }
}
