/*
 * Loads the replacement list, preferring alternativen.txt beside the executable and otherwise the
 * copy embedded as a manifest resource. The out parameter reports why the file was not used or how
 * many of its lines were skipped.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace TortaNor
{
    public static class App
    {
        public const string Version = "1.2.3";
        public const string ListFile = "alternativen.txt";

        /// <summary>Load the external list file (same location as the exe). Falls back to the embedded list.</summary>
        public static AltList LoadAlternatives(out string warning)
        {
            // warning stays null when the external file is simply absent. A warning set below is
            // kept when the method falls back, so a caller can show it together with the embedded
            // list.
            warning = null;
            try
            {
                string exeDir = Path.GetDirectoryName(Application.ExecutablePath) ?? ".";
                string path = Path.Combine(exeDir, ListFile);
                if (File.Exists(path))
                {
                    string text = File.ReadAllText(path, Encoding.UTF8);
                    AltList fromFile = AltList.Parse(text, "alternativen.txt (neben der Programmdatei)");
                    // A file that parses to zero rules counts as unusable even though it exists,
                    // and control falls through to the embedded list.
                    if (fromFile.Rules.Count > 0)
                    {
                        if (fromFile.Errors.Count > 0)
                        {
                            warning = "Die Datei alternativen.txt enthält " + fromFile.Errors.Count
                                + " fehlerhafte Zeile(n), diese werden übersprungen (" + fromFile.Errors[0] + ").";
                        }
                        return fromFile;
                    }
                    warning = "Die Datei alternativen.txt ist leer oder fehlerhaft, die eingebaute Liste wird verwendet.";
                }
            }
            catch (Exception ex)
            {
                warning = "Die Datei alternativen.txt konnte nicht gelesen werden (" + ex.Message + "), die eingebaute Liste wird verwendet.";
            }

            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ListFile))
            {
                // With no resource either, an empty list is returned whose Source describes the
                // situation, so callers still get a non-null AltList.
                if (s == null) return new AltList { Source = "keine Liste gefunden" };
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                    return AltList.Parse(r.ReadToEnd(), "eingebaute Liste");
            }
        }
    }
}
