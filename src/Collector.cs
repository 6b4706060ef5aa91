/*
 * Gathers a hardware and software inventory into a Snapshot. Collect queries WMI for system facts
 * and devices, reads firmware and Secure Boot state through Win32 and the registry, and fills the
 * program list from uninstall registry keys. Folder sizes are added by a separate MeasureFolders
 * call, which marks the snapshot complete only when every target folder was measured without
 * cancellation. Query failures do not throw; they become notes in Snapshot.Notes. Util holds
 * formatting, masking, tokenizing and hardware-ID helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TortaNor
{
    /// <summary>
    /// One labelled value of the system section. The constructor turns a null value into an empty
    /// string, and Collect sets Sensitive for computer name, user name and BIOS serial number.
    /// </summary>
    public sealed class Item
    {
        public string Key;
        public string Value;
        public bool Sensitive;
        public Item(string k, string v, bool sensitive = false) { Key = k; Value = v ?? ""; Sensitive = sensitive; }
    }

    /// <summary>
    /// The constructor replaces a null name, hardware ID or detail with an empty string; Category
    /// is kept as given.
    /// </summary>
    public sealed class HwDevice
    {
        public string Category;
        public string Name;
        public string HwId;
        public string Detail;
        public HwDevice(string cat, string name, string hwId = "", string detail = "") { Category = cat; Name = name ?? ""; HwId = hwId ?? ""; Detail = detail ?? ""; }
    }

    /// <summary>
    /// Missing registry values arrive as null or empty and are stored as empty strings.
    /// </summary>
    public sealed class ProgramEntry
    {
        public string Name;
        public string Version;
        public string Publisher;
        public ProgramEntry(string n, string v, string p) { Name = n ?? ""; Version = v ?? ""; Publisher = p ?? ""; }
    }

    public sealed class FolderSize
    {
        public string Label;
        public long Bytes;
        public long CloudBytes;
        public int Files;
        public int CloudFiles;
        /// <summary>
        /// Error starts as an empty string, not null.
        /// </summary>
        public string Error = "";
    }

    public sealed class Snapshot
    {
        /// <summary>
        /// Set at construction, which is the moment Collect starts.
        /// </summary>
        public DateTime When = DateTime.Now;
        /// <summary>
        /// Stays false until MeasureFolders has measured every target without being cancelled.
        /// </summary>
        public bool FoldersDone;
        public List<Item> System = new List<Item>();
        public List<HwDevice> Devices = new List<HwDevice>();
        public List<ProgramEntry> Programs = new List<ProgramEntry>();
        public List<FolderSize> Folders = new List<FolderSize>();
        public List<string> Notes = new List<string>();
    }

    public static class Collector
    {
        [DllImport("kernel32.dll")]
        private static extern bool GetFirmwareType(ref uint firmwareType);

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
            uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// Runs a WQL SELECT * query with a 15-second timeout and copies the results into a list.
        /// Any failure yields an empty list, so FirstOrDefault gives null. It also adds a note
        /// naming the class, unless snap is null.
        /// </summary>
        private static List<ManagementObject> Q(Snapshot snap, string cls, string scope = @"root\cimv2", string where = null)
        {
            var result = new List<ManagementObject>();
            try
            {
                string q = "SELECT * FROM " + cls + (where != null ? " WHERE " + where : "");
                using (var s = new ManagementObjectSearcher(scope, q))
                {
                    s.Options.Timeout = TimeSpan.FromSeconds(15);
                    using (var found = s.Get())
                        foreach (ManagementObject o in found) result.Add(o);
                }
            }
            catch (Exception ex)
            {
                if (snap != null) snap.Notes.Add("Bereich " + cls + " konnte nicht gelesen werden (" + ex.Message.Trim() + ").");
            }
            return result;
        }

        /// <summary>
        /// Reads a property as trimmed text. A null value, or any exception such as a property the
        /// class lacks, gives an empty string.
        /// </summary>
        private static string P(ManagementBaseObject o, string name)
        {
            try { object v = o[name]; return v == null ? "" : v.ToString().Trim(); }
            catch { return ""; }
        }

        /// <summary>
        /// Parses with the invariant culture and any number style. Empty or unparseable text gives
        /// 0, which Util.Bytes prints as 0 B.
        /// </summary>
        private static double D(string s)
        {
            double d;
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        /// <summary>
        /// Always reads the 64-bit registry view. A missing key, a missing value or any exception
        /// gives an empty string.
        /// </summary>
        private static string RegStr(RegistryHive hive, string path, string name)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (RegistryKey k = baseKey.OpenSubKey(path))
                {
                    object v = k == null ? null : k.GetValue(name);
                    return v == null ? "" : v.ToString();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Maps the numeric Architecture code to a label. An unlisted code passes through
        /// unchanged, for example "7" stays "7".
        /// </summary>
        private static string CpuArch(string code)
        {
            switch (code)
            {
                case "0": return "x86";
                case "5": return "ARM";
                case "9": return "x64";
                case "12": return "ARM64";
                default: return code;
            }
        }

        /// <summary>
        /// Case-insensitive substring test. A null s becomes an empty string and matches only an
        /// empty needle.
        /// </summary>
        private static bool ContainsAny(string s, params string[] n)
        {
            s = (s ?? "").ToLowerInvariant();
            return n.Any(x => s.Contains(x.ToLowerInvariant()));
        }

        public static Snapshot Collect()
        {
            var snap = new Snapshot();

            // The three single-instance classes are queried up front. Each may be null if its
            // query failed, and each block below checks for that.
            ManagementObject os = Q(snap, "Win32_OperatingSystem").FirstOrDefault();
            ManagementObject cs = Q(snap, "Win32_ComputerSystem").FirstOrDefault();
            ManagementObject bios = Q(snap, "Win32_BIOS").FirstOrDefault();

            if (os != null)
            {
                snap.System.Add(new Item("Betriebssystem", P(os, "Caption")));
                snap.System.Add(new Item("Version / Build", P(os, "Version") + " (Build " + P(os, "BuildNumber") + ")"));
                snap.System.Add(new Item("Architektur", P(os, "OSArchitecture")));
                // TotalVisibleMemorySize is in kilobytes, so it is multiplied by 1024 before
                // formatting; 8388608 becomes 8 GB. A failed parse gives 0, and the entry is then
                // left out.
                double mem = D(P(os, "TotalVisibleMemorySize")) * 1024;
                if (mem > 0) snap.System.Add(new Item("Arbeitsspeicher (nutzbar)", Util.Bytes(mem)));
            }
            // These come from Environment, not WMI, so they are listed even when every query
            // fails.
            snap.System.Add(new Item("Computername", Environment.MachineName, true));
            snap.System.Add(new Item("Benutzername", Environment.UserName, true));
            if (cs != null)
            {
                snap.System.Add(new Item("Hersteller", P(cs, "Manufacturer")));
                snap.System.Add(new Item("Modell", P(cs, "Model")));
            }
            if (bios != null)
            {
                snap.System.Add(new Item("BIOS/UEFI-Version", P(bios, "SMBIOSBIOSVersion")));
                snap.System.Add(new Item("Seriennummer (BIOS)", P(bios, "SerialNumber"), true));
            }

            foreach (ManagementObject d in Q(snap, "Win32_DiskDrive"))
                snap.System.Add(new Item("Datenträger", P(d, "Model") + ", " + Util.Bytes(D(P(d, "Size")))));
            // DriveType=3 restricts the list to local fixed disks, leaving out removable, network
            // and optical drives.
            foreach (ManagementObject d in Q(snap, "Win32_LogicalDisk", where: "DriveType=3"))
                snap.System.Add(new Item("Laufwerk " + P(d, "DeviceID"), P(d, "FileSystem") + ", " + Util.Bytes(D(P(d, "Size"))) + ", frei " + Util.Bytes(D(P(d, "FreeSpace")))));

            // Devices: category, name, PNP device ID, detail
            foreach (ManagementObject o in Q(snap, "Win32_Processor"))
                snap.Devices.Add(new HwDevice("Prozessor", P(o, "Name"), "", CpuArch(P(o, "Architecture")) + ", " + P(o, "NumberOfCores") + " Kerne, " + P(o, "NumberOfLogicalProcessors") + " Threads"));
            foreach (ManagementObject o in Q(snap, "Win32_VideoController"))
            {
                string n = P(o, "Name");
                // Display adapters whose name mentions remote display or Hyper-V are skipped.
                if (ContainsAny(n, "Remote Display", "Hyper-V")) continue;
                snap.Devices.Add(new HwDevice("Grafik", n, Util.ShortHwId(P(o, "PNPDeviceID")),
                    (P(o, "DriverVersion").Length > 0) ? "Windows-Treiber " + P(o, "DriverVersion") : ""));
            }
            foreach (ManagementObject o in Q(snap, "Win32_NetworkAdapter", where: "PhysicalAdapter=TRUE"))
            {
                string n = P(o, "Name");
                string pnp = P(o, "PNPDeviceID");
                // Adapters with a PNP ID under ROOT\, and names matching virtual, tunnel, WAN
                // miniport or Bluetooth adapters, are dropped even though the query asks for
                // physical ones.
                if (pnp.StartsWith("ROOT\\", StringComparison.OrdinalIgnoreCase)) continue;
                if (ContainsAny(n, "Bluetooth", "Virtual", "Hyper-V", "TAP-", "WAN Miniport")) continue;
                // Names containing Wi-Fi, WiFi, WLAN, Wireless or 802.11 go to the WLAN category;
                // every other remaining adapter goes to Netzwerk.
                string cat = ContainsAny(n, "Wi-Fi", "WiFi", "WLAN", "Wireless", "802.11") ? "WLAN" : "Netzwerk";
                snap.Devices.Add(new HwDevice(cat, n, Util.ShortHwId(pnp), ""));
            }
            var printersSeen = new HashSet<string>();
            foreach (ManagementObject o in Q(snap, "Win32_Printer"))
            {
                string n = P(o, "DriverName");
                if (n.Length == 0) continue;
                // Printers are listed by driver name, so several queues on one driver collapse
                // into one entry. Software printers such as PDF, XPS, fax or OneNote writers are
                // skipped.
                if (ContainsAny(n, "PDF", "XPS", "Fax", "OneNote", "Document Writer", "Remote Desktop", "Virtual Print")) continue;
                string detail = string.Equals(P(o, "Network"), "True", StringComparison.OrdinalIgnoreCase) ? "Netzwerkdrucker" : "lokal angeschlossen";
                // The duplicate key is driver plus detail, so one driver used both locally and
                // over the network appears twice.
                if (!printersSeen.Add(n + "|" + detail)) continue;
                snap.Devices.Add(new HwDevice("Drucker", n, "", detail));
            }
            // Fingerprint readers are found by the PnP class Biometric or by an English or German
            // name fragment. The LIKE patterns leave out the first letter, so both capitalisations
            // match.
            foreach (ManagementObject o in Q(snap, "Win32_PnPEntity", where: "PNPClass='Biometric' OR Name LIKE '%ingerprint%' OR Name LIKE '%ingerabdruck%'"))
                snap.Devices.Add(new HwDevice("Fingerabdruck", P(o, "Name"), Util.ShortHwId(P(o, "PNPDeviceID"))));
            // The set is emptied and reused to drop duplicate audio device names.
            printersSeen.Clear();
            foreach (ManagementObject o in Q(snap, "Win32_SoundDevice"))
            {
                string n = P(o, "Name");
                if (P(o, "PNPDeviceID").StartsWith("ROOT\\", StringComparison.OrdinalIgnoreCase)) continue;
                if (ContainsAny(n, "Virtual")) continue;
                if (n.Length == 0 || !printersSeen.Add(n)) continue;
                snap.Devices.Add(new HwDevice("Audio", n, Util.ShortHwId(P(o, "PNPDeviceID"))));
            }

            // The code reads 1 as legacy BIOS and 2 as UEFI. Any other value, a false return or a
            // failed call leaves "nicht ermittelt".
            var fwType = "nicht ermittelt";
            bool legacy = false;
            try
            {
                uint f = 0;
                if (GetFirmwareType(ref f))
                {
                    fwType = f == 2 ? "UEFI" : f == 1 ? "Legacy-BIOS" : "nicht ermittelt";
                    // legacy is used only to explain a missing Secure Boot value below.
                    legacy = f == 1;
                }
            }
            catch { }
            snap.Devices.Add(new HwDevice("Firmware", fwType, "", bios != null && P(bios, "SMBIOSBIOSVersion").Length > 0 ? "Version " + P(bios, "SMBIOSBIOSVersion") : ""));
            // The value is compared as text: "1" means active and "0" inactive. The empty string
            // RegStr returns on failure falls back to the firmware type.
            string sb = RegStr(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
            snap.Devices.Add(new HwDevice("Secure Boot", sb == "1" ? "aktiv" : sb == "0" ? "nicht aktiv" : (legacy ? "nicht vorhanden (Legacy-BIOS)" : "nicht ermittelbar")));

            // The TPM is first looked up by its PnP device name. Win32_Tpm is queried only when
            // that finds nothing, and reading it may need administrator rights.
            ManagementObject tpmPnp = Q(snap, "Win32_PnPEntity", where: "Name LIKE 'Trusted Platform Module%'").FirstOrDefault();
            if (tpmPnp != null)
            {
                snap.Devices.Add(new HwDevice("TPM", P(tpmPnp, "Name")));
            }
            else
            {
                // snap is passed as null, so a failure here adds no note; the device entry itself
                // says the TPM was not found or not readable. SpecVersion is cut at the first
                // comma, so "2.0, 0, 1.38" gives "2.0".
                ManagementObject tpm = Q(null, "Win32_Tpm", scope: @"root\CIMV2\Security\MicrosoftTpm").FirstOrDefault();
                snap.Devices.Add(new HwDevice("TPM", tpm != null ? ("vorhanden, Version " + P(tpm, "SpecVersion").Split(',')[0]) : "nicht gefunden oder ohne Administratorrechte nicht lesbar"));
            }

            // Programs are read last. Folder sizes are not measured here and need a separate
            // MeasureFolders call.
            snap.Programs = ReadPrograms();
            snap.Notes.Add("Microsoft-Store-Apps und portable Programme werden nicht erfasst.");
            return snap;
        }

        /// <summary>
        /// Scans the Uninstall key in the 64-bit and 32-bit machine views and in the current-user
        /// hive. It keeps only entries that have a display name and are not system components,
        /// child entries or updates. Duplicates are detected by trimmed name plus version, ignoring
        /// case, so a program registered in both views is listed once. The result is sorted by name
        /// in the current culture, ignoring case.
        /// </summary>
        public static List<ProgramEntry> ReadPrograms()
        {
            var list = new List<ProgramEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<RegistryHive, RegistryView> scan = (hive, view) =>
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey root = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (root == null) return;
                        foreach (string sub in root.GetSubKeyNames())
                        {
                            // A failure reading one subkey skips only that entry; a failure
                            // opening the hive or Uninstall key skips that whole scan.
                            try
                            {
                                using (RegistryKey k = root.OpenSubKey(sub))
                                {
                                    string name = Convert.ToString(k.GetValue("DisplayName"));
                                    if (string.IsNullOrWhiteSpace(name)) continue;
                                    if (Convert.ToString(k.GetValue("SystemComponent")) == "1") continue; // Windows component
                                    if (k.GetValue("ParentKeyName") != null) continue; // child entry rendered under its parent
                                    string releaseType = Convert.ToString(k.GetValue("ReleaseType"));
                                    // Updates are filtered both by ReleaseType and by English name
                                    // prefixes.
                                    if (releaseType == "Update" || releaseType == "Hotfix" || releaseType == "Security Update" || releaseType == "Service Pack") continue;
                                    if (name.StartsWith("Security Update for", StringComparison.OrdinalIgnoreCase) ||
                                        name.StartsWith("Update for", StringComparison.OrdinalIgnoreCase)) continue;
                                    string ver = Convert.ToString(k.GetValue("DisplayVersion"));
                                    // A missing DisplayVersion becomes an empty string, so "App|"
                                    // and "App|1.0" are different keys and both are kept.
                                    string key = name.Trim() + "|" + ver;
                                    if (!seen.Add(key)) continue;
                                    list.Add(new ProgramEntry(name.Trim(), ver, Convert.ToString(k.GetValue("Publisher"))));
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            };
            scan(RegistryHive.LocalMachine, RegistryView.Registry64);
            scan(RegistryHive.LocalMachine, RegistryView.Registry32);
            scan(RegistryHive.CurrentUser, RegistryView.Default);
            return list.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Resolves a known-folder GUID to its path. It returns null when the call fails or throws,
        /// and the returned buffer is freed only on success.
        /// </summary>
        private static string Known(Guid id)
        {
            try
            {
                IntPtr p;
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
        /// Measures the standard user folders one by one and stores each result in snap.Folders in
        /// the order of targets. progress and cancel may both be null. Cancellation is checked
        /// after a folder's result is added, so an interrupted run keeps that folder's result and
        /// leaves FoldersDone false.
        /// </summary>
        public static void MeasureFolders(Snapshot snap, Action<string> progress, Func<bool> cancel)
        {
            var targets = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string,string>("Dokumente", Environment.GetFolderPath(Environment.SpecialFolder.Personal)),
                new KeyValuePair<string,string>("Bilder", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
                new KeyValuePair<string,string>("Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
                new KeyValuePair<string,string>("Musik", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
            };
            // Downloads comes from the known-folder lookup; if that fails, the path is taken as
            // Downloads under the user profile.
            targets.Add(new KeyValuePair<string, string>("Downloads",
                Known(new Guid("374DE290-123F-4565-9164-39C4925E467B")) ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")));
            targets.Add(new KeyValuePair<string, string>("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));

            // Earlier results are cleared first, so a repeated call replaces the list rather than
            // appending to it.
            snap.Folders.Clear();
            snap.FoldersDone = false;
            foreach (var t in targets)
            {
                if (progress != null) progress("Berechne Größe: " + t.Key + " ...");
                var fs = FolderScan.Measure(t.Key, t.Value, cancel);
                snap.Folders.Add(fs);
                if (cancel != null && cancel()) return;
            }
            snap.FoldersDone = true;
        }
    }

    public static class Util
    {
        /// <summary>
        /// Attribute bits that the FileAttributes enum does not name; IsCloudOnly tests them
        /// together with Offline.
        /// </summary>
        private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
        private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

        /// <summary>
        /// Null or empty input gives an empty string, and up to seven characters give ****. Longer
        /// values keep their last two characters, so "ABCD1234" gives "****34".
        /// </summary>
        public static string Mask(string v)
        {
            if (string.IsNullOrEmpty(v)) return v ?? "";
            if (v.Length > 7) return "****" + v.Substring(v.Length - 2);
            return "****";
        }

        /// <summary>
        /// Lower-cases the text and splits it at every character that is not a letter or digit,
        /// dropping empty pieces. "Foo-Bar 2" gives foo, bar and 2, and null gives an empty array.
        /// </summary>
        public static string[] Tokens(string s)
        {
            var parts = new List<string>();
            var sb = new StringBuilder();
            string t = (s ?? "").ToLowerInvariant();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else { if (sb.Length > 0) { parts.Add(sb.ToString()); sb.Clear(); } }
            }
            if (sb.Length > 0) parts.Add(sb.ToString());
            return parts.ToArray();
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit is PB, then formats with
        /// German decimal commas. 1536 gives "1,5 KB" and 1023 gives "1023 B".
        /// </summary>
        public static string Bytes(double b)
        {
            string[] u = { "B", "KB", "MB", "GB", "TB", "PB" };
            int i = 0;
            while (b >= 1024 && i < u.Length - 1) { b /= 1024; i++; }
            return b.ToString(i == 0 ? "0" : "0.##", CultureInfo.GetCultureInfo("de-DE")) + " " + u[i];
        }

        /// <summary>
        /// Keeps the ID up to its second backslash and removes REV, SUBSYS and CC parts.
        /// "PCI\VEN_ABCD&amp;DEV_1234&amp;SUBSYS_0000&amp;REV_01\4&amp;X" gives
        /// "PCI\VEN_ABCD&amp;DEV_1234". An ID with fewer than two backslashes is only trimmed and
        /// stripped.
        /// </summary>
        public static string ShortHwId(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            string s = id.Trim();
            int p = s.IndexOf('\\');
            if (p >= 0)
            {
                int q = s.IndexOf('\\', p + 1);
                if (q >= 0) s = s.Substring(0, q);
            }
            s = Regex.Replace(s, @"&(REV|SUBSYS|CC)_[0-9A-Fa-f]+", "");
            return s;
        }

        /// <summary>VID_xxxx&PID_xxxx normalized for list matching.</summary>
        public static string UsbId(string hwId)
        {
            // The lazy .*? takes the first PID after the VID, so "USB\VID_ABCD&PID_12EF" gives
            // "abcd:12ef". No match gives an empty string.
            Match m = Regex.Match(hwId ?? "", @"VID_([0-9A-Fa-f]{4}).*?PID_([0-9A-Fa-f]{4})");
            return m.Success ? (m.Groups[1].Value + ":" + m.Groups[2].Value).ToLowerInvariant() : "";
        }

        /// <summary>
        /// True when Offline or either recall attribute is set.
        /// </summary>
        public static bool IsCloudOnly(FileAttributes a)
        {
            return (a & (FileAttributes.Offline | RecallOnDataAccess | RecallOnOpen)) != 0;
        }
    }
}
