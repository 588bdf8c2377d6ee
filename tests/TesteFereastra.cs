/*
 * Drives the main window the way the program builds it: options are parsed from arguments and
 * FereastraPrincipala is shown. The tests then poll with Asteapta until the report text, the list
 * rows or the captured dialog labels show the expected result. Gaseste and Texte walk the control
 * tree recursively to reach the report box, the file list and label texts. One test presets a
 * counter file that stops the run partway. Another feeds paths through the single-instance pipe,
 * and the last installs Ghostscript from a local installer through Main.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ComprimaPDF.Teste {
    // Fereastra principală făcută ca în Program.Main, sub Xvfb.
    public class TesteFereastra : Mediu {
        /// <summary>
        /// Shared by all tests in the class, so the single-instance server is started at most once
        /// per process.
        /// </summary>
        private static bool serverPornit;

        /// <summary>
        /// Depth-first search that returns the first control of type T, or null. The first match
        /// wins, so the tests take the first TextBox found as the report box and the first ListView
        /// as the file list.
        /// </summary>
        private static T Gaseste<T>(Control c) where T : Control {
            foreach (Control x in c.Controls) {
                if (x is T) return (T)x;
                T y = Gaseste<T>(x);
                if (y != null) return y;
            }
            return null;
        }

        private static FereastraPrincipala Deschide(params string[] args) {
            Optiuni opt;
            string greseala;
            // A failed parse fails the test here instead of opening a window with default options.
            Assert.True(Optiuni.Parseaza(args, out opt, out greseala));
            var f = new FereastraPrincipala(opt);
            f.Show();
            return f;
        }

        private static string Rezultat(ListView l, int i) {
            // The third column (index 2) of a row holds the result text, such as "comprimat: ..."
            // or "oprit: ...".
            return l.Items[i].SubItems[2].Text;
        }

        [Fact]
        public void FisiereleDeLaPornireSeComprimaDirect() {
            InstaleazaGs();
            // The flag passed to Pdf decides the expected outcome: a should be compressed and b
            // left unchanged, giving one row of each.
            string a = Pdf(Path.Combine(Fisiere, "a.pdf"), true), b = Pdf(Path.Combine(Fisiere, "b.pdf"), false);
            using (FereastraPrincipala f = Deschide(a, b)) {
                TextBox raport = Gaseste<TextBox>(f);
                Asteapta(() => raport.Text.Contains("Total:"));
                ListView l = Gaseste<ListView>(f);
                Assert.Equal(2, l.Items.Count);
                Assert.StartsWith("comprimat: ", Rezultat(l, 0));
                Assert.StartsWith("neschimbat: ", Rezultat(l, 1));
                Assert.True(File.Exists(Path.Combine(Fisiere, "a-comprimat.pdf")));
                Assert.Contains("Total: 1 comprimat, 1 neschimbate", raport.Text);
            }
        }

        [Fact]
        public void SfarsitulProbeiOpresteRulareaCuMesajSiCod() {
            InstaleazaGs();
            Directory.CreateDirectory(Path.Combine(Dosar, "pd", "ComprimaPDF"));
            // A preset counter in the per-user data folder makes the run stop partway: the first
            // file still compresses and the second is stopped.
            File.WriteAllText(Path.Combine(Dosar, "pd", "ComprimaPDF", "contori.json"), "{\"proba\":9}");
            string a = Pdf(Path.Combine(Fisiere, "a.pdf"), true), b = Pdf(Path.Combine(Fisiere, "b.pdf"), true);
            var mesaje = new List<string>();
            // Închide fereastra de mesaj (modală) după ce i-a citit textele.
            var ceas = new Timer { Interval = 100 };
            ceas.Tick += (s, e) => {
                // Finds the message dialog among the open forms, copies its label texts, then
                // closes it so the run can go on.
                foreach (Form m in Application.OpenForms)
                    if (m is FereastraMesaj) { Texte(m, mesaje); m.Close(); return; }
            };
            ceas.Start();
            using (FereastraPrincipala f = Deschide(a, b)) {
                Asteapta(() => mesaje.Count > 0);
                ListView l = Gaseste<ListView>(f);
                Assert.StartsWith("comprimat: ", Rezultat(l, 0));
                Assert.Equal("oprit: activare / verificare online necesară", Rezultat(l, 1));
                Assert.Contains("Comprimarea s-a oprit: Aplicația nu e activată pe acest calculator.\r\nDetalii: serverul de activare nu răspunde.", mesaje[0]);
                // One label must carry exactly the install code reported by Semnal.
                Assert.Contains(mesaje, t => t == "Cod instalare: " + Semnal.CodInstalare());
            }
            ceas.Dispose();
        }

        /// <summary>
        /// Collects the text of every Label at any depth, in control order.
        /// </summary>
        private static void Texte(Control c, List<string> texte) {
            foreach (Control x in c.Controls) {
                if (x is Label) texte.Add(x.Text);
                Texte(x, texte);
            }
        }

        [Fact]
        public void CaileDeLaAltaPornireAjungInLista() {
            InstaleazaGs();
            if (!serverPornit) { InstantaUnica.PornesteServer(); serverPornit = true; }
            string a = Pdf(Path.Combine(Fisiere, "a.pdf"), true);
            using (FereastraPrincipala f = Deschide()) {
                // Lets the shown window handle pending messages before the other instance
                // connects.
                Application.DoEvents();
                // The send runs off the UI thread, because the window must keep pumping messages
                // to receive the paths.
                Task<RezultatPredare> predare = Task.Run(() => InstantaUnica.TrimiteCuTermen(new[] { a }, Program.TermenPredareMs));
                ListView l = Gaseste<ListView>(f);
                // Sub Mono WaitForPipeDrain nu există, deci predarea se raportează ca nereușită
                // (Fereastra) chiar după ce căile au ajuns; aici contează că au ajuns în listă.
                Asteapta(() => predare.IsCompleted && l.Items.Count == 1 && Rezultat(l, 0).StartsWith("comprimat: "));
                Assert.Equal(Path.GetFileName(a), l.Items[0].Text);
            }
        }

        [Fact]
        public void InstaleazaGsDinInstalatorulLocal() {
            // Starts with no Ghostscript, so detection afterwards proves the install worked. The
            // local installer must still exist after installing.
            DezinstaleazaGs();
            string local = Path.Combine(Fisiere, Path.GetFileName(Instalator));
            File.Copy(Instalator, local);
            string iesire;
            Assert.Equal(Program.CodOk, Main(out iesire, "--instaleaza-gs", local));
            Assert.NotNull(Ghostscript.Detecteaza(false).Ales);
            Assert.True(File.Exists(local));
        }
    }
}
