/*
 * Loads the alternatives table, preferring alternativen.txt beside the executable and otherwise
 * the assembly resource of the same name, both parsed by AltList.Parse. The out parameter carries
 * one German warning line that explains why the file was partly skipped or not used. It stays null
 * when the file loads cleanly or is simply absent.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Windows.Forms;

namespace TortaNor
{
    // Programmversion und Laden der Alternativen-Tabelle.
    // Fehlt die Datei alternativen.txt neben dem Programm oder ist sie fehlerhaft,
    // verwendet das Programm die eingebaute Kopie der Liste und zeigt eine Hinweiszeile.
    public static class App
    {
        public const string Version = "1.1.1";
        public const string ListFile = "alternativen.txt";

        public static AltList LoadAlternatives(out string warning)
        {
            warning = null;
            try
            {
                string dir = Path.GetDirectoryName(Application.ExecutablePath) ?? ".";
                string path = Path.Combine(dir, ListFile);
                if (File.Exists(path))
                {
                    AltList list = AltList.Parse(File.ReadAllText(path, Encoding.UTF8), "alternativen.txt (neben der Programmdatei)");
                    // A file counts as usable once it yields at least one rule, even if other
                    // lines failed; the warning gives the error count but quotes only the first
                    // error.
                    if (list.Rules.Count > 0)
                    {
                        if (list.Errors.Count > 0)
                            warning = "Die Datei alternativen.txt enthält " + list.Errors.Count + " fehlerhafte Zeile(n), diese werden übersprungen (" + list.Errors[0] + ").";
                        return list;
                    }
                    warning = "Die Datei alternativen.txt ist leer oder fehlerhaft, die eingebaute Liste wird verwendet.";
                }
            }
            catch (Exception ex)
            {
                warning = "Die Datei alternativen.txt konnte nicht gelesen werden (" + ex.Message + "), die eingebaute Liste wird verwendet.";
            }

            // This is reached when the file is missing, yields no rules or throws. A missing
            // resource gives an empty list with no rules.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ListFile))
            {
                if (s == null)
                    return new AltList { Source = "keine Liste gefunden" };
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                    return AltList.Parse(r.ReadToEnd(), "eingebaute Liste");
            }
        }
    }
}
