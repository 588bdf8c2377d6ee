/*
 * Tests for fetching and checking the Ghostscript installer. The --test-descarcare, --descarca-gs
 * and --verifica-instalator modes run through Main and are judged by exit code and output text.
 * The Descarcare helpers are also called directly, to show that each of these raises
 * ExceptieVerificare: a wrong SHA-256, an unsigned file, a file signed under another name, a
 * plain-http or off-list host, and a release without a w64 asset. Files go under Fisiere and
 * Dosar. The foreign signer is made at test time with openssl and osslsigncode from the test CA
 * kept under Generat.
 */
using System;
using System.IO;
using Xunit;

namespace ComprimaPDF.Teste {
    // Descărcarea și verificarea instalatorului Ghostscript, față de stand-in-ul GitHub din rețeaua
    // izolată în care rulează testele (stubs/izolat).
    public class TesteDescarcare : Mediu {
        /// <summary>
        /// Folder of prepared artifacts, holding the unsigned installer copy and the test CA key
        /// and certificate that the signing test reuses.
        /// </summary>
        private static readonly string Generat = Path.Combine(Stubs, "generat");

        [Fact]
        public void TestDescarcareVerificaSiSterge() {
            string iesire;
            // The test mode must download, check the hash and the signature, then delete the file,
            // so the empty folder at the end shows nothing was left behind.
            Assert.Equal(Program.CodOk, Main(out iesire, "--test-descarcare", Fisiere));
            Assert.Contains("SHA-256: corect", iesire);
            Assert.Contains("Semnătură Authenticode: validă, semnatar „Artifex Software, Inc.”", iesire);
            Assert.Contains("Fișierul descărcat a fost șters.", iesire);
            Assert.Empty(Directory.GetFileSystemEntries(Fisiere));
        }

        [Fact]
        public void DescarcaGsPastreazaFisierulSiSuma() {
            string iesire;
            Assert.Equal(Program.CodOk, Main(out iesire, "--descarca-gs", Fisiere));
            string f = Path.Combine(Fisiere, Path.GetFileName(Instalator));
            // Equal compares the whole sidecar file, so it must hold exactly the digest text with
            // no trailing newline.
            Assert.Equal(Descarcare.CalculeazaSha256(Instalator), File.ReadAllText(f + ".sha256"));
        }

        [Fact]
        public void VerificaInstalatorulCuSiFaraRaspunsulApi() {
            string f = Path.Combine(Fisiere, Path.GetFileName(Instalator));
            // The same file is checked twice: first offline, then with an API reply whose asset
            // name and size match the local copy. Both paths must accept it.
            File.Copy(Instalator, f);
            string iesire;
            Assert.Equal(Program.CodOk, Main(out iesire, "--verifica-instalator", f));
            string api = Path.Combine(Dosar, "api.json");
            File.WriteAllText(api, Raspuns("https://github.com/x/" + Path.GetFileName(f), Path.GetFileName(f), new FileInfo(f).Length));
            Assert.Equal(Program.CodOk, Main(out iesire, "--verifica-instalator", f, "--api-json", api));
            // Un octet schimbat: semnătura nu mai e validă.
            byte[] b = File.ReadAllBytes(f);
            // Flipping the low bit of byte 200 changes signed content but leaves the file
            // readable. The mode then reports failure through CodDescarcareEsuata rather than
            // throwing.
            b[200] ^= 1;
            File.WriteAllBytes(f, b);
            Assert.Equal(Program.CodDescarcareEsuata, Main(out iesire, "--verifica-instalator", f));
            Assert.Contains("Verificarea a eșuat: semnătura digitală nu e validă", iesire);
        }

        /// <summary>
        /// Builds a minimal release JSON with a single asset. The caller picks the URL, file name
        /// and size, so each rejection rule can be hit on its own.
        /// </summary>
        private static string Raspuns(string adresa, string nume, long marime) {
            return "{\"tag_name\":\"gs10000\",\"name\":\"Ghostscript 10.00.0\",\"assets\":[{\"name\":\"" + nume +
                   "\",\"size\":" + marime + ",\"browser_download_url\":\"" + adresa + "\"}]}";
        }

