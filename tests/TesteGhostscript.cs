/*
 * Tests Ghostscript detection and the related command-line modes. Candidates come from two
 * sources: a registry copy (via InstaleazaGs) and a portable gs\bin\gswin64c.exe beside the
 * program's assembly, which is faked as a shell script that echoes a version. Detecteaza lists the
 * candidates, picks the newest usable one and explains each choice through Descriere. Its flag
 * restricts the search to the portable copy. Dispose deletes the portable folder so no test sees
 * another test's copy.
 */
using System.IO;
using Xunit;

namespace ComprimaPDF.Teste {
    public class TesteGhostscript : Mediu {
        // Copia portabilă gs\bin\gswin64c.exe de lângă ComprimaPDF.exe, un script cu versiunea dată.
        private static readonly string Portabil = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "gs");

        /// <summary>
        /// Writes an sh script that prints the given text and marks it executable so the detector
        /// can run it. Any string works, which lets a test feed something that isn't a version.
        /// </summary>
        private static void PuneGsPortabil(string versiune) {
            Directory.CreateDirectory(Path.Combine(Portabil, "bin"));
            string exe = Path.Combine(Portabil, "bin", "gswin64c.exe");
            File.WriteAllText(exe, "#!/bin/sh\necho " + versiune + "\n");
            string s;
            Ruleaza("chmod", "755 \"" + exe + "\"", out s);
        }

        public override void Dispose() {
            if (Directory.Exists(Portabil)) Directory.Delete(Portabil, true);
            base.Dispose();
        }

        [Fact]
        public void VerificaGsFaraInstalareSpuneLipsa() {
            DezinstaleazaGs();
            string iesire;
            Assert.Equal(Program.CodFaraGhostscript, Main(out iesire, "--verifica-gs"));
            Assert.Equal("LIPSA", iesire);
            // The uninstaller lookup returns the same missing-Ghostscript code.
            Assert.Equal(Program.CodFaraGhostscript, Main(out iesire, "--gaseste-dezinstalator-gs"));
        }

        [Fact]
        public void InfoGsArataCeAGasitSiCeAAles() {
            InstaleazaGs();
            string iesire;
            Assert.Equal(Program.CodOk, Main(out iesire, "--info-gs"));
            Assert.Contains("registru: HKLM\\SOFTWARE\\GPL Ghostscript", iesire);
            Assert.Contains("Ales: " + Path.Combine(BinGs(), "gswin64c.exe"), iesire);
        }

        private static string BinGs() {
            // The registry copy sits under the folder named by MONO_REGISTRY_PATH, so the expected
            // bin path is built from it.
            return Path.Combine(System.Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), "ProgramFiles", "gs", "gs10.00.0", "bin");
        }

        [Fact]
        public void CaleGsDaFolderulBin() {
            InstaleazaGs();
            string iesire;
            Assert.Equal(Program.CodOk, Main(out iesire, "--cale-gs"));
            Assert.Equal(BinGs(), iesire.Trim());
        }

        [Fact]
        public void GasesteDezinstalatorulDinRegistru() {
            InstaleazaGs();
            string iesire;
            Assert.Equal(Program.CodOk, Main(out iesire, "--gaseste-dezinstalator-gs"));
            Assert.EndsWith("uninstgs.exe\" /uninstall", iesire);
            // The argument true adds the silent /S switch after /uninstall.
            Assert.EndsWith(" /uninstall /S", Ghostscript.DezinstalatorGs(true));
        }

        [Fact]
        public void CelMaiNouUtilizabilCastiga() {
            InstaleazaGs();
            // 10.05.1 is newer than the installed 10.00.0, so the portable copy must win and the
            // registry copy is reported as older.
            PuneGsPortabil("10.05.1");
            DetectareGs d = Ghostscript.Detecteaza(false);
            Assert.Equal(2, d.Candidati.Count);
            Assert.Equal("10.05.1", Ghostscript.Formateaza(d.Ales.Versiune));
            Assert.Contains(d.Descriere(), r => r.StartsWith("Neales: ") && r.EndsWith("mai vechi decât cel ales"));
        }

        [Fact]
        public void PreaVechiSeRaporteazaVechiSiNuSeAlege() {
            // 9.27.0 is too old to be chosen, so --verifica-gs prints VECHI with the version and
            // still exits with CodFaraGhostscript.
            PuneGsPortabil("9.27.0");
            string iesire;
            Assert.Equal(Program.CodFaraGhostscript, Main(out iesire, "--doar-gs-portabil", "--verifica-gs"));
            Assert.Equal("VECHI 9.27.0", iesire);
        }

        [Fact]
        public void DoarPortabilIgnoraCelInstalat() {
            InstaleazaGs();
            // true limits detection to the portable copy, so the registry install gives no
            // candidate and no registry line.
            DetectareGs d = Ghostscript.Detecteaza(true);
            Assert.Empty(d.Candidati);
            Assert.Null(d.Ales);
            Assert.DoesNotContain(d.Descriere(), r => r.Contains("registru"));
        }

        [Fact]
        public void CandidatCareNuRaspundeNuSeAlege() {
            PuneGsPortabil("nu-e-versiune");
            DetectareGs d = Ghostscript.Detecteaza(true);
            // Output that isn't a version leaves Versiune null, and such a candidate is not
            // chosen.
            Assert.Null(d.Candidati[0].Versiune);
            Assert.Null(d.Ales);
            Assert.Contains(d.Descriere(), r => r.EndsWith("nu a răspuns la --version"));
        }
    }
}
