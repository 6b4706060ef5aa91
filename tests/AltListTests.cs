/*
 * Checks how the list of alternatives is read from text and how program names are matched against
 * it, then runs a copy of the built program with its own list file. The parse tests feed text
 * straight to AltList.Parse and inspect the rules, the date and the per-line errors. The last two
 * tests copy the build output into a fresh folder so that the program reads the list file written
 * beside it, not the one shipped with the build.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TortaNor.Tests
{
    /// <summary>Reading the list of alternatives, classifying names, and which list the program loads.</summary>
    public class AltListTests
    {
        [Fact]
        public void ParseKeepsStandAndRulesAndNamesBadLines()
        {
            AltList list = AltList.Parse(
                "# Stand: 1.2.2026\r\n" +
                "# Stand: 24.11.2026\r\n" +
                "Foo Bar; +++; Baz | alt | - | -\r\n" +
                "nur | zwei\r\n" +
                "Qux | VIELLEICHT | x\r\n" +
                "\r\n" +
                "+++; ... | LINUX | x\r\n" +
                "Zeta | SYS | Ersatz | Hinweis | mehr\r\n", "Test");
            // When two Stand comments appear, the later one sets the date.
            Assert.Equal("24.11.2026", list.Date);
            Assert.Equal("Test", list.Source);
            Assert.Equal(new[] { "Zeile 4: zu wenige Spalten", "Zeile 5: unbekannter Status 'VIELLEICHT'", "Zeile 7: keine Suchbegriffe" }, list.Errors);
            Assert.Equal(2, list.Rules.Count);
            AltRule first = list.Rules[0];
            Assert.Equal(Status.Alt, first.Status);
            // Keys are split at ';', lowercased and broken into words; "+++" holds no word and is
            // dropped, and the lowercase status "alt" is still read as ALT.
            Assert.Equal(new[] { "foo bar", "baz" }, first.Keys.Select(k => string.Join(" ", k)));
            // A lone "-" in the alternatives or note column becomes an empty string.
            Assert.Equal("", first.Alternatives);
            Assert.Equal("", first.Note);
            Assert.Equal("Ersatz", list.Rules[1].Alternatives);
            Assert.Equal("Hinweis", list.Rules[1].Note);
        }

        [Fact]
        public void ClassifyMatchesWholeWordsInOrderAndTheFirstRuleWins()
        {
            // The rules are ordered from most to least specific, because the first rule that
            // matches decides.
            AltList list = AltList.Parse(
                "Microsoft Office Viewer | KEINE | - | -\n" +
                "Microsoft Office | ALT | LibreOffice | -\n" +
                "Office | WEB | - | -\n", "Test");
            // The three-word key matches first, so the later two-word and one-word rules are never
            // consulted.
            Assert.Equal(Status.Keine, list.Classify("Microsoft Office Viewer 2010").Status);
            // The hyphen separates words, so the two-word key still matches, while the three-word
            // key fails for lack of its third word.
            AltMatch office = list.Classify("Microsoft-Office 365 ProPlus");
            Assert.True(office.Matched);
            Assert.Equal(Status.Alt, office.Status);
            Assert.Equal("LibreOffice", office.Alternatives);
            // The words are reversed, so the two-word key no longer matches in order and only the
            // one-word key is left.
            Assert.Equal(Status.Web, list.Classify("Office Microsoft").Status);
            // The words are neither separated nor complete: "officer" is not the word "office", so
            // no rule matches and the status stays Unknown.
            AltMatch none = list.Classify("MicrosoftOffice Officer");
            Assert.False(none.Matched);
            Assert.Equal(Status.Unknown, none.Status);
        }

        /// <summary>A copy of the program in a folder of its own, with the list file given.</summary>
        static Exe.Result AlternativesBeside(string listFile)
        {
            // Only .exe and .dll files are copied, so the program can only find the list file
            // written on the next line.
            string dir = Exe.TempDir();
            foreach (string f in Directory.GetFiles(Path.Combine(Exe.Top, "src", "bin", "Debug", "net48")))
                if (f.EndsWith(".exe") || f.EndsWith(".dll")) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            File.WriteAllText(Path.Combine(dir, "alternativen.txt"), listFile);
            return Exe.RunExe(Path.Combine(dir, "TortaNor.exe"), null, "--alternatives");
        }

        [Fact]
        public void AFileBesideTheProgramIsUsedAndItsFaultyLinesAreReported()
        {
            Exe.Result r = AlternativesBeside("# Stand: 02.01.2027\nEigenes Programm | LINUX | - | -\nkaputt\nauch | FALSCH | x\n");
            Assert.Equal(0, r.Code);
            Assert.Equal(
                "Hinweis: Die Datei alternativen.txt enthält 2 fehlerhafte Zeile(n), diese werden übersprungen (Zeile 3: zu wenige Spalten).\n" +
                "Alternativenliste: Stand 02.01.2027, Quelle: alternativen.txt (neben der Programmdatei), 1 Einträge\n" +
                "eigenes programm  ->  Gibt es auch für Linux\n", r.Out);
        }

        [Fact]
        public void AFileWithoutRulesFallsBackToTheBuiltInList()
        {
            // The expected date and count are taken from the shipped list file, so this test keeps
            // passing when that file changes.
            AltList shipped = AltList.Parse(File.ReadAllText(Path.Combine(Exe.Top, "src", "alternativen.txt")), "");
            // A comment and a broken line leave zero rules, and zero rules triggers the fallback
            // even though the file exists.
            Exe.Result r = AlternativesBeside("# nur ein Kommentar\nkaputt\n");
            Assert.Equal(0, r.Code);
            Assert.StartsWith(
                "Hinweis: Die Datei alternativen.txt ist leer oder fehlerhaft, die eingebaute Liste wird verwendet.\n" +
                "Alternativenliste: Stand " + shipped.Date + ", Quelle: eingebaute Liste, " + shipped.Rules.Count + " Einträge\n", r.Out);
        }
    }
}
