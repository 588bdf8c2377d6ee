/*
 * Looks for a usable gswin64c.exe in a portable copy next to the program, in folders named by the
 * 64-bit registry and under Program Files\gs, asking each executable found for its version. Adauga
 * collects unique candidates into a DetectareGs, which also records every place searched;
 * Detecteaza then picks the newest one that meets VersiuneMinima. Descriere turns that record into
 * text, and DezinstalatorGs separately reads the uninstall command from the registry. Failures
 * reading folders, the registry or starting a process are absorbed, so they only mean fewer
 * candidates or a null result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ComprimaPDF
{
    // Un gswin64c.exe găsit: unde, de unde a venit și ce versiune a spus.
    internal sealed class CandidatGs
    {
        public string CaleExe;
        public Version Versiune;    // null dacă nu a răspuns la --version
        public string Sursa;
    }

    // Rezultatul căutării: toți candidații, cel ales și locurile cercetate.
    internal sealed class DetectareGs
    {
        /// <summary>
        /// Kept in discovery order; Adauga excludes duplicate paths.
        /// </summary>
        public readonly List<CandidatGs> Candidati = new List<CandidatGs>();
        /// <summary>
        /// Stays null when no candidate has a version at or above VersiuneMinima.
        /// </summary>
        public CandidatGs Ales;
        /// <summary>
        /// Each place is recorded even when nothing was found there.
        /// </summary>
        public readonly List<string> Locuri = new List<string>();

        // Rândurile pentru --info-gs: unde s-a căutat, ce s-a găsit, ce s-a ales și de ce.
        public List<string> Descriere()
        {
            List<string> r = new List<string>();
            r.Add("Ghostscript căutat în:");
            foreach (string l in Locuri) r.Add("  " + l);
            if (Candidati.Count == 0) r.Add("Nu am găsit niciun Ghostscript (gswin64c.exe).");
            foreach (CandidatGs c in Candidati)
                r.Add("Găsit: " + c.CaleExe + " (" + c.Sursa + "), versiunea " +
                      (c.Versiune != null ? Ghostscript.Formateaza(c.Versiune) : "necunoscută"));
            if (Ales != null)
                r.Add("Ales: " + Ales.CaleExe + " (" + Ghostscript.Formateaza(Ales.Versiune) + ")");
            else
                r.Add("Niciun Ghostscript utilizabil (minim " + Ghostscript.Formateaza(Ghostscript.VersiuneMinima) + ").");
            // Every candidate other than the chosen one gets a reason, tested in order: no
            // version, below the minimum, otherwise older than the chosen one.
            foreach (CandidatGs c in Candidati)
            {
                if (c == Ales) continue;
                string motiv = c.Versiune == null ? "nu a răspuns la --version"
                    : c.Versiune < Ghostscript.VersiuneMinima ? "prea vechi (minim " + Ghostscript.Formateaza(Ghostscript.VersiuneMinima) + ")"
                    : "mai vechi decât cel ales";
                r.Add("Neales: " + c.CaleExe + ": " + motiv);
            }
            return r;
        }
    }

    // Căutarea Ghostscript-ului pentru Windows pe 64 de biți (gswin64c.exe), în ordinea:
    // copia portabilă gs\bin de lângă exe, registrul (HKLM\SOFTWARE\GPL Ghostscript),
    // apoi %ProgramFiles%\gs.
    internal static class Ghostscript
    {
        /// <summary>
        /// The oldest version accepted is 9.50.0; an older candidate is still listed, but never
        /// chosen.
        /// </summary>
        public static readonly Version VersiuneMinima = new Version(9, 50, 0);
        private const string NumeExe = "gswin64c.exe";
        private const int TermenVersiuneMs = 5000;
        private const string CheieGs = @"SOFTWARE\GPL Ghostscript";
        private const string CheieDezinstalare = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        // Forma folosită de Ghostscript: minorul are mereu două cifre („10.05.1").
        public static string Formateaza(Version v)
        {
            if (v == null) return "";
            // Build is -1 when a Version has only two parts, so Math.Max shows it as 0: new
            // Version(10, 5) prints as "10.05.0".
            return v.Major + "." + v.Minor.ToString("00") + "." + Math.Max(0, v.Build);
        }

        public static DetectareGs Detecteaza(bool doarPortabil)
        {
            DetectareGs d = new DetectareGs();
            // Based on the assembly's location, so the working directory does not matter.
            string langaExe = Path.GetDirectoryName(typeof(Ghostscript).Assembly.Location);
            string portabil = Path.Combine(langaExe, "gs", "bin", NumeExe);
            d.Locuri.Add("gs\\ de lângă exe: " + Path.GetDirectoryName(portabil));
            // The portable copy is checked first and even when doarPortabil is set.
            Adauga(d, portabil, "copie portabilă");
            if (!doarPortabil)
            {
                d.Locuri.Add("registru: HKLM\\" + CheieGs);
                foreach (string bin in FoldereDinRegistru()) Adauga(d, Path.Combine(bin, NumeExe), "registru");
                string pf = Environment.GetEnvironmentVariable("ProgramFiles");
                // Falls back to the known folder when the variable is missing or empty.
                if (String.IsNullOrEmpty(pf)) pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (!String.IsNullOrEmpty(pf))
                {
                    string gs = Path.Combine(pf, "gs");
                    d.Locuri.Add("%ProgramFiles%\\gs: " + gs);
                    try
                    {
                        if (Directory.Exists(gs))
                            foreach (string f in Directory.GetDirectories(gs, "gs*"))
                                Adauga(d, Path.Combine(f, "bin", NumeExe), "%ProgramFiles%");
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            // Cel mai nou dintre cei cu versiunea minimă.
            foreach (CandidatGs c in d.Candidati)
                if (c.Versiune != null && c.Versiune >= VersiuneMinima && (d.Ales == null || c.Versiune > d.Ales.Versiune))
                    d.Ales = c;
            // The comparison is strict, so of two candidates with equal versions the one found
            // first stays chosen, e.g. the portable copy over an identical installed one.
            return d;
        }

        private static void Adauga(DetectareGs d, string cale, string sursa)
        {
            // A missing file is passed over silently; the full path is built only for files that
            // exist.
            if (!File.Exists(cale)) return;
            string completa = Path.GetFullPath(cale);
            // Același exe văzut din două locuri se ia o singură dată.
            foreach (CandidatGs c in d.Candidati)
                if (String.Equals(c.CaleExe, completa, StringComparison.OrdinalIgnoreCase)) return;
            // The version is read once for each unique executable, which can take up to
            // TermenVersiuneMs each.
            d.Candidati.Add(new CandidatGs { CaleExe = completa, Sursa = sursa, Versiune = CitesteVersiunea(completa) });
        }

        // Rulează gswin64c --version cu termen scurt; null dacă nu răspunde cu o versiune.
        private static Version CitesteVersiunea(string exe)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, "--version");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    System.Threading.Tasks.Task<string> iesire = p.StandardOutput.ReadToEndAsync();
                    // stderr is drained as well, so the process cannot stall on a full pipe; its
                    // text is not used.
                    p.StandardError.ReadToEndAsync();
                    // Stops waiting after TermenVersiuneMs; errors from Kill are ignored because
                    // the process may already have exited.
                    if (!p.WaitForExit(TermenVersiuneMs))
                    {
                        try { p.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
                        return null;
                    }
                    Version v;
                    // Expects output such as "10.05.1" with a trailing newline, which Trim
                    // removes; any other text gives null.
                    return Version.TryParse(iesire.Result.Trim(), out v) ? v : null;
                }
            }
            catch (System.ComponentModel.Win32Exception) { return null; }
            catch (IOException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        // Folderele bin din HKLM\SOFTWARE\GPL Ghostscript\<versiune>, valoarea GS_DLL.
        private static List<string> FoldereDinRegistru()
        {
            List<string> r = new List<string>();
            try
            {
                // RegistryView.Registry64 reads the 64-bit view even from a 32-bit process.
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey gs = k.OpenSubKey(CheieGs))
                {
                    if (gs == null) return r;
                    foreach (string versiune in gs.GetSubKeyNames())
                        using (RegistryKey v = gs.OpenSubKey(versiune))
                        {
                            // The folder holding GS_DLL is taken as the bin folder; Adauga then
                            // checks whether the executable is actually there.
                            string dll = v == null ? null : v.GetValue("GS_DLL") as string;
                            if (!String.IsNullOrEmpty(dll)) r.Add(Path.GetDirectoryName(dll));
                        }
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            catch (ArgumentException) { }
            return r;
        }

        // Comanda de dezinstalare a Ghostscript-ului instalat (UninstallString); null dacă nu e
        // înregistrat. include = true adaugă /S, dezinstalarea fără întrebări.
        public static string DezinstalatorGs(bool include)
        {
            try
            {
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey u = k.OpenSubKey(CheieDezinstalare))
                {
                    if (u == null) return null;
                    // Returns the first matching entry in the order GetSubKeyNames gives. The
                    // DisplayName prefix is matched case-sensitively, and entries without an
                    // UninstallString are passed over.
                    foreach (string nume in u.GetSubKeyNames())
                        using (RegistryKey e = u.OpenSubKey(nume))
                        {
                            string afisat = e == null ? null : e.GetValue("DisplayName") as string;
                            string comanda = e == null ? null : e.GetValue("UninstallString") as string;
                            if (afisat != null && afisat.StartsWith("GPL Ghostscript", StringComparison.Ordinal) && !String.IsNullOrEmpty(comanda))
                                return include ? comanda + " /S" : comanda;
                        }
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            return null;
        }
    }
}
