/*
 * Gathers a Snapshot of the local machine. Collect runs WMI queries and registry reads that fill
 * system facts, a device list and the installed programs. MeasureFolders fills the folder sizes in
 * a separate call. Every WMI query goes through Q, which catches failures and turns them into
 * notes, so an unreadable class leaves its section empty instead of stopping the collection. P, D
 * and RegStr likewise fall back to empty text or zero, so missing data appears as blank values
 * rather than errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Management;            // System.Management.dll, gehört zum normalen .NET-Framework
using Microsoft.Win32;
using System.Globalization;

namespace TortaNor
{
    // =====================================================================
    // Daten: alles, was das Programm am Computer abliest
    // =====================================================================
    public sealed class Item
    {
        public string Key, Value;
        public bool Sensitive;   // Seriennummer, Computername, Benutzername: persönliche Angabe
        public Item(string k, string v, bool sensitive = false) { Key = k; Value = v ?? ""; Sensitive = sensitive; }
    }

    public sealed class HwDevice
    {
        public string Category;  // Prozessor, Grafik, WLAN, ...
        public string Name;
        public string HwId;      // PCI\VEN_xxxx&DEV_yyyy ...
        public string Detail;
        public HwDevice(string cat, string name, string hwId = "", string detail = "")
        { Category = cat; Name = name ?? ""; HwId = hwId ?? ""; Detail = detail ?? ""; }
    }

    public sealed class ProgramEntry
    {
        public string Name, Version, Publisher;
        public ProgramEntry(string n, string v, string p) { Name = n ?? ""; Version = v ?? ""; Publisher = p ?? ""; }
    }

    public sealed class FolderSize
    {
        public string Label;
        public long Bytes;
        public long CloudBytes;  // davon nur in der Cloud
        public int Files, CloudFiles;
        public string Error = "";
    }

    /// <summary>
    /// When is set as the snapshot is constructed, which is the first step of Collect. FoldersDone
    /// is set to true only after MeasureFolders has measured every target without cancellation, so
    /// Folders may hold a partial list while it is false.
    /// </summary>
    public sealed class Snapshot
    {
        public DateTime When = DateTime.Now;
        public List<Item> System = new List<Item>();
        public List<HwDevice> Devices = new List<HwDevice>();
        public List<ProgramEntry> Programs = new List<ProgramEntry>();
        public List<FolderSize> Folders = new List<FolderSize>();
        public bool FoldersDone;
        /// <summary>
        /// Holds messages from failed WMI queries plus fixed remarks added by Collect.
        /// </summary>
        public List<string> Notes = new List<string>();
    }

    // =====================================================================
    // Auslesen (WMI, Registry) und lokale Ordner-Zählung
    // =====================================================================
    public static class Collector
    {
        /// <summary>
        /// Collect interprets only the values 1 and 2 written to firmwareType; any other value is
        /// reported as not determined.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool GetFirmwareType(ref uint firmwareType);

        /// <summary>
        /// On success the returned path is a shell-allocated buffer, which Known must free with
        /// FreeCoTaskMem.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// Builds a WQL SELECT * for the class, with an optional WHERE clause, and copies the
        /// results into a list before the searcher and collection are disposed. Each query has a 15
        /// second timeout. On failure it returns whatever it had already gathered, which may be
        /// nothing, and adds a note only when snap is non-null. The TPM fallback passes null to
        /// suppress that note.
        /// </summary>
        private static List<ManagementObject> Q(Snapshot snap, string cls, string scope = @"root\cimv2", string where = null)
        {
            List<ManagementObject> list = new List<ManagementObject>();
            try
            {
                string query = "SELECT * FROM " + cls + (where != null ? " WHERE " + where : "");
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, query))
                {
                    s.Options.Timeout = TimeSpan.FromSeconds(15);
                    using (ManagementObjectCollection found = s.Get())
                        foreach (ManagementObject o in found)
                            list.Add(o);
                }
            }
            catch (Exception ex)
            {
                if (snap != null)
                    snap.Notes.Add("Bereich " + cls + " konnte nicht gelesen werden (" + ex.Message.Trim() + ").");
            }
            return list;
        }

        /// <summary>
        /// Returns the property as trimmed text. A null value or a lookup that throws, such as an
        /// unknown property name, gives an empty string.
        /// </summary>
        private static string P(ManagementBaseObject o, string name)
        {
            try { object v = o[name]; return v == null ? "" : v.ToString().Trim(); }
            catch { return ""; }
        }
        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Any and returns 0 for empty or
        /// unparsable text; for example, Util.Bytes(D("")) gives "0 B".
        /// </summary>
        private static double D(string s)
        {
            double v;
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
        /// <summary>
        /// Opens the 64-bit registry view explicitly so that a 32-bit process also reads the native
        /// keys. A missing key or value, or any access error, gives an empty string.
        /// </summary>
        private static string RegStr(RegistryHive hive, string path, string name)
        {
            try
            {
                using (RegistryKey k = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (RegistryKey sub = k.OpenSubKey(path))
                {
                    object v = (sub == null) ? null : sub.GetValue(name);
                    return v == null ? "" : v.ToString();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Maps the Architecture code, which arrives as text from P. Any other code is returned
        /// unchanged, so an unknown value is shown as its number.
        /// </summary>
        private static string CpuArch(string code)
        {
            switch (code) { case "0": return "x86"; case "5": return "ARM"; case "9": return "x64"; case "12": return "ARM64"; default: return code; }
        }

        // prüft, ob einer der Begriffe im Text vorkommt (Groß/Klein egal)
        private static bool ContainsAny(string s, params string[] n)
        {
            // Null input is treated as empty text and matches no non-empty term. An empty term
            // would match any text, because Contains("") is true.
            s = (s ?? "").ToLowerInvariant();
            return n.Any(x => s.Contains(x.ToLowerInvariant()));
        }

        /// <summary>
        /// Step order matters. The bios object is reused later for the firmware version detail, and
        /// legacy from GetFirmwareType decides the Secure Boot wording. Computer name, user name
        /// and BIOS serial are the items flagged Sensitive. Programs are read last, and folder
        /// sizes are not measured here.
        /// </summary>
        public static Snapshot Collect()
        {
            Snapshot snap = new Snapshot();

            // ---------------- Betriebssystem ----------------
            ManagementObject os = Q(snap, "Win32_OperatingSystem").FirstOrDefault();
            if (os != null)
            {
                snap.System.Add(new Item("Betriebssystem", P(os, "Caption"), false));
                snap.System.Add(new Item("Version / Build", P(os, "Version") + " (Build " + P(os, "BuildNumber") + ")", false));
                snap.System.Add(new Item("Architektur", P(os, "OSArchitecture"), false));
                // TotalVisibleMemorySize is in kilobytes. For example, 16,658,764 KB becomes
                // 17,058,574,336 bytes, which Util.Bytes shows as "15,89 GB". A zero or unparsable
                // value skips the entry.
                double ramTot = D(P(os, "TotalVisibleMemorySize")) * 1024;  // KB in Bytes
                if (ramTot > 0) snap.System.Add(new Item("Arbeitsspeicher (nutzbar)", Util.Bytes(ramTot), false));
            }
            // These values come from Environment, not WMI, so they are added even when the
            // operating-system query fails.
            snap.System.Add(new Item("Computername", Environment.MachineName, true));
            snap.System.Add(new Item("Benutzername", Environment.UserName, true));

            // ---------------- Gehäuse und Rechner ----------------
            ManagementObject cs = Q(snap, "Win32_ComputerSystem").FirstOrDefault();
            if (cs != null)
            {
                snap.System.Add(new Item("Hersteller", P(cs, "Manufacturer"), false));
                snap.System.Add(new Item("Modell", P(cs, "Model"), false));
            }
            ManagementObject bios = Q(snap, "Win32_BIOS").FirstOrDefault();
            if (bios != null)
            {
                snap.System.Add(new Item("BIOS/UEFI-Version", P(bios, "SMBIOSBIOSVersion"), false));
                snap.System.Add(new Item("Seriennummer (BIOS)", P(bios, "SerialNumber"), true));
            }

            // ---------------- Datenträger ----------------
            foreach (ManagementObject d in Q(snap, "Win32_DiskDrive"))
                snap.System.Add(new Item("Datenträger", P(d, "Model") + ", " + Util.Bytes(D(P(d, "Size"))), false));
            // DriveType=3 limits this query to local fixed disks. Each physical disk above and
            // each drive here gets its own item, so the keys "Datenträger" and "Laufwerk" can
            // repeat.
            foreach (ManagementObject d in Q(snap, "Win32_LogicalDisk", @"root\cimv2", "DriveType=3"))
            {
                double size = D(P(d, "Size")), free = D(P(d, "FreeSpace"));
                snap.System.Add(new Item("Laufwerk " + P(d, "DeviceID"), P(d, "FileSystem") + ", " + Util.Bytes(size) + ", frei " + Util.Bytes(free), false));
            }

            // ---------------- Prozessor ----------------
            foreach (ManagementObject p in Q(snap, "Win32_Processor"))
                snap.Devices.Add(new HwDevice("Prozessor", P(p, "Name"), "",
                    CpuArch(P(p, "Architecture")) + ", " + P(p, "NumberOfCores") + " Kerne, " + P(p, "NumberOfLogicalProcessors") + " Threads"));

            // ---------------- Grafik ----------------
            foreach (ManagementObject v in Q(snap, "Win32_VideoController"))
            {
                string nm = P(v, "Name");
                // Remote-desktop and Hyper-V display adapters are skipped by name. The driver
                // detail stays empty when no driver version is reported.
                if (!ContainsAny(nm, "Remote Display", "Hyper-V"))
                    snap.Devices.Add(new HwDevice("Grafik", nm, Util.ShortHwId(P(v, "PNPDeviceID")),
                        (P(v, "DriverVersion").Length > 0 ? "Windows-Treiber " + P(v, "DriverVersion") : "")));
            }

            // ---------------- Netzwerk (nur echte Adapter: physisch und mit Kabel oder WLAN-Chip) ----------------
            foreach (ManagementObject n in Q(snap, "Win32_NetworkAdapter", @"root\cimv2", "PhysicalAdapter=TRUE"))
            {
                string nm = P(n, "Name"), pnp = P(n, "PNPDeviceID");
                // Adapters whose PnP id begins with ROOT\ are root-enumerated and skipped. Names
                // that suggest Bluetooth, virtual, TAP or WAN miniport adapters are skipped as
                // well.
                if (pnp.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase)) continue;
                if (ContainsAny(nm, "Bluetooth", "Virtual", "Hyper-V", "TAP-", "WAN Miniport")) continue;
                // For example, "Intel(R) Wi-Fi 6 AX201" is filed as WLAN, and every other adapter
                // that passes the filters is filed as Netzwerk.
                bool wifi = ContainsAny(nm, "Wi-Fi", "WiFi", "WLAN", "Wireless", "802.11");
                snap.Devices.Add(new HwDevice(wifi ? "WLAN" : "Netzwerk", nm, Util.ShortHwId(pnp), ""));
            }

            // ---------------- Drucker (nach Treibername, ohne virtuelle Drucker) ----------------
            HashSet<string> printSeen = new HashSet<string>();
            foreach (ManagementObject pr in Q(snap, "Win32_Printer"))
            {
                string drv = P(pr, "DriverName");
                // Printers are listed by driver name, not by queue name. An empty driver name, or
                // one that matches a virtual-printer term, is skipped.
                if (drv.Length == 0 || ContainsAny(drv, "PDF", "XPS", "Fax", "OneNote", "Document Writer", "Remote Desktop", "Virtual Print")) continue;
                string how = string.Equals(P(pr, "Network"), "True", StringComparison.OrdinalIgnoreCase) ? "Netzwerkdrucker" : "lokal angeschlossen";
                // The key combines driver and connection kind. Two local queues on one driver
                // therefore yield one entry, while the same driver used both locally and over the
                // network yields two.
                if (!printSeen.Add(drv + "|" + how)) continue;
                snap.Devices.Add(new HwDevice("Drucker", drv, "", how));
            }

            // ---------------- Fingerabdrucksensor ----------------
            foreach (ManagementObject f in Q(snap, "Win32_PnPEntity", @"root\cimv2",
                "PNPClass='Biometric' OR Name LIKE '%ingerprint%' OR Name LIKE '%ingerabdruck%'"))
                snap.Devices.Add(new HwDevice("Fingerabdruck", P(f, "Name"), Util.ShortHwId(P(f, "PNPDeviceID")), ""));

            // ---------------- Audio (nur echte Geräteknoten) ----------------
            HashSet<string> audioSeen = new HashSet<string>();
            foreach (ManagementObject a in Q(snap, "Win32_SoundDevice"))
            {
                string nm = P(a, "Name");
                // Audio nodes that are root-enumerated, virtual or unnamed are dropped. Duplicates
                // are removed by exact, case-sensitive name.
                if (P(a, "PNPDeviceID").StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase)) continue;
                if (ContainsAny(nm, "Virtual") || nm.Length == 0) continue;
                if (!audioSeen.Add(nm)) continue;
                snap.Devices.Add(new HwDevice("Audio", nm, Util.ShortHwId(P(a, "PNPDeviceID")), ""));
            }

            // ---------------- Firmware: UEFI oder Legacy-BIOS, Secure Boot, TPM ----------------
            bool legacy = false;
            // fw keeps this text when the call returns false, when it throws (for example because
            // the entry point is missing), or when it reports a type other than 1 or 2. legacy
            // becomes true only for type 1.
            string fw = "nicht ermittelt";
            try
            {
                uint ft = 0;
                if (GetFirmwareType(ref ft))
                {
                    fw = (ft == 2) ? "UEFI" : ((ft == 1) ? "Legacy-BIOS" : "nicht ermittelt");
                    legacy = (ft == 1);
                }
            }
            catch { }
            // The detail reuses the bios object queried earlier and is empty when that query
            // returned nothing or no version.
            snap.Devices.Add(new HwDevice("Firmware", fw, "",
                (bios != null && P(bios, "SMBIOSBIOSVersion").Length > 0 ? "Version " + P(bios, "SMBIOSBIOSVersion") : "")));

            // RegStr returns the registry value converted with ToString, so it is compared as the
            // text "1" or "0".
            string secure = RegStr(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
            // A missing value is reported as absent on legacy BIOS, where Secure Boot cannot exist,
            // and as not detectable otherwise.
            snap.Devices.Add(new HwDevice("Secure Boot",
                secure == "1" ? "aktiv" : (secure == "0" ? "nicht aktiv" : (legacy ? "nicht vorhanden (Legacy-BIOS)" : "nicht ermittelbar")), "", ""));

            // A PnP device whose name begins with "Trusted Platform Module" is preferred.
            ManagementObject tpmE = Q(snap, "Win32_PnPEntity", @"root\cimv2", "Name LIKE 'Trusted Platform Module%'").FirstOrDefault();
            if (tpmE != null)
                snap.Devices.Add(new HwDevice("TPM", P(tpmE, "Name"), "", ""));
            else
            {
                // The fallback uses the TPM namespace with a null snapshot, so a failure there
                // adds no note.
                ManagementObject tpmW = Q(null, "Win32_Tpm", @"root\CIMV2\Security\MicrosoftTpm").FirstOrDefault();
                // Only the part of SpecVersion before the first comma is shown; for example, "2.0,
                // 0, 1.59" gives "2.0".
                snap.Devices.Add(new HwDevice("TPM", tpmW != null ? "vorhanden, Version " + P(tpmW, "SpecVersion").Split(',')[0] : "nicht gefunden oder ohne Administratorrechte nicht lesbar", "", ""));
            }

            // ---------------- installierte Programme ----------------
            snap.Programs = Collector.ReadPrograms();
            snap.Notes.Add("Microsoft-Store-Apps und portable Programme werden nicht erfasst.");

            return snap;
        }

        // Programme: 64-Bit, 32-Bit (auch auf 64-Bit-Windows) und für den angemeldeten Benutzer, Updates werden übersprungen
        public static List<ProgramEntry> ReadPrograms()
        {
            List<ProgramEntry> list = new List<ProgramEntry>();
            // Duplicates are detected by the trimmed name plus the version, ignoring case. A
            // program registered in several hives or views is listed once, but the same name with
            // a different version is kept twice. The first read wins, so its publisher is the one
            // kept.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Failures are caught at two levels. A missing or unreadable Uninstall key skips only
            // that hive and view, and a bad subkey skips only that entry.
            Action<RegistryHive, RegistryView> readOne = (hive, view) =>
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey uninst = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (uninst == null) return;
                        foreach (string sub in uninst.GetSubKeyNames())
                        {
                            try
                            {
                                using (RegistryKey k = uninst.OpenSubKey(sub))
                                {
                                    string name = Convert.ToString(k.GetValue("DisplayName"));
                                    if (string.IsNullOrWhiteSpace(name)) continue;
                                    // SystemComponent is compared as text, so only a value that
                                    // converts to "1" hides the entry.
                                    if (Convert.ToString(k.GetValue("SystemComponent")) == "1") continue;
                                    if (k.GetValue("ParentKeyName") != null) continue;   // Teil eines anderen Eintrags
                                    string rel = Convert.ToString(k.GetValue("ReleaseType"));
                                    // Updates are recognized both by ReleaseType and by the usual
                                    // English name prefixes below.
                                    if (rel == "Update" || rel == "Hotfix" || rel == "Security Update" || rel == "Service Pack") continue;
                                    if (name.StartsWith("Security Update for", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Update for", StringComparison.OrdinalIgnoreCase)) continue;
                                    string ver = Convert.ToString(k.GetValue("DisplayVersion"));
                                    if (!seen.Add(name.Trim() + "|" + ver)) continue;
                                    list.Add(new ProgramEntry(name.Trim(), ver, Convert.ToString(k.GetValue("Publisher"))));
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            };
            // This order decides which duplicate is kept: the 64-bit machine entries come first,
            // then the 32-bit ones, then the current user's.
            readOne(RegistryHive.LocalMachine, RegistryView.Registry64);
            readOne(RegistryHive.LocalMachine, RegistryView.Registry32);
            readOne(RegistryHive.CurrentUser, RegistryView.Default);
            // Sorts by name with the current culture, ignoring case.
            return list.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        // =====================================================================
        // Ordner-Zählung: Dokumente, Bilder, Videos, Musik, Downloads, Desktop
        // =====================================================================
        private static string Known(Guid id)
        {
            // Returns the known-folder path, or null on any failure so that the caller can fall
            // back. The shell buffer is freed right after the string is copied.
            try
            {
                IntPtr p;
                // A return value of 0 (S_OK) is the only case in which p holds a string to read
                // and free.
                if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out p) == 0)
                {
                    string s = Marshal.PtrToStringUni(p);
                    Marshal.FreeCoTaskMem(p);
                    return s;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Measures six folders in fixed order with FolderScan.Measure and reports a progress line
        /// before each one. Folders is cleared first, so a rerun replaces earlier results.
        /// Cancellation is checked after each result is added, which leaves the partial list in
        /// place with FoldersDone false. progress and cancel may be null.
        /// </summary>
        public static void MeasureFolders(Snapshot snap, Action<string> progress, Func<bool> cancel)
        {
            List<KeyValuePair<string, string>> targets = new List<KeyValuePair<string, string>>();
            targets.Add(new KeyValuePair<string, string>("Dokumente", Environment.GetFolderPath(Environment.SpecialFolder.Personal)));
            targets.Add(new KeyValuePair<string, string>("Bilder", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)));
            targets.Add(new KeyValuePair<string, string>("Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)));
            targets.Add(new KeyValuePair<string, string>("Musik", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)));
            // Downloads has no Environment.SpecialFolder value. It is looked up by its
            // known-folder id, and if that fails it is assumed to be the Downloads subfolder of
            // the user profile.
            targets.Add(new KeyValuePair<string, string>("Downloads", Known(new Guid("374DE290-123F-4565-9164-39C4925E467B")) ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")));
            targets.Add(new KeyValuePair<string, string>("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));

            snap.Folders.Clear();
            snap.FoldersDone = false;
            foreach (KeyValuePair<string, string> t in targets)
            {
                if (progress != null) progress("Berechne Größe: " + t.Key + " ...");
                FolderSize fsz = FolderScan.Measure(t.Key, t.Value, cancel);
                snap.Folders.Add(fsz);
                if (cancel != null && cancel()) return;
            }
            snap.FoldersDone = true;
        }
    }
}
