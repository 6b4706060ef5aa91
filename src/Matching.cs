/*
 * Supplies text helpers and the alternatives table used to classify installed programs.
 * AltList.Parse turns pipe-separated lines into AltRule objects, whose search keys are split
 * beforehand into lowercase words by Util.Tokens. Classify tokenizes a program name the same way
 * and returns the first rule, in file order, whose key appears as a contiguous run of words. A
 * name that matches nothing gets an AltMatch with Matched false and Status.Unknown. Util also
 * formats byte counts, shortens hardware ids and masks identifiers.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TortaNor
{
    public static class Util
    {
        // maskiert Seriennummern und andere Kennungen, nur die letzten zwei Zeichen bleiben sichtbar
        public static string Mask(string v)
        {
            // Null becomes an empty string. Up to four characters are hidden completely, and
            // longer values keep their last two; for example, "ABC12345" becomes "****45".
            if (string.IsNullOrEmpty(v)) return v ?? "";
            if (v.Length > 4) return "****" + v.Substring(v.Length - 2);
            return "****";
        }

        // zerlegt einen Text in Wörter aus Buchstaben und Ziffern, groß/klein ist gleich, Umlaute und Akzente bleiben drin
        public static string[] Tokens(string s)
        {
            // Any character that is not a letter or digit ends a word, and empty words are never
            // produced; for example, "Notepad++ 8.6" gives notepad, 8 and 6.
            List<string> words = new List<string>();
            StringBuilder sb = new StringBuilder();
            foreach (char c in (s ?? "").ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else if (sb.Length > 0) { words.Add(sb.ToString()); sb.Clear(); }
            }
            if (sb.Length > 0) words.Add(sb.ToString());
            return words.ToArray();
        }

        public static string Bytes(double b)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
            int i = 0;
            // Divides by 1024 until the value is below 1024 or the unit reaches PB. Bytes are
            // shown as whole numbers, larger units with up to two decimals and a German decimal
            // comma; for example, 1536 gives "1,5 KB".
            while (b >= 1024 && i < units.Length - 1) { b /= 1024; i++; }
            return b.ToString(i == 0 ? "0" : "0.##", CultureInfo.GetCultureInfo("de-DE")) + " " + units[i];
        }

        // Kurzform einer Windows-Hardware-ID: Bus mit Hersteller- und Gerätekennung
        public static string ShortHwId(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            string s = id.Trim();
            int a = s.IndexOf('\\');             // PCI\VEN_8086&DEV_1502&...\3 -> PCI\VEN_8086&DEV_1502 ; USB\VID_0BB4&PID_0FFF\x -> USB\VID_0BB4&PID_0FFF
            // An id without a second backslash is kept whole.
            if (a >= 0) { int b = s.IndexOf('\\', a + 1); if (b >= 0) s = s.Substring(0, b); }
            // Revision, subsystem and class-code fields are removed wherever they remain; for
            // example, "PCI\VEN_8086&DEV_1502&REV_04" becomes "PCI\VEN_8086&DEV_1502".
            s = Regex.Replace(s, @"&(REV|SUBSYS|CC)_[0-9A-Fa-f]+", "");
            return s;
        }

        // aus einer USB-Hardware-ID VID:PID (z. B. "04f2:b6aa")
        public static string UsbId(string hwId)
        {
            // Takes the first VID_ field and the next PID_ field after it, so
            // "USB\VID_0BB4&PID_0FFF" gives "0bb4:0fff". It returns "" if either field is missing.
            Match m = Regex.Match(hwId ?? "", @"VID_([0-9A-Fa-f]{4}).*?PID_([0-9A-Fa-f]{4})");
            if (!m.Success) return "";
            return (m.Groups[1].Value + ":" + m.Groups[2].Value).ToLowerInvariant();
        }

        // Dateien, die nur in der Cloud liegen: Abruf bei Datenzugriff, Abruf beim Öffnen, offline
        public static bool IsCloudOnly(System.IO.FileAttributes a)
        {
            return (a & (System.IO.FileAttributes)(0x00400000 | 0x00040000 | 0x00001000)) != 0;
        }
    }

    // =====================================================================
    // Alternativen-Tabelle (alternativen.txt neben dem Programm)
    //
    // Format je Zeile (senkrechter Strich | zwischen den Spalten):
    //   Suchbegriffe | Status | Alternative(n) | Hinweis
    // Alle Wörter eines Suchbegriffs müssen in dieser Reihenfolge im Programmnamen
    // vorkommen (nur ganze Wörter, Groß/Klein egal, Umlaute bleiben). Mehrere Suchbegriffe je
    // Zeile durch ";" getrennt. Statuswerte: LINUX, ALT, WEB, WINE, KEINE, SYS. "-" steht für leer.
    // Kommentarzeilen beginnen mit #, "# Stand: TT.MM.JJJJ" wird als Stand gemerkt.
    // =====================================================================
    public enum Status { Unknown, Linux, Alt, Web, Wine, Keine, Sys }

    /// <summary>
    /// Any one of the Keys matching is enough. Alternatives and Note hold "" when the file column
    /// was "-".
    /// </summary>
    public sealed class AltRule
    {
        public Status Status;
        public List<string[]> Keys = new List<string[]>();   // mehrere Suchbegriffe, jeder ist eine Folge von Wörtern
        public string Alternatives = "";
        public string Note = "";
    }

    /// <summary>
    /// A default instance means that no rule matched: Matched is false, Status is Unknown and the
    /// texts are empty.
    /// </summary>
    public sealed class AltMatch
    {
        public bool Matched;
        public Status Status = Status.Unknown;
        public string Alternatives = "";
        public string Note = "";
    }

    public sealed class AltList
    {
        public string Date = "";
        public string Source = "";
        public List<AltRule> Rules = new List<AltRule>();
        public List<string> Errors = new List<string>();

        /// <summary>
        /// Unknown and any unlisted value fall through to the default text.
        /// </summary>
        public static string Label(Status s)
        {
            switch (s)
            {
                case Status.Linux: return "Gibt es auch für Linux";
                case Status.Alt:   return "Alternative vorhanden";
                case Status.Web:   return "Im Browser nutzbar";
                case Status.Wine:  return "Keine bekannte Alternative, Wine ungewiss";
                case Status.Keine: return "Keine bekannte Alternative";
                case Status.Sys:   return "Systemkomponente oder Treiber";
                default:           return "Nicht in der Liste erfasst";
            }
        }

        private static bool TryStatus(string code, out Status s)
        {
            // Case and surrounding spaces are ignored, so " linux " is accepted. Unrecognized
            // codes yield false and Unknown.
            switch ((code ?? "").Trim().ToUpperInvariant())
            {
                case "LINUX": s = Status.Linux; return true;
                case "ALT":   s = Status.Alt; return true;
                case "WEB":   s = Status.Web; return true;
                case "WINE":  s = Status.Wine; return true;
                case "KEINE": s = Status.Keine; return true;
                case "SYS":   s = Status.Sys; return true;
                default:      s = Status.Unknown; return false;
            }
        }

        public static AltList Parse(string text, string source)
        {
            AltList list = new AltList { Source = source ?? "" };
            int lineNo = 0;
            // Carriage returns are removed first, so CRLF and LF files split alike. Line numbers
            // count every physical line, blanks and comments included, so error messages point at
            // the real file line.
            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                lineNo++;
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("#"))
                {
                    // Only a dd.mm.yyyy date right after "Stand:" is taken. A later matching
                    // comment overwrites an earlier one.
                    Match m = Regex.Match(line, @"^#\s*Stand:\s*(\d{2}\.\d{2}\.\d{4})");
                    if (m.Success) list.Date = m.Groups[1].Value;
                    continue;
                }
                string[] parts = line.Split('|').Select(p => p.Trim()).ToArray();
                // A fourth column is the note, and any further columns are ignored. A rejected
                // line is recorded in Errors and skipped, so parsing always continues.
                if (parts.Length < 3) { list.Errors.Add("Zeile " + lineNo + ": zu wenige Spalten"); continue; }
                Status st;
                if (!TryStatus(parts[1], out st)) { list.Errors.Add("Zeile " + lineNo + ": unbekannter Status '" + parts[1] + "'"); continue; }
                AltRule rule = new AltRule { Status = st, Alternatives = (parts[2] == "-" ? "" : parts[2]), Note = (parts.Length > 3 && parts[3] != "-") ? parts[3] : "" };
                // For example, "Adobe Reader; Acrobat Reader DC" gives the keys adobe reader and
                // acrobat reader dc. A term without letters or digits, such as "-", yields no
                // tokens and is dropped.
                foreach (string k in parts[0].Split(';'))
                {
                    string[] toks = Util.Tokens(k);
                    if (toks.Length > 0) rule.Keys.Add(toks);
                }
                if (rule.Keys.Count == 0) { list.Errors.Add("Zeile " + lineNo + ": keine Suchbegriffe"); continue; }
                list.Rules.Add(rule);
            }
            return list;
        }

        private static bool ContainsSeq(string[] hay, string[] key)
        {
            // Looks for key as a contiguous run inside hay, and a key longer than hay cannot
            // match. Tokens are compared exactly, which works because both sides come lowercased
            // from Util.Tokens.
            for (int i = 0; i + key.Length <= hay.Length; i++)
            {
                bool ok = true;
                for (int j = 0; j < key.Length; j++) if (hay[i + j] != key[j]) { ok = false; break; }
                if (ok) return true;
            }
            return false;
        }

        public AltMatch Classify(string programName)
        {
            // Rules are tried in list order, and their keys in order, so an earlier, broader rule
            // wins over a later, more specific one. For example, "Mozilla Firefox (x64)" matches
            // the key firefox, but not fire fox, because only whole words count.
            string[] hay = Util.Tokens(programName);
            foreach (AltRule r in Rules)
                foreach (string[] k in r.Keys)
                    if (ContainsSeq(hay, k))
                        return new AltMatch { Status = r.Status, Alternatives = r.Alternatives, Note = r.Note, Matched = true };
            return new AltMatch();
        }
    }
}