        [Fact]
        public void SumaGresitaERespinsa() {
            // A well-formed 64-character digest that is not the installer's must be refused by
            // comparison, not by format.
            var e = Assert.Throws<ExceptieVerificare>(() => Descarcare.VerificaSha256(Instalator, new string('0', 64)));
            Assert.StartsWith("suma SHA-256 nu corespunde", e.Message);
        }

        [Fact]
        public void NesemnatSauAltSemnatarERespins() {
            // The unsigned copy of the installer has no Authenticode signature at all.
            Assert.Throws<ExceptieVerificare>(() => Descarcare.VerificaSemnatura(Path.Combine(Generat, "nesemnat", Path.GetFileName(Instalator))));
            // Semnat de CA-ul de test, dar cu alt nume decât Artifex.
            string cert = Path.Combine(Dosar, "alt"), iesire;
            // Makes a new key and CSR whose CN and O carry the other name; the signer name quoted
            // in the error comes from this subject.
            Assert.Equal(0, Ruleaza("openssl", "req -newkey rsa:2048 -nodes -subj \"/CN=Alt Semnatar SRL/O=Alt Semnatar SRL\" -keyout \"" + cert + ".key\" -out \"" + cert + ".csr\"", out iesire));
            // The code-signing usage makes the certificate fit for signing, so the rejection can
            // only come from the name check.
            File.WriteAllText(cert + ".ext", "extendedKeyUsage=codeSigning\n");
            Assert.Equal(0, Ruleaza("openssl", "x509 -req -in \"" + cert + ".csr\" -CA \"" + Path.Combine(Generat, "ca.pem") + "\" -CAkey \"" + Path.Combine(Generat, "ca.key") +
                "\" -CAcreateserial -CAserial \"" + cert + ".srl\" -extfile \"" + cert + ".ext\" -days 30 -out \"" + cert + ".pem\"", out iesire));
            string f = Path.Combine(Fisiere, "gs10000w64.exe");
            // The output keeps a real 64-bit installer file name, so the signer is the only thing
            // that differs.
            Assert.Equal(0, Ruleaza("osslsigncode", "sign -certs \"" + cert + ".pem\" -key \"" + cert + ".key\" -in \"" + Path.Combine(Generat, "nesemnat", Path.GetFileName(Instalator)) + "\" -out \"" + f + "\"", out iesire));
            var e = Assert.Throws<ExceptieVerificare>(() => Descarcare.VerificaSemnatura(f));
            Assert.Equal("fișierul e semnat de „Alt Semnatar SRL”, nu de Artifex Software, Inc.", e.Message);
        }

        [Fact]
        public void GazdaInAfaraListeiERespinsa() {
            // A host that merely starts with github.com must fail, and the message names the full
            // host.
            var e = Assert.Throws<ExceptieVerificare>(() => Descarcare.InterpreteazaRaspuns(Raspuns("https://github.com.rau.example/gs10000w64.exe", "gs10000w64.exe", 1)));
            Assert.Equal("descărcarea vine de pe o gazdă nepermisă: github.com.rau.example", e.Message);
            // Plain http is refused even on the permitted host.
            e = Assert.Throws<ExceptieVerificare>(() => Descarcare.InterpreteazaRaspuns(Raspuns("http://github.com/gs10000w64.exe", "gs10000w64.exe", 1)));
            Assert.StartsWith("adresă nesigură", e.Message);
        }

        [Fact]
        public void RaspunsFaraFisierW64ERespins() {
            // A release that offers only a w32 installer leaves nothing to install.
            var e = Assert.Throws<ExceptieVerificare>(() => Descarcare.InterpreteazaRaspuns(Raspuns("https://github.com/gs10000w32.exe", "gs10000w32.exe", 1)));
            Assert.StartsWith("ultima versiune nu are fișierul pentru Windows pe 64 de biți", e.Message);
        }
    }
}
