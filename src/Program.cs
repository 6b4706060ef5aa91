/*
 * Routes command-line arguments to one console action, or starts the Windows Forms interface when
 * there are none. Only the first argument selects the action. Help and version answer before the
 * alternatives list is loaded; every other path loads it first and prints any load hint. All text
 * goes through Out so it reaches the calling console. Exit codes are 0 on success, 1 when
 * collecting or saving fails and 2 for usage errors.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace TortaNor
{
    static class Program
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int pid);

        static void Out(string text)
        {
            // Passing -1 attaches to the parent process's console so the text appears in the shell
            // that started the program. The result is not checked, and every call tries to attach
            // again.
            AttachConsole(-1);
            Console.WriteLine(text);
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the main thread, and the interface
        /// path below runs on it.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Ohne Argumente: die grafische Oberfläche.
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                return 0;
            }

            // Lowercasing lets --HELP or --Export match too. Later arguments are read only by the
            // branch this one selects.
            string first = args[0].ToLowerInvariant();
            if (first == "--help" || first == "-h" || first == "-?" || first == "/?")
            {
                Out(
"TortaNor " + App.Version + " - Windows-Rechner vor einem Linux-Umstieg lesend prüfen\r\n" +
"\r\n" +
"Aufruf:\r\n" +
"  TortaNor.exe                                  Oberfläche starten\r\n" +
"  TortaNor.exe --export txt|html <Datei> [--full] [--no-folders]\r\n" +
"                                                       Bericht speichern (Namen und Seriennummern maskiert,\r\n" +
"                                                       mit --full unmaskiert; --no-folders lässt die Ordnergrößen weg)\r\n" +
"  TortaNor.exe --hardware                       Erkannte Hardware mit Hinweisen anzeigen\r\n" +
"  TortaNor.exe --lookup <Programmname>          Einordnung eines Programmnamens in der Alternativenliste\r\n" +
"  TortaNor.exe --alternatives                   Stand und Inhalt der Alternativenliste anzeigen\r\n" +
"  TortaNor.exe --help | --version\r\n" +
"\r\n" +
"Das Programm liest nur und verändert nichts. Es installiert kein Linux.\r\n" +
"Keine Netzwerkverbindung, keine Telemetrie. Weitere Hinweise: NUTZUNG.txt.");
                return 0;
            }
            if (first == "--version")
            {
                Out("TortaNor " + App.Version);
                return 0;
            }

            string loadHint;
            // A non-null loadHint is printed for every remaining option, unknown ones included,
            // before that option's own output.
            AltList alts = App.LoadAlternatives(out loadHint);
            if (loadHint != null) Out("Hinweis: " + loadHint);

            if (first == "--alternatives")
            {
                Out("Alternativenliste: Stand " + (alts.Date.Length > 0 ? alts.Date : "unbekannt") +
                    ", Quelle: " + alts.Source + ", " + alts.Rules.Count + " Einträge");
                // Each rule prints as one line: the words within a key are joined by spaces and
                // the keys are joined by semicolons, followed by the status label and any
                // alternatives.
                foreach (AltRule r in alts.Rules)
                    Out(string.Join("; ", r.Keys.Select(k => string.Join(" ", k))) + "  ->  " +
                        AltList.Label(r.Status) + (r.Alternatives.Length > 0 ? ": " + r.Alternatives : ""));
                return 0;
            }

            if (first == "--lookup")
            {
                if (args.Length < 2) { Out("Fehler: Programmname fehlt."); return 2; }
                // The remaining arguments are joined with spaces, so an unquoted name such as
                // Media Player, passed as two arguments, is looked up as one name.
                string name = string.Join(" ", args.Skip(1));
                AltMatch m = alts.Classify(name);
                Out(name + "  ->  " + AltList.Label(m.Status) +
                    (m.Alternatives.Length > 0 ? ": " + m.Alternatives : "") +
                    (m.Note.Length > 0 ? " (" + m.Note + ")" : ""));
                return 0;
            }

            if (first == "--hardware")
            {
                Snapshot snap;
                // Only collection is guarded here. A failure returns 1 before any device is
                // printed.
                try { snap = Collector.Collect(); }
                catch (Exception ex) { Out("Fehler beim Lesen der Hardware: " + ex.Message); return 1; }
                foreach (HwDevice d in snap.Devices)
                {
                    Out("[" + d.Category + "] " + d.Name +
                        (d.Detail.Length > 0 ? " (" + d.Detail + ")" : "") +
                        (d.HwId.Length > 0 ? "  ID: " + d.HwId : ""));
                    string hint = HwHints.For(d);
                    if (hint.Length > 0) Out("    Hinweis: " + hint);
                }
                foreach (string n in snap.Notes) Out("Hinweis: " + n);
                return 0;
            }

            if (first == "--export")
            {
                // Format and file are positional, and flags are searched only from the fourth
                // argument on, in any order and case. For example, --export HTML out.html --FULL
                // yields fmt "html" and full true.
                if (args.Length < 3) { Out("Fehler: --export txt|html <Datei> [--full] [--no-folders]"); return 2; }
                string fmt = args[1].ToLowerInvariant();
                if (fmt != "txt" && fmt != "html") { Out("Fehler: Format '" + args[1] + "' unbekannt (erlaubt: txt, html)."); return 2; }
                string file = args[2];
                bool full = args.Skip(3).Any(x => x.ToLowerInvariant() == "--full");
                bool noFolders = args.Skip(3).Any(x => x.ToLowerInvariant() == "--no-folders");
                // One handler covers collecting, measuring, rendering and writing, so a failure at
                // any step returns 1.
                try
                {
                    Snapshot snap = Collector.Collect();
                    // Folder sizes are measured only without --no-folders, and before the report
                    // is rendered from the snapshot.
                    if (!noFolders) Collector.MeasureFolders(snap, null, null);
                    string doc = fmt == "html" ? Report.ToHtml(snap, alts, full) : Report.ToText(snap, alts, full);
                    // The true argument makes the encoding write a UTF-8 byte order mark at the
                    // start of the file.
                    System.IO.File.WriteAllText(file, doc, new UTF8Encoding(true));
                    Out("Bericht gespeichert: " + System.IO.Path.GetFullPath(file) +
                        (full ? "  (enthält Namen und Seriennummern unmaskiert)" : "  (Namen und Seriennummern maskiert)"));
                    return 0;
                }
                catch (Exception ex) { Out("Fehler: Bericht konnte nicht gespeichert werden: " + ex.Message); return 1; }
            }

            // After the error, the full usage text is repeated, and the program returns 2 like the
            // other usage errors.
            Out("Unbekannte Option: " + args[0] + "\n\n" + "TortaNor " + App.Version + " - Windows-Rechner vor einem Linux-Umstieg lesend prüfen\r\n" +
                    "\r\n" +
                    "Aufruf:\r\n" +
                    "  TortaNor.exe                                  Oberfläche starten\r\n" +
                    "  TortaNor.exe --export txt|html <Datei> [--full] [--no-folders]\r\n" +
                    "                                                       Bericht speichern (Namen und Seriennummern maskiert,\r\n" +
                    "                                                       mit --full unmaskiert; --no-folders lässt die Ordnergrößen weg)\r\n" +
                    "  TortaNor.exe --hardware                       Erkannte Hardware mit Hinweisen anzeigen\r\n" +
                    "  TortaNor.exe --lookup <Programmname>          Einordnung eines Programmnamens in der Alternativenliste\r\n" +
                    "  TortaNor.exe --alternatives                   Stand und Inhalt der Alternativenliste anzeigen\r\n" +
                    "  TortaNor.exe --help | --version\r\n" +
                    "\r\n" +
                    "Das Programm liest nur und verändert nichts. Es installiert kein Linux.\r\n" +
                    "Keine Netzwerkverbindung, keine Telemetrie. Weitere Hinweise: NUTZUNG.txt.");
            return 2;
        }
    }
}
