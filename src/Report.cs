/*
 * Turns a Snapshot and an AltList into a plain-text report and an HTML report with the same
 * sections in the same order. Programs are classified through AltList.Classify, system components
 * are hidden, and the rest are sorted by the status order at the end of the class. Counts and
 * SummaryLine classify every program again to build the one-line summary. Both outputs share
 * SystemItems, HwHints.For, Checklist and Limits. The HTML version passes every text value through
 * HtmlEncode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace TortaNor
{
    /// <summary>Zeile der Programmtabelle mit zugehöriger Einordnung.</summary>
    public sealed class ProgRow
    {
        /// <summary>
        /// Both fields must be set before the properties are read; StatusLabel and Title
        /// dereference them without checks.
        /// </summary>
        public ProgramEntry P;
        public AltMatch M;
        public string StatusLabel { get { return AltList.Label(M.Status); } }
        /// <summary>
        /// Adds the version only if the name does not already contain it, ignoring case. Name "Foo"
        /// with version "2.1" gives "Foo 2.1". Name "Foo 2.1" with the same version stays "Foo
        /// 2.1". An empty version leaves the name alone.
        /// </summary>
        public string Title
        {
            get
            {
                return (P.Version.Length > 0 && P.Name.IndexOf(P.Version, StringComparison.OrdinalIgnoreCase) < 0)
                    ? P.Name + " " + P.Version : P.Name;
            }
        }
    }

    public static class Report
    {
        /// <summary>
        /// A const copy of the application version, so both report headers print the same string.
        /// </summary>
        public const string Version = App.Version;

        /// <summary>Systemangaben als Liste; sensible Werte werden ohne <paramref name="full"/> maskiert.</summary>
        public static List<Item> SystemItems(Snapshot s, bool full)
        {
            // Sensitive values are masked unless full output is requested; the Sensitive flag
            // itself is passed on with each item either way.
            return s.System.Select(i => new Item(i.Key, i.Sensitive && !full ? Util.Mask(i.Value) : i.Value, i.Sensitive)).ToList();
        }

        public static List<ProgRow> Rows(Snapshot s, AltList alt, bool includeSys = false)
        {
            // Each program is classified once here; this is independent of the classification done
            // again in Counts.
            var rows = s.Programs.Select(p => new ProgRow { P = p, M = alt.Classify(p.Name) }).ToList();
            // Without includeSys, programs classified as Sys are dropped before sorting.
            if (!includeSys) rows = rows.Where(r => r.M.Status != Status.Sys).ToList();
            // Rank is the status's index in Order, and statuses missing from Order get 99 and sort
            // last; Sys is missing, so with includeSys it appears at the end. Within a rank, names
            // sort case-insensitively in the current culture.
            return rows.OrderBy(r => { int i = Array.IndexOf(Order, r.M.Status); return i < 0 ? 99 : i; })
                       .ThenBy(r => r.P.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Unknown, unavailable or only indirectly usable programs (the "Klärungsbedarf" filter).</summary>
        public static bool NeedsReview(Status s)
        {
            // Programs rated Linux, Alt, Web or Sys do not need review.
            return s == Status.Unknown || s == Status.Keine || s == Status.Wine;
        }

        public static Dictionary<Status, int> Counts(Snapshot s, AltList alt)
        {
            var c = new Dictionary<Status, int>();
            // Every enum value starts at zero so that SummaryLine can index any status without a
            // missing-key exception, even when no program has it.
            foreach (Status st in Enum.GetValues(typeof(Status))) c[st] = 0;
            // Unlike Rows, this counts Sys programs too, because SummaryLine reports them
            // separately.
            foreach (var p in s.Programs) c[alt.Classify(p.Name).Status]++;
            return c;
        }

        public static string SummaryLine(Snapshot s, AltList alt)
        {
            var c = Counts(s, alt);
            // Example: 40 programs of which 12 are Sys gives "28 Programme erfasst", and 12 is
            // named at the end as not listed.
            int user = s.Programs.Count - c[Status.Sys];
            // Wine and Keine are added into one figure here, although the program table shows them
            // under their own labels.
            return user + " Programme erfasst: " + c[Status.Linux] + " gibt es auch für Linux, " + c[Status.Alt] +
                   " mit Alternative, " + c[Status.Web] + " im Browser nutzbar, " +
                   (c[Status.Wine] + c[Status.Keine]) + " ohne bekannte Alternative, " + c[Status.Unknown] +
                   " nicht in der Liste erfasst. " + c[Status.Sys] + " Systemkomponenten und Treiber sind nicht aufgeführt.";
        }

        /// <summary>
        /// Uses a fixed German culture, so the day.month.year format with a 24-hour clock does not
        /// depend on the machine's settings.
        /// </summary>
        static string Stamp(DateTime d) { return d.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE")); }

        static string ListInfo(AltList alt)
        {
            // A null or empty list date prints "unbekannt". Source is printed as it stands, and
            // the count is the number of rules.
            return "Alternativenliste: Stand " + (string.IsNullOrEmpty(alt.Date) ? "unbekannt" : alt.Date) +
                   ", Quelle: " + alt.Source + ", " + alt.Rules.Count + " Einträge";
        }

        /// <summary>
        /// Section order is header, summary, system, hardware, programs, folders, checklist,
        /// optional reading notes, then limits. With full set to false, sensitive system values are
        /// masked and the header says so.
        /// </summary>
        public static string ToText(Snapshot s, AltList alt, bool full)
        {
            var sb = new StringBuilder();
            sb.AppendLine("BELMEZA Umstiegs-Check " + Version + " - Bericht vom " + Stamp(s.When));
            sb.AppendLine("Sensible Daten (Namen, Seriennummern): " + (full ? "ENTHALTEN - Bericht nicht öffentlich teilen" : "maskiert"));
            sb.AppendLine(ListInfo(alt));
            sb.AppendLine("Nur lesend erstellt. Es wurde nichts installiert und nichts verändert.");
            sb.AppendLine().AppendLine("== Zusammenfassung ==");
            sb.AppendLine(SummaryLine(s, alt));

            sb.AppendLine().AppendLine("== System ==");
            foreach (var it in SystemItems(s, full)) sb.AppendLine(it.Key + ": " + it.Value);

            sb.AppendLine().AppendLine("== Hardware (Hinweise ohne Zusage) ==");
            foreach (var d in s.Devices)
            {
                // Detail and HwId are read by Length, so devices are expected to carry empty
                // strings rather than nulls; the same holds for Alternatives, Note and Error
                // below.
                sb.AppendLine("[" + d.Category + "] " + d.Name + (d.Detail.Length > 0 ? " (" + d.Detail + ")" : "") + (d.HwId.Length > 0 ? "  ID: " + d.HwId : ""));
                string h = HwHints.For(d);
                // Devices without a hint get only their device line.
                if (h.Length > 0) sb.AppendLine("    Hinweis: " + h);
            }
            if (s.Devices.Count == 0) sb.AppendLine("Keine Geräte gelesen.");

            sb.AppendLine().AppendLine("== Programme und Linux-Alternativen ==");
            // Uses the default Rows call, so system components are left out here while the summary
            // still counts them.
            foreach (var r in Rows(s, alt))
                sb.AppendLine(r.Title + "  -> " + r.StatusLabel + (r.M.Alternatives.Length > 0 ? ": " + r.M.Alternatives : "") + (r.M.Note.Length > 0 ? " (" + r.M.Note + ")" : ""));

            sb.AppendLine().AppendLine("== Daten (Größe der Benutzerordner) ==");
            // "Nicht berechnet." appears only when the scan has not finished and nothing was
            // collected. A finished scan with no folders leaves the section empty, and partial
            // results are listed as they are.
            if (!s.FoldersDone && s.Folders.Count == 0) sb.AppendLine("Nicht berechnet.");
            foreach (var f in s.Folders)
                sb.AppendLine(f.Label + ": " + Util.Bytes(f.Bytes) + ", " + f.Files + " Dateien" + (f.CloudFiles > 0 ? "; nur in der Cloud (OneDrive): " + f.CloudFiles + " Dateien, " + Util.Bytes(f.CloudBytes) : "") + (f.Error.Length > 0 ? " [" + f.Error + "]" : ""));

            sb.AppendLine().AppendLine("== Vor einem Umstieg ==");
            foreach (var c in Checklist) sb.AppendLine("- " + c);

            if (s.Notes.Count > 0)
            {
                sb.AppendLine().AppendLine("== Lesehinweise ==");
                foreach (var n in s.Notes) sb.AppendLine("- " + n);
            }
            sb.AppendLine().AppendLine("== Grenzen ==");
            foreach (var l in Limits) sb.AppendLine("- " + l);
            return sb.ToString();
        }

        public static string ToHtml(Snapshot s, AltList alt, bool full)
        {
            // Every snapshot and list string goes through this encoder before being appended, so
            // names containing "<" or "&" cannot break the markup.
            Func<string, string> E = WebUtility.HtmlEncode;
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html lang=\"de\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
            sb.Append("<title>Umstiegs-Check Bericht</title><style>");
            sb.Append("body{font:15px/1.55 'DM Mono',Consolas,monospace;margin:0;padding:32px 16px;color:#f0f4ff;background:#050d1f;");
            sb.Append("background-image:radial-gradient(ellipse 80% 50% at 20% -10%,#0d1e3a 0%,transparent 55%),radial-gradient(ellipse 60% 40% at 90% 8%,#12294f 0%,transparent 50%),linear-gradient(175deg,#050d1f,#02080f)}");
            sb.Append(".wrap{max-width:980px;margin:0 auto}h1,h2{font-family:Syne,Segoe UI,sans-serif;letter-spacing:-.02em;color:#00d4ff}h1{font-size:1.6rem}h2{font-size:1.15rem;margin:1.6em 0 .6em}");
            sb.Append(".card{background:rgba(9,20,40,.72);border:1px solid rgba(0,212,255,.18);border-radius:16px;padding:18px 20px;margin:12px 0;box-shadow:0 4px 40px rgba(0,0,0,.5)}");
            sb.Append("table{border-collapse:collapse;width:100%}td,th{border-bottom:1px solid rgba(0,212,255,.12);padding:7px 9px;vertical-align:top;text-align:left}th{color:#00d4ff;font-family:Syne,sans-serif}");
            sb.Append(".n{color:#8899bb;font-size:.9rem}.hint{color:#8899bb;font-size:.9rem}.warn{background:rgba(240,192,64,.12);border:1px solid rgba(240,192,64,.35);padding:8px 12px;border-radius:8px}li{margin:.25em 0}");
            sb.Append("</style></head><body><div class=\"wrap\">");
            sb.Append("<div class=\"card\"><h1>Umstiegs-Check: Bericht</h1><p class=\"n\">Erstellt " + E(Stamp(s.When)) + " mit BELMEZA Umstiegs-Check " + Version + ". Nur lesend erstellt, nichts installiert, nichts verändert. " + E(ListInfo(alt)) + ".</p>");
            // Both branches close the first card, which was opened in the header line above.
            if (full) sb.Append("<p class=\"warn\">Dieser Bericht enthält Namen und Seriennummern unmaskiert. Nicht öffentlich teilen.</p></div>");
            else sb.Append("<p class=\"n\">Namen und Seriennummern sind maskiert.</p></div>");

            // A second card opens here and holds every later section; it is closed only in the
            // final line together with the wrapper.
            sb.Append("<div class=\"card\"><h2>Zusammenfassung</h2><p>" + E(SummaryLine(s, alt)) + "</p>");

            sb.Append("<h2>System</h2><table>");
            foreach (var it in SystemItems(s, full))
                sb.Append("<tr><td>" + E(it.Key) + "</td><td>" + E(it.Value) + "</td></tr>");
            sb.Append("</table>");

            sb.Append("<h2>Hardware (Hinweise ohne Zusage)</h2><table><tr><th>Bereich</th><th>Gerät</th><th>Hardware-ID</th><th>Hinweis</th></tr>");
            foreach (var d in s.Devices)
                sb.Append("<tr><td>" + E(d.Category) + "</td><td>" + E(d.Name + (d.Detail.Length > 0 ? " (" + d.Detail + ")" : "")) +
                          "</td><td>" + E(d.HwId) + "</td><td class=\"hint\">" + E(HwHints.For(d)) + "</td></tr>");
            sb.Append("</table>");

            sb.Append("<h2>Programme und Linux-Alternativen</h2><table><tr><th>Programm</th><th>Version</th><th>Einordnung</th><th>Alternativen</th><th>Hinweis</th></tr>");
            // Unlike the text report, name and version go in separate columns instead of using
            // Title.
            foreach (var r in Rows(s, alt))
                sb.Append("<tr><td>" + E(r.P.Name) + "</td><td>" + E(r.P.Version) + "</td><td>" + E(r.StatusLabel) + "</td><td>" + E(r.M.Alternatives) + "</td><td class=\"hint\">" + E(r.M.Note) + "</td></tr>");
            sb.Append("</table>");

            sb.Append("<h2>Daten (Größe der Benutzerordner)</h2>");
            // Same rule as the text report, except a finished scan with no folders still gets an
            // empty table header.
            if (!s.FoldersDone && s.Folders.Count == 0) sb.Append("<p>Nicht berechnet.</p>");
            else
            {
                sb.Append("<table><tr><th>Ordner</th><th>Größe</th><th>Dateien</th><th>Nur in der Cloud</th><th>Hinweis</th></tr>");
                foreach (var f in s.Folders)
                    sb.Append("<tr><td>" + E(f.Label) + "</td><td>" + E(Util.Bytes(f.Bytes)) + "</td><td>" + f.Files + "</td><td>" + (f.CloudFiles > 0 ? E(f.CloudFiles + " Dateien, " + Util.Bytes(f.CloudBytes)) : "") + "</td><td class=\"hint\">" + E(f.Error) + "</td></tr>");
                sb.Append("</table>");
            }

            sb.Append("<h2>Vor einem Umstieg</h2><ul>");
            foreach (var c in Checklist) sb.Append("<li>" + E(c) + "</li>");
            sb.Append("</ul>");

            if (s.Notes.Count > 0)
            {
                sb.Append("<h2>Lesehinweise</h2><ul>");
                foreach (var n in s.Notes) sb.Append("<li>" + E(n) + "</li>");
                sb.Append("</ul>");
            }
            sb.Append("<h2>Grenzen</h2><ul>");
            foreach (var l in Limits) sb.Append("<li>" + E(l) + "</li>");
            // Closes the second card, the wrap container and the document.
            sb.Append("</ul></div></div></body></html>");
            return sb.ToString();
        }

        // ---------- Vorgaben ----------

        public static readonly string[] Checklist = new string[] {
            "Daten sichern: Dokumente, Bilder, E-Mails, Browser-Lesezeichen und Passwörter auf ein externes Laufwerk kopieren und die Sicherung prüfen.",
            "Wenn das Laufwerk mit BitLocker verschlüsselt ist: Wiederherstellungsschlüssel aufbewahren, bevor Firmware-Einstellungen oder Partitionen verändert werden.",
            "Lizenzschlüssel und Anmeldedaten von Programmen notieren, die Sie weiter nutzen wollen (zum Beispiel Office, Spiele, Verträge für Online-Dienste).",
            "Vor dem Umstieg ein Linux-Live-System vom USB-Stick starten und prüfen, ob WLAN, Grafik, Drucker, Ton und Fingerabdruckleser funktionieren.",
            "Wichtige Programme einzeln mit der Alternative ausprobieren, zum Beispiel mit echten Dateien (als Kopie)." };

        /// <summary>
        /// Shared by both outputs and printed in array order as bullet points.
        /// </summary>
        public static readonly string[] Limits = new string[] {
            "Dieser Bericht ist eine Orientierung und macht keine Aussage über Treiber oder Funktionen unter Linux. Hardware-Hinweise sind allgemeine Hinweise ohne Zusage.",
            "Die Alternativenliste ist von Hand zusammengestellt, unverbindlich und ohne Gewähr. Programme, die nicht in der Liste stehen, sind nicht automatisch ungeeignet.",
            "Microsoft-Store-Apps und portable Programme werden nicht erkannt. Nicht erkannte oder virtuelle Geräte können fehlen oder zusätzlich erscheinen.",
            "Das Programm installiert kein Linux, partitioniert nichts und sichert keine Daten." };

        /// <summary>
        /// Ranking used by Rows, from most to least directly usable. Sys is left out on purpose of
        /// this list, so it falls to the fallback rank 99.
        /// </summary>
        static readonly Status[] Order = new Status[] { Status.Linux, Status.Alt, Status.Web, Status.Wine, Status.Keine, Status.Unknown };
    }
}
