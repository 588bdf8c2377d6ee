/*
 * Runs the signal and licence code against a local Python server. PornesteServerul starts the
 * server, reads its port from the first output line and points CPDF_URL_SEMNAL at it, so server
 * tests call it first. The server uses the HMAC key read from Semnal by reflection unless a test
 * passes another. It appends each event it receives to a JSON-lines file that the tests read back.
 * Command-line runs go through Proces, while Licenta and Semnal are also called directly. Tests
 * that start no server cover the unreachable case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace ComprimaPDF.Teste {
    // Semnalul și activarea, față de stand-in-ul serverului (stubs/server.py) pornit de test.
    public class TesteServer : Mediu {
        /// <summary>
        /// Server process and its events file, both set by PornesteServerul; Dispose kills the
        /// process only if one was started.
        /// </summary>
        private Process server;
        private string evenimente;

        private void PornesteServerul(string cheie = null) {
            evenimente = Path.Combine(Dosar, "evenimente.jsonl");
            // The key is a private constant, so GetRawConstantValue reads it without an instance.
            cheie = cheie ?? (string)typeof(Semnal).GetField("CheieHmac", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
            server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "\"" + Path.Combine(Stubs, "server.py") + "\" --port 0 --cheie \"" + cheie + "\" --evenimente \"" + evenimente + "\" --ultima-versiune 1.1.0") {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            // The server is started with port 0. The first output line is read, blocking until it
            // appears, and the text after its first five characters is taken as the port.
            string port = server.StandardOutput.ReadLine().Substring(5);
            Environment.SetEnvironmentVariable("CPDF_URL_SEMNAL", "http://127.0.0.1:" + port + "/api/semnal.php");
        }

        public override void Dispose() {
            // Waiting for exit after Kill ensures the process is gone before the next test.
            if (server != null) { server.Kill(); server.WaitForExit(); server.Dispose(); }
            base.Dispose();
        }

        private string Contori() {
            // Counters live under pd and config under ad, both inside Dosar.
            return File.ReadAllText(Path.Combine(Dosar, "pd", "ComprimaPDF", "contori.json"));
        }

        [Fact]
        public void ActiveazaEsteRefuzataSiInchideProba() {
            PornesteServerul();
            string iesire;
            Assert.Equal(Program.CodActivareRefuzata, Proces(out iesire, "--activeaza"));
            Assert.Contains("Activare: Cererea de activare a fost refuzată.", iesire);
            // A refused activation also marks the trial as closed in the counters.
            Assert.Contains("\"fara_proba\":true", Contori());
        }

        [Fact]
        public void InregistreazaTrimiteSemnalulDeInstalare() {
            PornesteServerul();
            string iesire;
            Assert.Equal(Program.CodOk, Proces(out iesire, "--inregistreaza"));
            Assert.Equal("Semnal trimis.", iesire.Trim());
            // A successful registration sets a flag in config.json.
            Assert.Contains("\"instalare_semnalata\":true", File.ReadAllText(Path.Combine(Dosar, "ad", "ComprimaPDF", "config.json")));
            Assert.Contains("\"eveniment\": \"instalare\"", File.ReadAllText(evenimente));
        }

        [Fact]
        public void DezinregistreazaTrimiteSemnalulDeDezinstalare() {
            PornesteServerul();
            string iesire;
            Proces(out iesire, "--inregistreaza");
            Assert.Equal(Program.CodOk, Proces(out iesire, "--dezinregistreaza"));
            Assert.Contains("\"eveniment\": \"dezinstalare\"", File.ReadAllText(evenimente));
        }

        [Fact]
        public void InregistreazaSiActiveazaDaCodulActivarii() {
            PornesteServerul();
            string iesire;
            // With both options the exit code comes from activation, while the output begins with
            // the signal message.
            Assert.Equal(Program.CodActivareRefuzata, Proces(out iesire, "--inregistreaza", "--activeaza"));
            Assert.StartsWith("Semnal trimis.", iesire.Trim());
            Assert.Contains("Cererea de activare a fost refuzată", iesire);
        }

        [Fact]
        public void FaraServerActivareaSiSemnalulEsueaza() {
            string iesire;
            // Without a server both requests fail, each with its own code: activation with
            // CodActivareEroare, registration with CodSemnalNetrimis.
            Assert.Equal(Program.CodActivareEroare, Proces(out iesire, "--activeaza"));
            Assert.Contains("serverul de activare nu răspunde", iesire);
            Assert.Equal(Program.CodSemnalNetrimis, Proces(out iesire, "--inregistreaza"));
            Assert.Equal("Semnalul nu a putut fi trimis.", iesire.Trim());
        }

        [Fact]
        public void SemnalulDezactivatNuTrimiteNimic() {
            // This variable turns sending off, so the run succeeds with no server.
            Environment.SetEnvironmentVariable("CPDF_FARA_SEMNAL", "1");
            string iesire;
            Assert.Equal(Program.CodOk, Proces(out iesire, "--inregistreaza"));
            Assert.Equal("Semnal dezactivat (CPDF_FARA_SEMNAL=1).", iesire.Trim());
        }

        [Fact]
        public void RefuzulServeruluiRamaneSiProbaSeInchide() {
            PornesteServerul();
            // The local check contacts no server; before any refusal the state is Proba.
            Assert.Equal(StareLicenta.Proba, Licenta.Verifica(ModVerificare.Locala, 0).Stare);
            RezultatLicenta r = Licenta.Verifica(ModVerificare.Fortata, Licenta.TermenActivareMs);
            Assert.Equal(StareLicenta.Refuzata, r.Stare);
            Assert.True(r.CerereOnline);
            // The refusal is kept: later local checks stay Refuzata and no longer allow
            // compression.
            Assert.Equal(StareLicenta.Refuzata, Licenta.Verifica(ModVerificare.Locala, 0).Stare);
            Assert.False(Licenta.Verifica(ModVerificare.Locala, 0).PermiteComprimarea);
        }

        [Fact]
        public void ServerInaccesibilPastreazaProba() {
            // An unreachable server leaves the trial in place instead of refusing it.
            RezultatLicenta r = Licenta.Verifica(ModVerificare.Fortata, Licenta.TermenActivareMs);
            Assert.True(r.ServerInaccesibil);
            Assert.Equal(StareLicenta.Proba, r.Stare);
            Assert.Equal("serverul de activare nu răspunde", r.Eroare);
        }

        [Fact]
        public void SemnaturaRespinsaDeServerEEroare() {
            // A wrong key makes the server reject the request with HTTP 403. This counts as an
            // answer, not as an unreachable server, and Trimite then returns null.
            PornesteServerul("alta cheie");
            RezultatLicenta r = Licenta.Verifica(ModVerificare.Fortata, Licenta.TermenActivareMs);
            Assert.False(r.ServerInaccesibil);
            Assert.Contains("HTTP 403", r.Eroare);
            Assert.Null(Semnal.Trimite("pornire", "", Semnal.TermenSemnalMs));
        }

        [Fact]
        public void PornireaAflaVersiuneaNoua() {
            PornesteServerul();
            // A start signal is logged as a pornire event, and the reply sets VersiuneNoua.
            RaspunsSemnal rs = Semnal.TrimitePornire("10.00.0", Semnal.TermenSemnalMs);
            Assert.True(rs.VersiuneNoua);
            Assert.Contains("\"eveniment\": \"pornire\"", File.ReadAllText(evenimente));
        }
    }
}
