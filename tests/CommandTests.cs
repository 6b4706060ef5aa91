/*
 * Runs the built program with the options that need no PC data and checks the exit code and the
 * exact console text. Exe.Run is given a null environment, and the tests show that the program
 * then reads the list file beside itself. Exit code 0 means success and 2 means bad usage; the
 * exact output checks fix the line layout that users see.
 */
using System.IO;
using Xunit;

namespace TortaNor.Tests
{
    /// <summary>The typed commands that need no PC: help, version, the list and a look-up.</summary>
    public class CommandTests
    {
        /// <summary>
        /// One line of the usage text, used to check that the help lists the look-up option both
        /// when asked for and after an unknown option.
        /// </summary>
        const string Usage = "  TortaNor.exe --lookup <Programmname>          Einordnung eines Programmnamens in der Alternativenliste\n";

        [Fact]
        public void HelpPrintsUsage()
        {
            // Both spellings of the help option must give the same result.
            foreach (string option in new[] { "--help", "/?" })
            {
                Exe.Result r = Exe.Run(null, option);
                Assert.Equal(0, r.Code);
                Assert.StartsWith("TortaNor 1.2.3 - Windows-Rechner vor einem Linux-Umstieg lesend prüfen\n", r.Out);
                Assert.Contains(Usage, r.Out);
            }
        }

        [Fact]
        public void VersionPrintsVersion()
        {
            Exe.Result r = Exe.Run(null, "--version");
            Assert.Equal(0, r.Code);
            Assert.Equal("TortaNor 1.2.3\n", r.Out);
        }

        [Fact]
        public void UnknownOptionRepeatsHelpAndFails()
        {
            Exe.Result r = Exe.Run(null, "--bogus");
            Assert.Equal(2, r.Code);
            // An unknown option prints its own message and a blank line, then the full help, and
            // ends with exit code 2.
            Assert.StartsWith("Unbekannte Option: --bogus\n\nTortaNor 1.2.3", r.Out);
            Assert.Contains(Usage, r.Out);
        }

        [Fact]
        public void AlternativesShowsTheShippedList()
        {
            AltList shipped = AltList.Parse(File.ReadAllText(Path.Combine(Exe.Top, "src", "alternativen.txt")), "");
            Exe.Result r = Exe.Run(null, "--alternatives");
            Assert.Equal(0, r.Code);
            Assert.StartsWith("Alternativenliste: Stand " + shipped.Date + ", Quelle: alternativen.txt (neben der Programmdatei), "
                + shipped.Rules.Count + " Einträge\n", r.Out);
            // The shipped list must parse without a single error, and its rule count must stay
            // between 30 and 60.
            Assert.Empty(shipped.Errors);
            Assert.InRange(shipped.Rules.Count, 30, 60);
            Assert.Contains("\nfirefox  ->  Gibt es auch für Linux\n", r.Out);
            Assert.Contains("\nmicrosoft office; microsoft 365  ->  Alternative vorhanden: LibreOffice, OnlyOffice\n", r.Out);
            // The header plus one line per rule and nothing else, so the shipped list produces no
            // notes.
            Assert.Equal(shipped.Rules.Count + 1, r.Out.TrimEnd('\n').Split('\n').Length);
        }

        [Fact]
        public void LookupClassifiesANameGivenAsSeveralArguments()
        {
            // The name is given as two arguments, and they are joined with a space before
            // matching; the note of the rule follows in parentheses.
            Exe.Result r = Exe.Run(null, "--lookup", "Mozilla", "Firefox");
            Assert.Equal(0, r.Code);
            Assert.Equal("Mozilla Firefox  ->  Gibt es auch für Linux (Lesezeichen und Passwörter über das Firefox-Konto mitnehmen)\n", r.Out);
        }

        [Fact]
        public void LookupOfAnUnlistedNameSaysSo()
        {
            Exe.Result r = Exe.Run(null, "--lookup", "Contoso Etikettendruck");
            Assert.Equal(0, r.Code);
            // An unlisted name is not an error; it still ends with exit code 0.
            Assert.Equal("Contoso Etikettendruck  ->  Nicht in der Liste erfasst\n", r.Out);
        }

        [Fact]
        public void LookupWithoutNameFails()
        {
            Exe.Result r = Exe.Run(null, "--lookup");
            Assert.Equal(2, r.Code);
            Assert.Equal("Fehler: Programmname fehlt.\n", r.Out);
        }
    }
}
