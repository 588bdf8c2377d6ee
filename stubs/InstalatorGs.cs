// Stand-in pentru instalatorul Ghostscript pentru Windows (gs<cifre>w64.exe), care nu rulează sub
// Mono pe Debian. Munca reală o face pachetul Debian „ghostscript”; acest program doar îl „instalează”
// cu ce citește ComprimaPDF din registru:
//   /S          instalare fără întrebări (singurul mod); versiunea = `gs --version` (ex. 10.00.0).
//               Folderul <bază>/gs/gs<versiune> primește bin/gswin64c.exe (script: exec gs "$@") și
//               uninstgs.exe (copia acestui exe). În HKLM (registrul Mono, vezi MONO_REGISTRY_PATH):
//                 SOFTWARE\GPL Ghostscript\<versiune>          GS_DLL = <folder>/bin/gsdll64.dll
//                 SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GPL Ghostscript <versiune>
//                   DisplayName, DisplayVersion, UninstallString = "<folder>/uninstgs.exe" /uninstall
//   /uninstall  (cu sau fără /S; rulat ca uninstgs.exe ajunge și /S) șterge cheile și fișierele.
// <bază>: CPDF_GS_INSTALARE dacă e setată, altfel <MONO_REGISTRY_PATH>/ProgramFiles (lângă registrul
// „mașinii”), altfel folderul temporar. Coduri de ieșire: 0 reușit, 1 argumente greșite,
// 2 gs lipsește, 3 eroare la scriere/ștergere. Construire: mcs -out:gs10000w64.exe stubs/InstalatorGs.cs
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

static class InstalatorGs
{
    const string CheieGs = @"SOFTWARE\GPL Ghostscript\";
    const string CheieDezinstalare = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GPL Ghostscript ";

    static int Main(string[] args)
    {
        string exe = Path.GetFullPath(typeof(InstalatorGs).Assembly.Location);
        bool tacut = false;
        bool dezinstalare = Path.GetFileName(exe).Equals("uninstgs.exe", StringComparison.OrdinalIgnoreCase);
        foreach (string a in args)
        {
            if (a == "/S") tacut = true;
            else if (a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) dezinstalare = true;
            else return Eroare(1, "argument necunoscut „" + a + "” (folosire: /S sau /uninstall [/S])");
        }
        if (!dezinstalare && !tacut)
            return Eroare(1, "aici există doar instalarea fără întrebări: rulați cu /S");
        try
        {
            return dezinstalare ? Dezinstaleaza(exe) : Instaleaza(exe);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
            || e is System.Security.SecurityException || e is System.ComponentModel.Win32Exception)
        {
            return Eroare(3, e.Message);
        }
    }

    static int Eroare(int cod, string mesaj)
    {
        Console.Error.WriteLine("InstalatorGs: " + mesaj);
        return cod;
    }

    // gs-ul Debianului: primul de pe PATH, altfel /usr/bin/gs; null dacă lipsește.
    static string CaleGs()
    {
        foreach (string d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':'))
            if (d.StartsWith("/") && File.Exists(Path.Combine(d, "gs"))) return Path.Combine(d, "gs");
        return File.Exists("/usr/bin/gs") ? "/usr/bin/gs" : null;
    }

    static string Ruleaza(string program, string argumente)
    {
        ProcessStartInfo psi = new ProcessStartInfo(program, argumente);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi))
        {
            string iesire = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new IOException(program + " " + argumente + ": cod " + p.ExitCode);
            return iesire.Trim();
        }
    }

    static string FolderInstalare(string versiune)
    {
        string baza = Environment.GetEnvironmentVariable("CPDF_GS_INSTALARE");
        string registru = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
        if (String.IsNullOrEmpty(baza))
            baza = String.IsNullOrEmpty(registru) ? Path.GetTempPath() : Path.Combine(registru, "ProgramFiles");
        return Path.Combine(Path.GetFullPath(baza), "gs", "gs" + versiune);
    }

    static RegistryKey Hklm()
    {
        return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
    }

    static int Instaleaza(string exe)
    {
        string gs = CaleGs();
        if (gs == null) return Eroare(2, "lipsește Ghostscript-ul Debianului (pachetul ghostscript, gs pe PATH)");
        string versiune;
        Version v;
        try { versiune = Ruleaza(gs, "--version"); }
        catch (System.ComponentModel.Win32Exception e) { return Eroare(2, gs + ": " + e.Message); }
        if (!Version.TryParse(versiune, out v)) return Eroare(2, gs + " --version a răspuns „" + versiune + "”");

        string folder = FolderInstalare(versiune), bin = Path.Combine(folder, "bin");
        string gswin = Path.Combine(bin, "gswin64c.exe"), dll = Path.Combine(bin, "gsdll64.dll");
        string dezinstalator = Path.Combine(folder, "uninstgs.exe");
        Directory.CreateDirectory(bin);
        File.WriteAllText(gswin, "#!/bin/sh\nexec '" + gs.Replace("'", "'\\''") + "' \"$@\"\n");
        Ruleaza("chmod", "755 \"" + gswin + "\"");
        if (!String.Equals(exe, dezinstalator)) File.Copy(exe, dezinstalator, true);

        using (RegistryKey hklm = Hklm())
        {
            using (RegistryKey k = hklm.CreateSubKey(CheieGs + versiune))
                k.SetValue("GS_DLL", dll);
            using (RegistryKey k = hklm.CreateSubKey(CheieDezinstalare + versiune))
            {
                k.SetValue("DisplayName", "GPL Ghostscript " + versiune + " (64 bit)");
                k.SetValue("DisplayVersion", versiune);
                k.SetValue("UninstallString", "\"" + dezinstalator + "\" /uninstall");
            }
        }
        return 0;
    }

    static int Dezinstaleaza(string exe)
    {
        // Rulat din folderul instalării (uninstgs.exe): versiunea e în numele folderului gs<versiune>.
        string folder = Path.GetDirectoryName(exe), versiune = Path.GetFileName(folder);
        if (Path.GetFileName(exe).Equals("uninstgs.exe", StringComparison.OrdinalIgnoreCase) && versiune.StartsWith("gs"))
            versiune = versiune.Substring(2);
        else
        {
            string gs = CaleGs();
            if (gs == null) return Eroare(2, "lipsește gs: nu știu ce versiune să dezinstalez");
            versiune = Ruleaza(gs, "--version");
            folder = FolderInstalare(versiune);
        }
        using (RegistryKey hklm = Hklm())
        {
            hklm.DeleteSubKeyTree(CheieGs + versiune, false);
            hklm.DeleteSubKeyTree(CheieDezinstalare + versiune, false);
        }
        // Doar fișierele puse de instalare, apoi folderele rămase goale.
        foreach (string f in new[] { "bin/gswin64c.exe", "uninstgs.exe" })
        {
            string cale = Path.Combine(folder, f);
            if (Directory.Exists(Path.GetDirectoryName(cale))) File.Delete(cale);
        }
        foreach (string d in new[] { Path.Combine(folder, "bin"), folder, Path.GetDirectoryName(folder) })
            if (Directory.Exists(d) && Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d);
        return 0;
    }
}
