/*
 * Checks Report directly on a small hand-built snapshot and a six-rule list, one rule for each
 * status. It tests how rows are ordered and filtered, the counts in the summary, which statuses
 * need review, how sensitive values are masked, and how the HTML output escapes values. The local
 * Pc helper builds programs with empty version and publisher and three system items, two of them
 * sensitive.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace TortaNor.Tests
{
    /// <summary>The report: row order, the summary, masking and HTML encoding.</summary>
    public class ReportTests
    {
        /// <summary>
        /// Each rule has a one-word key, so a program name containing that word takes that rule's
        /// status.
        /// </summary>
        static readonly AltList List = AltList.Parse(
            "# Stand: 01.12.2026\n" +
            "Treiber | SYS | - | -\n" +
            "Linuxprog | LINUX | - | -\n" +
            "Altprog | ALT | Ersatz <neu> | Hinweis & mehr\n" +
            "Webprog | WEB | - | -\n" +
            "Wineprog | WINE | - | -\n" +
            "Keineprog | KEINE | - | -\n", "Testliste");

        static Snapshot Pc(params string[] programs)
        {
            Snapshot s = new Snapshot();
            s.Programs = programs.Select(p => new ProgramEntry(p, "", "")).ToList();
            s.System.Add(new Item("Modell", "EliteBook"));
            s.System.Add(new Item("Seriennummer (BIOS)", "5CG1234XYZ", true));
            s.System.Add(new Item("Benutzername", "Anna", true));
            return s;
        }

        [Fact]
        public void RowsOrderByStatusThenNameAndLeaveOutSystemComponents()
        {
            // The names mix all statuses and include two unmatched ones, so both the status order
            // and the name order within a status can be seen.
            Snapshot s = Pc("zeta Unbekannt", "Keineprog", "b Linuxprog", "Treiber X", "Wineprog", "Webprog", "Altprog", "a Linuxprog", "Alpha Unbekannt");
            // The status order is Linux, Alt, Web, Wine, Keine, then Unknown, and within a status
            // names are sorted, so "a Linuxprog" comes before "b Linuxprog".
            Assert.Equal(new[] { "a Linuxprog", "b Linuxprog", "Altprog", "Webprog", "Wineprog", "Keineprog", "Alpha Unbekannt", "zeta Unbekannt" },
                Report.Rows(s, List).Select(r => r.P.Name));
            // With the third argument set, the SYS row is included and sorts last.
            Assert.Equal("Treiber X", Report.Rows(s, List, true).Last().P.Name);
            // Nine names minus one SYS program gives the eight counted; 2 + 1 + 1 + 2 + 2 = 8.
            Assert.Equal("8 Programme erfasst: 2 gibt es auch für Linux, 1 mit Alternative, 1 im Browser nutzbar, 2 ohne bekannte Alternative, " +
                "2 nicht in der Liste erfasst. 1 Systemkomponenten und Treiber sind nicht aufgeführt.", Report.SummaryLine(s, List));
        }

        [Fact]
        public void NeedsReviewTakesUnknownUnavailableAndWine()
        {
            // Everything that is not Unknown, Wine or Keine is filtered out, and the input order
            // is kept.
            Assert.Equal(new[] { Status.Unknown, Status.Wine, Status.Keine },
                new[] { Status.Unknown, Status.Linux, Status.Alt, Status.Web, Status.Wine, Status.Keine, Status.Sys }.Where(Report.NeedsReview).ToArray());
        }

        [Fact]
        public void SensitiveValuesAreMaskedUnlessFull()
        {
            Snapshot s = Pc();
            // The model is not sensitive and stays as it is; the serial number keeps its last two
            // characters, and the user name, at four characters, becomes four asterisks.
            Assert.Equal(new[] { "EliteBook", "****YZ", "****" }, Report.SystemItems(s, false).Select(i => i.Value));
            string masked = Report.ToText(s, List, false);
            Assert.Contains("Sensible Daten (Namen, Seriennummern): maskiert", masked);
            Assert.DoesNotContain("5CG1234XYZ", masked);
            string full = Report.ToText(s, List, true);
            Assert.Contains("Sensible Daten (Namen, Seriennummern): ENTHALTEN - Bericht nicht öffentlich teilen", full);
            Assert.Contains("\nSeriennummer (BIOS): 5CG1234XYZ\nBenutzername: Anna\n", full);
        }

        [Fact]
        public void HtmlEncodesEveryValue()
        {
            Snapshot s = Pc("Altprog <script>");
            s.Devices.Add(new HwDevice("Grafik", "GPU \"X\" & Co", "PCI\\VEN_10DE"));
            // FoldersDone is set on the next line, so the folder table is written even though no
            // scan ran.
            s.Folders.Add(new FolderSize { Label = "Bilder", Bytes = 1536, Files = 2, Error = "3 Einträge <nicht> lesbar" });
            s.FoldersDone = true;
            string html = Report.ToHtml(s, List, false);
            // Both the program name and the rule's alternative and note text are escaped.
            Assert.Contains("<tr><td>Altprog &lt;script&gt;</td><td></td><td>Alternative vorhanden</td><td>Ersatz &lt;neu&gt;</td><td class=\"hint\">Hinweis &amp; mehr</td></tr>", html);
            Assert.Contains("<tr><td>Grafik</td><td>GPU &quot;X&quot; &amp; Co</td><td>PCI\\VEN_10DE</td>", html);
            // 1536 bytes is shown as 1,5 KB, and the non-ASCII ä is written as the numeric entity
            // &#228;.
            Assert.Contains("<tr><td>Bilder</td><td>1,5 KB</td><td>2</td><td></td><td class=\"hint\">3 Eintr&#228;ge &lt;nicht&gt; lesbar</td></tr>", html);
            Assert.DoesNotContain("<script>", html);
        }
    }
}
