/*
 * Checks what Collector gathers from the PC that Pc sets up, the hints HwHints gives for each
 * device, and how FolderScan measures a folder. The device and system lists are compared in full
 * and in order, so any new entry, reordering or changed wording fails them. The hint tests compare
 * only the start of each hint, which lets the rest of the text change freely.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TortaNor.Tests
{
    /// <summary>What Collector reads and leaves out, the hints, and the folder walk.</summary>
    public class CollectorTests
    {
        [Fact]
        public void CollectFiltersAndMergesDevices()
        {
            Pc.InProcess();
            // The expected devices appear in a fixed category order: processor, graphics, network,
            // printers, fingerprint, audio, then firmware, Secure Boot and TPM. A field that is
            // not read stays an empty string rather than null, as the empty IDs of the printers
            // show.
            Snapshot snap = Collector.Collect();
            // This process has no kernel32 stand-in and its registry no Secure Boot value.
            Assert.Equal(new[] {
                "Prozessor|11th Gen Intel(R) Core(TM) i5-1145G7 @ 2.60GHz||x64, 4 Kerne, 8 Threads",
                "Grafik|Intel(R) Iris(R) Xe Graphics|PCI\\VEN_8086&DEV_9A49|Windows-Treiber 31.0.101.4502",
                "Grafik|NVIDIA GeForce MX450|PCI\\VEN_10DE&DEV_1F9D|",
                "WLAN|Intel(R) Wi-Fi 6 AX201 160MHz|PCI\\VEN_8086&DEV_A0F0|",
                "Netzwerk|Realtek USB GbE Family Controller|USB\\VID_0BDA&PID_8153|",
                "Drucker|HP OfficeJet Pro 9010 series PCL-3||Netzwerkdrucker",
                "Drucker|Brother HL-L2350DW series||lokal angeschlossen",
                "Fingerabdruck|Synaptics WBDI|USB\\VID_06CB&PID_00F0|",
                "Audio|Realtek High Definition Audio|HDAUDIO\\FUNC_01&VEN_10EC&DEV_0285|",
                "Firmware|nicht ermittelt||Version T37 Ver. 01.15.00",
                "Secure Boot|nicht ermittelbar||",
                "TPM|Trusted Platform Module 2.0||" },
                snap.Devices.Select(d => d.Category + "|" + d.Name + "|" + d.HwId + "|" + d.Detail));
            // The system items are compared by key only and in order; the values are checked in
            // the report tests.
            Assert.Equal(new[] { "Betriebssystem", "Version / Build", "Architektur", "Arbeitsspeicher (nutzbar)", "Computername", "Benutzername",
                "Hersteller", "Modell", "BIOS/UEFI-Version", "Seriennummer (BIOS)", "Datenträger", "Laufwerk C:" }, snap.System.Select(i => i.Key));
            // Exactly these three items are flagged sensitive, and the report masks them unless a
            // full report is asked for.
            Assert.Equal(new[] { "Computername", "Benutzername", "Seriennummer (BIOS)" }, snap.System.Where(i => i.Sensitive).Select(i => i.Key));
            // Notes holds one fixed line and no read errors, so every area could be read here.
            Assert.Equal(new[] { "Microsoft-Store-Apps und portable Programme werden nicht erfasst." }, snap.Notes);
        }

        [Fact]
        public void ReadProgramsSkipsPartsAndUpdatesAndSortsOnePerNameAndVersion()
        {
            Pc.InProcess();
            // The comparer ignores case in each element, but the order still counts. Two entries
            // whose names differ only in case are both kept because their versions differ, which
            // shows that duplicates are judged by name and version together.
            Assert.Equal(new[] {
                "Contoso Etikettendruck <Pro>|2.1",
                "EA app|13.1",
                "Lexware buchhalter 2024|24.0",
                "Microsoft Office Professional Plus 2021|16.0.14332",
                "Microsoft Visual C++ 2015-2022 Redistributable (x64) - 14.38.33130|14.38.33130",
                "Mozilla Firefox (x64 de)|133.0|Mozilla",
                "VLC media player|3.0.20",
                "VLC Media Player|3.0.21" },
                Collector.ReadPrograms().Select(p => p.Name + "|" + p.Version + (p.Publisher == "Mozilla" ? "|Mozilla" : "")),
                StringComparer.OrdinalIgnoreCase);
        }

        [Theory]
        [InlineData("WLAN", "Intel(R) Wi-Fi 6E AX211", "", "Intel-WLAN-Chips werden häufig")]
        [InlineData("Netzwerk", "USB-Adapter", "USB\\VID_0BDA&PID_8153", "Bei Realtek hängt")]
        [InlineData("WLAN", "Broadcom 802.11ac", "", "Bei Broadcom sind")]
        [InlineData("WLAN", "Wireless LAN", "PCI\\VEN_14C3&DEV_7961", "Bei MediaTek/Ralink")]
        [InlineData("WLAN", "Killer Wi-Fi", "PCI\\VEN_17CB&DEV_1103", "Bei Qualcomm/Atheros")]
        [InlineData("Netzwerk", "Aquantia AQC107", "", "Die Unterstützung unter Linux hängt vom genauen Chip ab")]
        [InlineData("Grafik", "NVIDIA GeForce RTX 4060 (Intel-Plattform)", "", "NVIDIA bietet eigene")]
        [InlineData("Grafik", "Radeon RX 7600", "", "Grafik von AMD und Intel")]
        [InlineData("Grafik", "Matrox G200eW", "", "Die Unterstützung hängt vom Modell ab.")]
        [InlineData("Fingerabdruck", "Goodix", "", "Die Unterstützung hängt vom Gerät ab. Das Projekt libfprint führt eine Liste unterstützter Fingerabdruckleser; suchen Sie nach dem Modellnamen oder der USB-ID.")]
        [InlineData("Secure Boot", "nicht aktiv", "", "Secure Boot ist nicht aktiv oder nicht ermittelbar.")]
        [InlineData("Firmware", "UEFI", "", "UEFI: Der Start von einem Linux-USB-Stick")]
        [InlineData("Firmware", "nicht ermittelt", "", "Startmodus nicht ermittelt")]
        [InlineData("Firmware", "Legacy-BIOS", "", "Legacy-BIOS: Viele neuere")]
        [InlineData("Kamera", "Integrated Camera", "", "")]
        public void HintsFollowVendorAndState(string category, string name, string hwId, string hint)
        {
            // HwDevice is built here with three arguments, so the detail is left out and the hint
            // is chosen from the category, name and ID alone.
            string actual = HwHints.For(new HwDevice(category, name, hwId));
            // Only the start of the hint is fixed, so the wording after it can change without
            // breaking the test.
            Assert.StartsWith(hint, actual);
            // StartsWith with an empty string always passes, so this line is what checks that a
            // camera gets no hint at all.
            Assert.Equal(hint.Length == 0, actual.Length == 0);
        }

        [Theory]
        [InlineData("ARM64, 8 Kerne", "ARM64:")]
        [InlineData("x86, 2 Kerne", "32-Bit-Prozessor")]
        [InlineData("x64, 4 Kerne", "64-Bit-x86-Prozessor")]
        public void ProcessorHintFollowsArchitecture(string detail, string hint)
        {
            // The processor hint is chosen from the start of the detail text, where the
            // architecture comes before the core count.
            Assert.StartsWith(hint, HwHints.For(new HwDevice("Prozessor", "CPU", "", detail)));
        }

        [Fact]
        public void FolderScanCountsNestedFilesAndMarksMissingAndCancelledFolders()
        {
            string dir = Exe.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "a", "b"));
            File.WriteAllText(Path.Combine(dir, "eins.txt"), "12345");
            File.WriteAllText(Path.Combine(dir, "a", "b", "zwei.txt"), "1234567890");
            // The nested file is counted too, so 5 + 10 = 15 bytes in 2 files, and an empty Error
            // means the walk finished.
            FolderSize f = FolderScan.Measure("Dokumente", dir);
            Assert.Equal(2, f.Files);
            Assert.Equal(15, f.Bytes);
            Assert.Equal("", f.Error);

            // A missing folder is not an exception; it yields zero files and an error text.
            FolderSize missing = FolderScan.Measure("Videos", Path.Combine(dir, "fehlt"));
            Assert.Equal(0, missing.Files);
            Assert.Equal("Ordner nicht gefunden", missing.Error);

            // A cancel check that always returns true stops the walk before any file is counted,
            // even though the folder holds two.
            FolderSize cancelled = FolderScan.Measure("Dokumente", dir, () => true);
            Assert.Equal(0, cancelled.Files);
            Assert.Equal("abgebrochen", cancelled.Error);
        }
    }
}
