/*
 * xUnit tests of compression: they run the command line in-process and call Compresor.Planifica
 * and Compresor.Proceseaza directly on PDFs made by Mediu.Pdf. They check file states, result
 * texts, output names and sizes, the licence stop, cancelling between files, Ghostscript errors
 * and the plural and size text helpers. Tests that compress install Ghostscript first, because
 * Setari reads the detected installation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ComprimaPDF.Teste {
    public class TesteCompresor : Mediu {
        private static SetariCompresie Setari() {
            // Detecteaza must find an installation; if Ales is null, the next line throws, so call
            // this only after InstaleazaGs.
            DetectareGs d = Ghostscript.Detecteaza(false);
            return new SetariCompresie { CaleGs = d.Ales.CaleExe, VersiuneGs = Ghostscript.Formateaza(d.Ales.Versiune) };
        }

        [Fact]
        public void CliComprimaFolderulSiFisierulDat() {
            InstaleazaGs();
            string dosar = Path.Combine(Fisiere, "dosar");
            Pdf(Path.Combine(dosar, "foto.pdf"), true);
            Pdf(Path.Combine(dosar, "sub", "text.pdf"), false);
            File.WriteAllText(Path.Combine(dosar, "nota.txt"), "nu e PDF");
            string treia = Pdf(Path.Combine(Fisiere, "treia.pdf"), true);
            long inainte = new FileInfo(treia).Length;
            string iesire;
            // The folder contributes foto.pdf and sub/text.pdf while nota.txt is left out, so the
            // counter runs to 3 with treia.pdf last, in argument order.
            Assert.Equal(Program.CodOk, Main(out iesire, "--cli", "--raport", Path.Combine(Dosar, "r.txt"), dosar, treia));
            Assert.Contains("[1/3] foto.pdf: comprimat: ", iesire);
            Assert.Contains("[3/3] treia.pdf: comprimat: ", iesire);
            Assert.Contains("text.pdf: neschimbat", iesire);
            Assert.DoesNotContain("nota.txt", iesire);
            // The output goes next to the source as name-comprimat.pdf and the source keeps its
            // size; a text-only PDF that cannot shrink gets no output file.
            Assert.True(new FileInfo(Path.Combine(Fisiere, "treia-comprimat.pdf")).Length < inainte);
            Assert.Equal(inainte, new FileInfo(treia).Length);
            Assert.False(File.Exists(Path.Combine(dosar, "sub", "text-comprimat.pdf")));
            Assert.Contains("Total: 2 comprimate, 1 neschimbate", File.ReadAllText(Path.Combine(Dosar, "r.txt")));
            // Un raport care există deja nu se suprascrie.
            Assert.Equal(Program.CodEroareFisiere, Main(out iesire, "--cli", "--raport", Path.Combine(Dosar, "r.txt"), treia));
            // Nici un folder în locul raportului (acces refuzat) nu e o eroare neașteptată.
            Assert.Equal(Program.CodEroareFisiere, Main(out iesire, "--cli", "--raport", Dosar, treia));
            Assert.Contains("Raportul nu a putut fi scris", iesire);
            // „%” din nume nu e format de pagină pentru Ghostscript.
            string procent = Path.Combine(Fisiere, "reducere 50%.pdf");
            File.Copy(treia, procent);
            Assert.Equal(Program.CodOk, Main(out iesire, "--cli", procent));
            Assert.True(File.Exists(Path.Combine(Fisiere, "reducere 50%-comprimat.pdf")), iesire);
        }

        [Fact]
        public void VariantaNuSuprascrieNimicSiPuternicEMaiMica() {
            InstaleazaGs();
            string a = Pdf(Path.Combine(Fisiere, "a.pdf"), true);
            // With a-comprimat.pdf taken, the first run must write a-comprimat-2.pdf and the
            // second a-comprimat-3.pdf; the assertions then compare Puternica with the default
            // quality and check that no .tmp file is left.
            File.WriteAllText(Path.Combine(Fisiere, "a-comprimat.pdf"), "ocupat");
            SetariCompresie s = Setari();
            // The arguments after the settings are a per-file progress callback, a cancel check, a
            // licence check that returns true to allow work, and a callback given a success flag.
            Compresor.Proceseaza(Compresor.Planifica(new[] { a }), s, null, null, x => true, null);
            s.Calitate = Calitate.Puternica;
            Compresor.Proceseaza(Compresor.Planifica(new[] { a }), s, null, null, x => true, null);
            Assert.Equal("ocupat", File.ReadAllText(Path.Combine(Fisiere, "a-comprimat.pdf")));
            Assert.True(new FileInfo(Path.Combine(Fisiere, "a-comprimat-3.pdf")).Length < new FileInfo(Path.Combine(Fisiere, "a-comprimat-2.pdf")).Length);
            Assert.Empty(Directory.GetFiles(Fisiere, "*.tmp"));
        }

        [Fact]
        public void PlanificaDaFiecaruiFisierStarea() {
            string a = Pdf(Path.Combine(Fisiere, "a.pdf"), false);
            string txt = Path.Combine(Fisiere, "b.txt");
            File.WriteAllText(txt, "");
            string varianta = Pdf(Path.Combine(Fisiere, "c-comprimat-3.pdf"), false);
            // Five inputs give four entries: a missing file is an error, a name ending in
            // -comprimat-N is skipped, and the folder adds nothing because its PDFs are already
            // listed.
            List<FisierDeProcesat> l = Compresor.Planifica(new[] { a, txt, Path.Combine(Fisiere, "lipsa.pdf"), varianta, Fisiere });
            Assert.Equal(new[] { StareFisier.InAsteptare, StareFisier.Ignorat, StareFisier.Eroare, StareFisier.Sarit },
                         l.ConvertAll(f => f.Stare).ToArray());
            Assert.Equal(4, l.Count);   // folderul nu mai adaugă a.pdf și c-comprimat-3.pdf
        }

        [Fact]
        public void OprireaLicenteiLasaRestulNeprocesate() {
            InstaleazaGs();
            string a = Pdf(Path.Combine(Fisiere, "a.pdf"), false), b = Pdf(Path.Combine(Fisiere, "b.pdf"), false), c = Pdf(Path.Combine(Fisiere, "c.pdf"), false);
            var vazute = new List<string>();
            int cereri = 0;
            RezultatRulare r = Compresor.Proceseaza(Compresor.Planifica(new[] { a, b, c }), Setari(),
                f => vazute.Add(f.Nume + ": " + f.Rezultat), null,
                anunta => { if (++cereri == 1) return true; anunta(); return false; }, null);
            Assert.True(r.OpritLicenta);
            Assert.Contains("b.pdf: Se verifică licența…", vazute);
            Assert.Contains("b.pdf: oprit: activare / verificare online necesară", vazute);
            Assert.Contains("c.pdf: oprit: activare / verificare online necesară", vazute);
            Assert.Equal(2, cereri);
            Assert.False(File.Exists(Path.Combine(Fisiere, "b-comprimat.pdf")));
        }

        [Fact]
        public void AnulareaOpresteIntreFisiere() {
            InstaleazaGs();
            string a = Pdf(Path.Combine(Fisiere, "a.pdf"), true), b = Pdf(Path.Combine(Fisiere, "b.pdf"), true);
            int gata = 0;
            List<FisierDeProcesat> l = Compresor.Planifica(new[] { a, b });
            RezultatRulare r = Compresor.Proceseaza(l, Setari(), f => { if (f.Stare != StareFisier.InLucru) gata++; },
                () => gata > 0, x => true, null);
            Assert.Equal(StareFisier.Comprimat, l[0].Stare);
            Assert.Equal(StareFisier.Neprocesat, l[1].Stare);
            Assert.Equal("anulat", l[1].Rezultat);
            Assert.False(r.OpritLicenta);
        }

        [Fact]
        public void PdfStricatDaEroare() {
            InstaleazaGs();
            string s = Path.Combine(Fisiere, "stricat.pdf");
            File.WriteAllText(s, "%PDF-1.4\nstricat\n");
            List<FisierDeProcesat> l = Compresor.Planifica(new[] { s });
            var dupa = new List<bool>();
            RezultatRulare r = Compresor.Proceseaza(l, Setari(), null, null, x => true, dupa.Add);
            Assert.Equal(StareFisier.Eroare, l[0].Stare);
            Assert.StartsWith("eroare Ghostscript (cod ", l[0].Rezultat);
            Assert.True(r.AreErori);
            // The last callback is called once with false, and only the broken source remains in
            // the folder, with no output or temporary file.
            Assert.Equal(new[] { false }, dupa.ToArray());
            Assert.Equal(new[] { "stricat.pdf" }, Array.ConvertAll(Directory.GetFiles(Fisiere), Path.GetFileName));
        }

        [Fact]
        public void PluralPuneDeUndeCereNumarul() {
            // The expected strings show the "de" form depending on the last two digits: 19 and 101
            // take none, 20 and 120 take it.
            Assert.Equal("1 fișier", Compresor.Plural(1, "fișier", "fișiere"));
            Assert.Equal("19 fișiere", Compresor.Plural(19, "fișier", "fișiere"));
            Assert.Equal("20 de fișiere", Compresor.Plural(20, "fișier", "fișiere"));
            Assert.Equal("101 fișiere", Compresor.Plural(101, "fișier", "fișiere"));
            Assert.Equal("120 de fișiere", Compresor.Plural(120, "fișier", "fișiere"));
        }

        [Fact]
        public void MarimeaPentruOameni() {
            // 840 * 1024 bytes is 840 KB exactly, and 1258291 / 1048576 ≈ 1.19999 rounds to one
            // decimal, written with a comma as 1,2 MB.
            Assert.Equal("840 KB", Compresor.Marime(840 * 1024));
            Assert.Equal("1,2 MB", Compresor.Marime(1258291));
        }
    }
}
