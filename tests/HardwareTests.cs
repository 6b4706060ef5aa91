/*
 * Runs --hardware and --export against prepared PC data and checks the printed devices, the hints
 * and the saved reports. Firmware is read from the machine running the tests, so the expected
 * firmware and Secure Boot lines follow that machine's boot mode. The Export helper writes the
 * report outside HOME, checks the saved message, and returns the file text with CRLF turned into
 * LF so that the assertions can use \n.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TortaNor.Tests
{
    /// <summary>--hardware and --export on the PC of tests/data, through the WMI stand-in.</summary>
    public class HardwareTests
    {
        /// <summary>
        /// The expected firmware text depends on whether the test host booted with UEFI, because
        /// the program reports that mode for the machine it runs on.
        /// </summary>
        static readonly string Firmware = Directory.Exists("/sys/firmware/efi") ? "UEFI" : "Legacy-BIOS";

        static string Export(Dictionary<string, string> env, params string[] args)
        {
            // The report goes one folder above HOME, named after the format, for example
            // "bericht.txt" for "txt".
            string file = Path.Combine(env["HOME"], "..", "bericht." + args[0]);
            // The first argument is the format, and the rest are appended after the file name, so
            // extra options such as --no-folders come last.
            Exe.Result r = Exe.Run(env, new[] { "--export", args[0], file }.Concat(args.Skip(1)).ToArray());
            Assert.Equal(0, r.Code);
            // The message names the full path, so the relative ".." in the file name has to be
            // resolved.
            Assert.StartsWith("Bericht gespeichert: " + Path.GetFullPath(file), r.Out);
            return File.ReadAllText(file).Replace("\r\n", "\n");
        }

        [Fact]
        public void HardwareListsEachDeviceWithItsHint()
        {
            Exe.Result r = Exe.Run(Pc.Env(), "--hardware");
            Assert.Equal(0, r.Code);
            Assert.Contains("[WLAN] Intel(R) Wi-Fi 6 AX201 160MHz  ID: PCI\\VEN_8086&DEV_A0F0\n    Hinweis: Intel-WLAN-Chips werden häufig", r.Out);
            Assert.Contains("[Drucker] HP OfficeJet Pro 9010 series PCL-3 (Netzwerkdrucker)\n    Hinweis: Drucken unter Linux läuft über CUPS.", r.Out);
            // With a USB ID present, the hint names the ID in lowercase vendor:product form, so
            // USB\VID_06CB&PID_00F0 becomes 06cb:00f0.
            Assert.Contains("[Fingerabdruck] Synaptics WBDI  ID: USB\\VID_06CB&PID_00F0\n    Hinweis: Die Unterstützung hängt vom Gerät ab. Das Projekt libfprint führt eine Liste unterstützter Fingerabdruckleser; suchen Sie nach der USB-ID 06cb:00f0.", r.Out);
            Assert.Contains("[Firmware] " + Firmware + " (Version T37 Ver. 01.15.00)\n", r.Out);
            Assert.Contains("[Secure Boot] aktiv\n    Hinweis: Secure Boot ist aktiv.", r.Out);
            Assert.Contains("[TPM] Trusted Platform Module 2.0\n", r.Out);
            // Twelve bracketed device lines, the same count that Collector returns.
            Assert.Equal(12, r.Out.Split('\n').Count(l => l.StartsWith("[")));
            Assert.EndsWith("\nHinweis: Microsoft-Store-Apps und portable Programme werden nicht erfasst.\n", r.Out);
        }

        [Fact]
        public void HardwareWithoutWmiListsFirmwareAndNotesEachUnreadArea()
        {
            string empty = Exe.TempDir();
            // An empty registry folder and an empty HOME leave the program with nothing to read
            // but the firmware state.
            Exe.Result r = Exe.Run(new Dictionary<string, string> { { "MONO_REGISTRY_PATH", empty }, { "HOME", empty } }, "--hardware");
            Assert.Equal(0, r.Code);
            // Only the firmware, Secure Boot and TPM lines remain, and without UEFI, Secure Boot
            // is reported as not present rather than as unknown.
            Assert.Equal(new[] {
                "[Firmware] " + Firmware,
                "[Secure Boot] " + (Firmware == "UEFI" ? "nicht ermittelbar" : "nicht vorhanden (Legacy-BIOS)"),
                "[TPM] nicht gefunden oder ohne Administratorrechte nicht lesbar" },
                r.Out.Split('\n').Where(l => l.StartsWith("[")));
            Assert.Contains("\nHinweis: Bereich Win32_Processor konnte nicht gelesen werden (Kein WMI auf diesem System, WMI_DATA ist nicht gesetzt).\n", r.Out);
            // Each of the twelve areas that cannot be read gets its own note, and the run still
            // ends with exit code 0.
            Assert.Equal(12, r.Out.Split('\n').Count(l => l.StartsWith("Hinweis: Bereich ")));
        }

        [Fact]
        public void ExportTextIsMaskedAndListsEverything()
        {
            string text = Export(Pc.Env(), "txt");
            // The text report starts with a UTF-8 byte order mark.
            Assert.StartsWith("\uFEFF", text);
            Assert.Contains(" Umstiegs-Check 1.2.3 - Bericht vom ", text.Split('\n')[0]);
            Assert.Contains("Sensible Daten (Namen, Seriennummern): maskiert\n", text);
            // The computer name is replaced completely, while the serial number keeps its last two
            // characters, so 5CG1234XYZ becomes ****YZ.
            Assert.Contains("\nComputername: ****", text);
            Assert.Contains("\nSeriennummer (BIOS): ****YZ\n", text);
            // Sizes use a comma as the decimal separator, as in 476,16 GB.
            Assert.Contains("\nLaufwerk C:: NTFS, 476,16 GB, frei 200 GB\n", text);
            Assert.Contains("[Grafik] NVIDIA GeForce MX450  ID: PCI\\VEN_10DE&DEV_1F9D\n    Hinweis: NVIDIA", text);
            Assert.Contains("\n== Programme und Linux-Alternativen ==\nMozilla Firefox (x64 de) 133.0  -> Gibt es auch für Linux (Lesezeichen und Passwörter über das Firefox-Konto mitnehmen)\nSpotify 1.2.50  -> Gibt es auch für Linux\n", text);
            Assert.Contains("\nLexware buchhalter 2024 24.0  -> Keine bekannte Alternative (Buchhaltung nur als Online-Dienst oder in einer Windows-VM)\nContoso Etikettendruck <Pro> 2.1  -> Nicht in der Liste erfasst\n\n", text);
            Assert.Equal(1, text.Split('\n').Count(l => l.Contains("3.0.20")));
            Assert.Equal(1, text.Split('\n').Count(l => l.StartsWith("Mozilla Firefox")));
            // Programs matched by a SYS rule, and the entries Collector drops, must not appear
            // anywhere in the text.
            foreach (string left in new[] { "Hidden Component", "Proofing", "Update", "Visual C++" })
                Assert.DoesNotContain(left, text);
            // The nine programs split into 4 + 1 + 1 + 2 + 1, and the system component is counted
            // separately, not among the nine.
            Assert.Contains("\n9 Programme erfasst: 4 gibt es auch für Linux, 1 mit Alternative, 1 im Browser nutzbar, 2 ohne bekannte Alternative, 1 nicht in der Liste erfasst. 1 Systemkomponenten und Treiber sind nicht aufgeführt.\n", text);
            // A missing folder still gets a line, with zero size and its error in brackets.
            Assert.Contains("\nBilder: 400 B, 2 Dateien\nVideos: 0 B, 0 Dateien [Ordner nicht gefunden]\nMusik: 2 KB, 1 Dateien\nDownloads: 6 B, 1 Dateien\nDesktop: 6 B, 1 Dateien\n", text);
            Assert.Contains("\n== Vor einem Umstieg ==\n- Daten sichern:", text);
            Assert.Contains("\n== Grenzen ==\n- Dieser Bericht ist eine Orientierung", text);
        }

        [Fact]
        public void ExportHtmlFullIsUnmaskedAndNeedsNoServer()
        {
            Dictionary<string, string> env = Pc.Env();
            // "--FULL" is given in capitals, so the option is matched without regard to case.
            string html = Export(env, "html", "--FULL");
            Assert.Contains("<p class=\"warn\">Dieser Bericht enthält Namen und Seriennummern unmaskiert. Nicht öffentlich teilen.</p>", html);
            Assert.Contains("<tr><td>Seriennummer (BIOS)</td><td>5CG1234XYZ</td></tr>", html);
            Assert.Contains("<tr><td>Contoso Etikettendruck &lt;Pro&gt;</td><td>2.1</td><td>Nicht in der Liste erfasst</td>", html);
            Assert.Contains(" Umstiegs-Check 1.2.3. Nur lesend erstellt", html);
            // These three checks make sure the HTML loads nothing from outside, so it opens
            // without a server or network.
            Assert.DoesNotContain("@import", html);
            Assert.DoesNotContain("url(", html);
            Assert.DoesNotContain("://", html);
            Assert.EndsWith("</ul></div></div></body></html>", html);
        }

        [Fact]
        public void ExportWithoutFoldersSaysNotMeasured()
        {
            string text = Export(Pc.Env(), "txt", "--no-folders");
            // With --no-folders the folder section stays in the report, holding a single line.
            Assert.Contains("\n== Daten (Größe der Benutzerordner) ==\nNicht berechnet.\n\n== Vor einem Umstieg ==", text);
        }

        [Theory]
        [InlineData(2, "Fehler: Format 'pdf' unbekannt (erlaubt: txt, html).\n", "--export", "pdf", "x")]
        [InlineData(2, "Fehler: --export txt|html <Datei> [--full] [--no-folders]\n", "--export", "txt")]
        [InlineData(1, "Fehler: Bericht konnte nicht gespeichert werden: ", "--export", "txt", "/fehlt/gibt-es-nicht/r.txt")]
        public void ExportErrorsEndWithTheirCode(int code, string message, params string[] args)
        {
            Exe.Result r = Exe.Run(Pc.Env(), args);
            Assert.Equal(code, r.Code);
            Assert.StartsWith(message, r.Out);
        }
    }
}
