using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace TortaNor.Tests
{
    /// <summary>Runs the built program as a user does: the start command stubs/run, or mono with
    /// the kernel32 stand-in on a copy of TortaNor.exe.</summary>
    static class Exe
    {
        public static readonly string Top = FindTop();

        static string FindTop()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "stubs", "run"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        public sealed class Result { public int Code; public string Out; }

        public static Result Run(IDictionary<string, string> env, params string[] args)
        {
            return RunExe(null, env, args);
        }

        /// <summary>exe null: stubs/run with the built program.</summary>
        public static Result RunExe(string exe, IDictionary<string, string> env, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe == null ? Path.Combine(Top, "stubs", "run") : "mono")
            {
                Arguments = string.Join(" ", (exe == null ? args : new[] { exe }.Concat(args)).Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            psi.EnvironmentVariables["LANG"] = "C.UTF-8";
            psi.EnvironmentVariables.Remove("WMI_DATA");
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            if (exe != null) psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Top, "src", "bin", "libkernel32.so");
            if (env != null) foreach (var e in env) psi.EnvironmentVariables[e.Key] = e.Value;
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(string.Join(" ", args)); }
                return new Result { Code = p.ExitCode, Out = output.Replace("\r\n", "\n") };
            }
        }

        /// <summary>Folders for one test run, removed when it ends.</summary>
        static readonly string Temp = Path.Combine(Path.GetTempPath(), "tortanor-test-" + Guid.NewGuid().ToString("N"));

        static Exe()
        {
            AppDomain.CurrentDomain.DomainUnload += delegate { if (Directory.Exists(Temp)) Directory.Delete(Temp, true); };
        }

        public static string TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Temp, Guid.NewGuid().ToString("N"))).FullName;
        }

        public static void CopyDir(string from, string to)
        {
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(f, target);
            }
        }
    }

    /// <summary>The PC of tests/data: WMI description, registry and user folders, copied to a
    /// fresh folder, since Mono writes into its registry folders.</summary>
    static class Pc
    {
        public static Dictionary<string, string> Env()
        {
            string d = Exe.TempDir();
            Exe.CopyDir(Path.Combine(Exe.Top, "tests", "data"), d);
            return new Dictionary<string, string>
            {
                { "WMI_DATA", Path.Combine(d, "pc.wmi") },
                { "MONO_REGISTRY_PATH", Path.Combine(d, "registry") },
                { "HOME", Path.Combine(d, "home") },
            };
        }

        /// <summary>
        /// The same PC for this process: its WMI description and the machine's Uninstall keys, without
        /// the Secure Boot value. Mono reads HOME only at start, so the user's keys stay out.
        /// </summary>
        public static string InProcess() { return setUp.Value; }

        static readonly Lazy<string> setUp = new Lazy<string>(delegate
        {
            string d = Exe.TempDir();
            string software = Path.Combine("registry", "LocalMachine", "software");
            Exe.CopyDir(Path.Combine(Exe.Top, "tests", "data", software), Path.Combine(d, software));
            File.Copy(Path.Combine(Exe.Top, "tests", "data", "pc.wmi"), Path.Combine(d, "pc.wmi"));
            Environment.SetEnvironmentVariable("WMI_DATA", Path.Combine(d, "pc.wmi"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(d, "registry"));
            return d;
        });
    }
}
