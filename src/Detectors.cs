/*
 * Builds the hardware part of the report and measures folder sizes. HwHints.For picks one fixed
 * German hint per device from its category, then from the first vendor marker found in its name,
 * hardware ID or detail text; an empty string means the device gets no hint. FolderScan.Measure
 * walks a directory tree without recursion, adding up local and cloud-only files separately. It
 * returns a FolderSize whose Error field holds either a single reason the walk stopped or a list
 * of notes about skipped entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TortaNor
{
    /// <summary>Auswertung der Geräteliste für den Text-/HTML-Bericht: aufbereiteter
    /// Hinweis je Gerät. Ton ist ausdrücklich ohne Zusage formuliert.</summary>
    public static class HwHints
    {
        /// <summary>
        /// Starts with a space so it can be glued straight after the closing period of a hint
        /// sentence; most hints in For end with it, but the printer, CPU, firmware, Secure Boot and
        /// TPM texts do not.
        /// </summary>
        const string LiveTest = " Das ist keine Zusage für Ihr Modell; am sichersten ist ein Test mit einem Live-System vom USB-Stick.";

        static bool Has(string hay, params string[] needles)
        {
            // A null haystack becomes empty, so it matches no non-empty needle. Both sides are
            // upper-cased invariantly, which makes the test a case-insensitive substring check:
            // "intel" in a name matches the needle "Intel".
            hay = (hay ?? "").ToUpperInvariant();
            return needles.Any(n => hay.Contains(n.ToUpperInvariant()));
        }

        /// <summary>
        /// The device's category picks the case, and within a case the first matching check
        /// returns. Unknown categories fall through to an empty string.
        /// </summary>
        public static string For(HwDevice d)
        {
            // Name and hardware ID are searched together, so a vendor can be recognised by either
            // its text name or its ID marker; null parts concatenate as empty.
            string all = d.Name + " " + d.HwId;
            switch (d.Category)
            {
                case "WLAN":
                case "Netzwerk":
                    // Wireless and wired adapters share one vendor chain; only the word inserted
                    // into the Intel sentence differs.
                    string where = d.Category == "WLAN" ? "WLAN" : "Netzwerk";
                    // Order decides ties: a device whose text contains markers of several vendors
                    // gets the first hint below, so Intel wins over Realtek, and so on down the
                    // chain.
                    if (Has(all, "VEN_8086", "VID_8087", "Intel"))
                        return "Intel-" + where + "-Chips werden häufig vom Linux-Kernel unterstützt, abhängig von Modell und Kernelversion." + LiveTest;
                    if (Has(all, "VEN_10EC", "VID_0BDA", "Realtek"))
                        return "Bei Realtek hängt die Unterstützung stark vom genauen Chip ab; teils sind zusätzliche Treiberpakete nötig." + LiveTest;
                    if (Has(all, "VEN_14E4", "Broadcom"))
                        return "Bei Broadcom sind häufig zusätzliche, teils proprietäre Treiberpakete nötig." + LiveTest;
                    if (Has(all, "VEN_14C3", "VID_0E8D", "MediaTek", "Ralink", "VID_148F", "VEN_1814"))
                        return "Bei MediaTek/Ralink hängt die Unterstützung vom Chip und der Kernelversion ab." + LiveTest;
                    if (Has(all, "VEN_168C", "VEN_17CB", "Qualcomm", "Atheros", "VID_0CF3"))
                        return "Bei Qualcomm/Atheros hängt die Unterstützung vom Chip und der Kernelversion ab." + LiveTest;
                    // Reached when no vendor marker is present, including when both name and ID
                    // are empty.
                    return "Die Unterstützung unter Linux hängt vom genauen Chip ab; der Modellname und die Hardware-ID helfen bei der Suche." + LiveTest;

                case "Grafik":
                    // NVIDIA is tested before the AMD/Intel branch, so a string naming both ends
                    // up with the NVIDIA hint.
                    if (Has(all, "VEN_10DE", "NVIDIA"))
                        return "NVIDIA bietet eigene (proprietäre) Treiber; daneben gibt es freie Treiber mit anderem Funktionsumfang. Verfügbarkeit und Leistung hängen von Modell und Distribution ab." + LiveTest;
                    if (Has(all, "VEN_1002", "AMD", "Radeon", "VEN_8086", "Intel"))
                        return "Grafik von AMD und Intel wird häufig durch freie Treiber im Linux-Kernel und in Mesa bedient; sehr neue Modelle brauchen teils einen aktuellen Kernel." + LiveTest;
                    return "Die Unterstützung hängt vom Modell ab." + LiveTest;

                case "Drucker":
                    return "Drucken unter Linux läuft über CUPS. Viele Netzwerkdrucker werden über Standardprotokolle (zum Beispiel IPP) angesprochen; Zusatzfunktionen wie Scanner oder Tintenstand können fehlen. " +
                           "Modell bei Hersteller oder auf openprinting.org prüfen.";

                case "Fingerabdruck":
                    // Only the length of the result is used: an empty USB ID selects the generic
                    // search wording instead of naming an ID.
                    string usb = Util.UsbId(d.HwId);
                    return "Die Unterstützung hängt vom Gerät ab. Das Projekt libfprint führt eine Liste unterstützter Fingerabdruckleser" + (usb.Length > 0 ? "; suchen Sie nach der USB-ID " + usb + "." : "; suchen Sie nach dem Modellnamen oder der USB-ID.") + LiveTest;

                case "Audio":
                    return "Audio-Chips werden häufig unterstützt; Besonderheiten (zum Beispiel Mikrofon-Arrays in Notebooks) hängen vom Modell ab." + LiveTest;

                case "Prozessor":
                    // CPU hints look at Detail, not Name. With Detail "ARM64" the first line
                    // answers.
                    if (Has(d.Detail, "ARM64")) return "ARM64: Nicht alle Distributionen und Programme sind dafür verfügbar.";
                    // Detail "x86" alone gives the 32-bit hint. A Detail that also contains "x64",
                    // or that is empty or null, falls through to the 64-bit text.
                    if (Has(d.Detail, "x86") && !Has(d.Detail, "x64")) return "32-Bit-Prozessor: Viele aktuelle Distributionen bieten keine 32-Bit-Version mehr an.";
                    return "64-Bit-x86-Prozessor: von den gängigen Linux-Distributionen vorgesehen.";

                case "Firmware":
                    if (Has(d.Name, "UEFI"))
                        return "UEFI: Der Start von einem Linux-USB-Stick im UEFI-Modus ist üblich. Boot-Menütaste und Secure-Boot-Einstellung stehen im Handbuch des Herstellers.";
                    if (Has(d.Name, "BIOS"))
                        return "Legacy-BIOS: Viele neuere Distributionen erwarten UEFI; prüfen Sie, ob die gewünschte Distribution den BIOS-Modus unterstützt.";
                    return "Startmodus nicht ermittelt; im Firmware-Menü des Geräts nachsehen.";

                case "Secure Boot":
                    // Exact, case-insensitive equality, not a substring test, so a value such as
                    // "inaktiv" does not count as active.
                    if (string.Equals(d.Name, "aktiv", StringComparison.OrdinalIgnoreCase))
                        return "Secure Boot ist aktiv. Manche Distributionen starten damit, bei anderen muss es in der Firmware angepasst werden. Vorher BitLocker-Wiederherstellungsschlüssel sichern, falls das Laufwerk verschlüsselt ist.";
                    return "Secure Boot ist nicht aktiv oder nicht ermittelbar.";

                case "TPM":
                    return "Ein TPM wird von Windows 11 gefordert; für den Betrieb von Linux ist es in der Regel nicht Voraussetzung. Es kann für Festplattenverschlüsselung genutzt werden.";

                // Callers treat the empty string as "no hint": the text report skips the line and
                // the HTML report leaves the cell empty.
                default:
                    return "";
            }
        }
    }

    /// <summary>Ordnergrößen (Windows-Sicht) einlesen.</summary>
    public static class FolderScan
    {
        /// <summary>
        /// A missing or empty path returns at once with zero counts. Cancellation also returns
        /// early, keeping the counts gathered so far. Otherwise Error ends up as the joined notes,
        /// or empty when nothing was skipped.
        /// </summary>
        public static FolderSize Measure(string label, string path, Func<bool> cancel = null)
        {
            var f = new FolderSize { Label = label };
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) { f.Error = "Ordner nicht gefunden"; return f; }
            // An explicit stack gives a depth-first walk whose depth is not limited by the call
            // stack.
            var stack = new Stack<string>();
            stack.Push(path);
            int unreadable = 0, cloudSkipped = 0;
            while (stack.Count > 0)
            {
                // The cancel callback is polled once per directory, not per file, so a large flat
                // folder is finished before a request to stop is seen.
                if (cancel != null && cancel()) { f.Error = "abgebrochen"; return f; }
                string dir = stack.Pop();
                // If listing a directory fails, that directory counts once as unreadable. Files
                // already added from it stay counted, and its subdirectories are not queued.
                try
                {
                    var di = new DirectoryInfo(dir);
                    foreach (var fi in di.EnumerateFiles())
                    {
                        try
                        {
                            // A cloud-only file adds its Length to the cloud totals instead of the
                            // local ones; if reading the entry throws, only that file is counted
                            // as unreadable.
                            if (Util.IsCloudOnly(fi.Attributes)) { f.CloudFiles++; f.CloudBytes += fi.Length; }
                            else { f.Files++; f.Bytes += fi.Length; }
                        }
                        catch { unreadable++; }
                    }
                    foreach (var sd in di.EnumerateDirectories())
                    {
                        if (Util.IsCloudOnly(sd.Attributes)) { cloudSkipped++; continue; }  // Online-Ordner nicht auslösen
                        // Reparse-point directories are left out silently; unlike cloud-only
                        // folders they add nothing to the notes.
                        if ((sd.Attributes & FileAttributes.ReparsePoint) == 0)
                            stack.Push(sd.FullName);                                        // keinen Links folgen
                    }
                }
                catch { unreadable++; }
            }
            var notes = new List<string>();
            if (unreadable > 0) notes.Add(unreadable + " Einträge nicht lesbar");
            if (cloudSkipped > 0) notes.Add(cloudSkipped + " Online-Ordner nicht durchsucht");
            // With no notes this sets Error to an empty string, which the report code checks by
            // length to decide whether to print a remark.
            f.Error = string.Join("; ", notes);
            return f;
        }
    }
}
