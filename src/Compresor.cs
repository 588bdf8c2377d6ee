/*
 * Turns a list of paths into per-file work items and compresses each PDF with Ghostscript into a
 * hidden temporary file beside it, keeping the output only when it is smaller. Planifica expands
 * folders and marks non-PDFs, missing paths and earlier compressed outputs, so Proceseaza only
 * works on items still InAsteptare. Before each such item, Proceseaza checks for cancellation and
 * asks the licence gate, then calls Comprima, which calls RuleazaGs; at the end Raport builds the
 * text summary. Each FisierDeProcesat is changed in place, so a caller holding the same list sees
 * every state and message as it is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ComprimaPDF
{
    /// <summary>
    /// Settings for one run: CaleGs is started directly by RuleazaGs, so it must be set before
    /// Proceseaza; VersiuneGs only appears in the report header.
    /// </summary>
    internal sealed class SetariCompresie
    {
        public Calitate Calitate = Calitate.Normala;
        public string CaleGs;
        public string VersiuneGs;
    }

    // Un fișier din selecție: unde e, cât avea, ce s-a ales de el.
    internal sealed class FisierDeProcesat
    {
        public string Cale;
        public string Nume;
        public StareFisier Stare;
        /// <summary>
        /// Starts as an empty string, so the report and the list can print it before any step has
        /// set a message.
        /// </summary>
        public string Rezultat = "";
        /// <summary>
        /// Set just before Ghostscript runs. MarimeDupa is set only when a smaller copy is kept, so
        /// for every other state it stays 0.
        /// </summary>
        public long MarimeInainte;
        public long MarimeDupa;
    }

    internal sealed class RezultatRulare
    {
        public string Text;
        /// <summary>
        /// True when at least one item ended in Eroare, including errors found by Planifica, such
        /// as paths that do not exist.
        /// </summary>
        public bool AreErori;
        /// <summary>
        /// Tells the caller to explain the licence stop; the affected items carry
        /// MotivOprireLicenta as their result.
        /// </summary>
        public bool OpritLicenta;
    }

    // Comprimarea cu Ghostscript: variantele se scriu lângă originale, ca <nume>-comprimat.pdf
    // (-2, -3 dacă numele e luat); nimic nu se suprascrie, originalul rămâne neatins.
    internal static class Compresor
    {
        /// <summary>
        /// Becomes the result of the file that was refused and of every pending file after it.
        /// </summary>
        public const string MotivOprireLicenta = "oprit: activare / verificare online necesară";
        /// <summary>
        /// Matches names ending in -comprimat.pdf or -comprimat-N.pdf in any letter case, which are
        /// the names Comprima produces. Rerunning on a folder therefore skips its own earlier
        /// outputs.
        /// </summary>
        private static readonly Regex ReVariantaComprimata = new Regex(
            @"-comprimat(-[0-9]+)?\.pdf$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // „1 fișier", „3 fișiere", „20 de fișiere": în română „de" vine după numerele ale căror
        // ultime două cifre fac 0 sau cel puțin 20 (101 fișiere, dar 120 de fișiere).
        public static string Plural(int n, string unu, string multe)
        {
            if (n == 1) return "1 " + unu;
            // Math.Abs applies the same rule to negative counts. Traces: 0 gives "0 fișiere"
            // because n != 0 excludes it; 115 gives rest 15 and no "de"; 1020 gives rest 20 and
            // "1020 de fișiere"; 300 gives rest 0 and "300 de fișiere".
            int rest = Math.Abs(n) % 100;
            return n + ((n != 0 && (rest == 0 || rest >= 20)) ? " de " : " ") + multe;
        }

        /// <summary>
        /// Uses binary units. Below 1024 bytes the exact count is shown; below 1 MiB, rounded
        /// kilobytes; above that, at most one decimal with a comma. For example, 1572864 bytes
        /// gives 1.5, printed as "1,5 MB", and 1048576 gives "1 MB" because "0.#" drops a zero
        /// decimal.
        /// </summary>
        public static string Marime(long octeti)
        {
            if (octeti < 1024) return octeti + " B";
            if (octeti < 1024 * 1024) return Math.Round(octeti / 1024.0) + " KB";
            double mb = octeti / (1024.0 * 1024.0);
            if (mb < 1024) return mb.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " MB";
            return (mb / 1024).ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " GB";
        }

        /// <summary>
        /// Any value other than Puternica gets the normal description, matching the /ebook choice
        /// in RuleazaGs.
        /// </summary>
        public static string DescriereCalitate(Calitate c)
        {
            return c == Calitate.Puternica
                ? "puternică (imagini la 72 dpi: fișiere cât mai mici, pentru ecran)"
                : "normală (imagini la 150 dpi: bună de citit și de trimis pe e-mail)";
        }

        // Fișierele PDF date și cele din folderele date (cu subfoldere), fiecare o dată, în
        // ordinea primită.
        public static List<FisierDeProcesat> Planifica(IList<string> cai)
        {
            List<FisierDeProcesat> lista = new List<FisierDeProcesat>();
            // Paths are compared in full and without regard to case, so a file given directly and
            // again through its folder appears only the first time it is met.
            HashSet<string> vazute = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string c in cai)
            {
                string cale;
                // GetFullPath rejects malformed text. Only the three listed exception types become
                // an error row, which keeps the raw string as both path and name; any other
                // exception propagates.
                try { cale = Path.GetFullPath(c); }
                catch (Exception e)
                {
                    if (!(e is ArgumentException || e is NotSupportedException || e is PathTooLongException)) throw;
                    lista.Add(new FisierDeProcesat { Cale = c, Nume = c, Stare = StareFisier.Eroare, Rezultat = "eroare: cale nevalidă" });
                    continue;
                }
                if (Directory.Exists(cale))
                {
                    List<string> din;
                    // AllDirectories lists the whole tree in one call, so a single unreadable
                    // subfolder turns the whole folder into one error row.
                    try { din = new List<string>(Directory.GetFiles(cale, "*", SearchOption.AllDirectories)); }
                    catch (Exception e)
                    {
                        if (!(e is IOException || e is UnauthorizedAccessException)) throw;
                        lista.Add(new FisierDeProcesat { Cale = cale, Nume = c, Stare = StareFisier.Eroare, Rezultat = "eroare: folderul nu poate fi citit (" + e.Message + ")" });
                        continue;
                    }
                    // Sorting gives a stable order regardless of the file system, e.g. a.pdf,
                    // B.pdf, c\d.pdf. Each name is the path relative to the chosen folder: folder
                    // C:\x and file C:\x\sub\a.pdf give sub\a.pdf.
                    din.Sort(StringComparer.OrdinalIgnoreCase);
                    // Din foldere se iau doar PDF-urile; restul fișierelor nu intră în listă.
                    foreach (string f in din)
                        if (EstePdf(f) && vazute.Add(f))
                            lista.Add(Nou(f, f.Substring(cale.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
                }
                else if (File.Exists(cale))
                {
                    // A file given twice is dropped the second time, even when it is not a PDF, so
                    // it gets only one row.
                    if (!vazute.Add(cale)) continue;
                    if (EstePdf(cale)) lista.Add(Nou(cale, Path.GetFileName(cale)));
                    else lista.Add(new FisierDeProcesat { Cale = cale, Nume = Path.GetFileName(cale), Stare = StareFisier.Ignorat, Rezultat = "ignorat: nu e fișier PDF" });
                }
                else
                {
                    // Neither a folder nor a file: the name keeps the text as given rather than
                    // the expanded path.
                    lista.Add(new FisierDeProcesat { Cale = cale, Nume = c, Stare = StareFisier.Eroare, Rezultat = "eroare: nu există" });
                }
            }
            return lista;
        }

        /// <summary>
        /// Only the extension is checked, in any case, so ".PDF" counts; the file's content is not
        /// inspected.
        /// </summary>
        private static bool EstePdf(string cale)
        {
            return String.Equals(Path.GetExtension(cale), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        private static FisierDeProcesat Nou(string cale, string nume)
        {
            FisierDeProcesat f = new FisierDeProcesat { Cale = cale, Nume = nume, Stare = StareFisier.InAsteptare };
            // The pattern is anchored at the end, so only the tail of the file name decides. A
            // match is marked Sarit and never reaches Ghostscript.
            if (ReVariantaComprimata.IsMatch(cale))
            {
                f.Stare = StareFisier.Sarit;
                f.Rezultat = "sărit: e deja o variantă comprimată (" + Path.GetFileName(cale) + ")";
            }
            return f;
        }

        /// <summary>
        /// progres receives each state change and may be null. anulat is polled before each pending
        /// file. permite is the licence gate and receives an action that announces an online check.
        /// dupaFisier learns whether each processed file was compressed. Once oprire is set, every
        /// remaining pending file is marked Neprocesat with that reason, so the report still
        /// accounts for all of them.
        /// </summary>
        public static RezultatRulare Proceseaza(List<FisierDeProcesat> lista, SetariCompresie setari,
            Action<FisierDeProcesat> progres, Func<bool> anulat, Func<Action, bool> permite, Action<bool> dupaFisier)
        {
            RezultatRulare rez = new RezultatRulare();
            string oprire = null;
            int comprimate = 0;
            long economisit = 0;
            foreach (FisierDeProcesat f in lista)
            {
                // Items already decided by Planifica (skipped, ignored, errors) are not touched
                // again.
                if (f.Stare != StareFisier.InAsteptare) continue;
                // Cancellation is checked before the gate, so a cancelled run does not start a
                // licence check.
                if (oprire == null && anulat != null && anulat()) oprire = "anulat";
                if (oprire == null)
                {
                    f.Stare = StareFisier.InLucru;
                    f.Rezultat = "se comprimă…";
                    if (progres != null) progres(f);
                    // The delegate captures curent, so the announcement rewrites this file's row
                    // while the gate waits.
                    FisierDeProcesat curent = f;
                    // Poarta licenței anunță verificarea online pe rândul fișierului curent.
                    if (!permite(delegate { curent.Rezultat = "Se verifică licența…"; if (progres != null) progres(curent); }))
                    {
                        oprire = MotivOprireLicenta;
                        rez.OpritLicenta = true;
                    }
                }
                if (oprire != null)
                {
                    // The refused file was briefly InLucru. It is moved to Neprocesat and reported
                    // again, so its row does not stay at "se comprimă…".
                    f.Stare = StareFisier.Neprocesat;
                    f.Rezultat = oprire;
                    if (progres != null) progres(f);
                    continue;
                }
                Comprima(f, setari);
                // Comprima sets the final state, and only Comprimat adds to the totals. For
                // example, 5 MB reduced to 2 MB adds 3 MB to economisit.
                if (f.Stare == StareFisier.Comprimat)
                {
                    comprimate++;
                    economisit += f.MarimeInainte - f.MarimeDupa;
                }
                if (dupaFisier != null) dupaFisier(f.Stare == StareFisier.Comprimat);
                if (progres != null) progres(f);
            }
            // Called once per run, after all files, even when both totals are zero.
            Semnal.AdaugaContoare(comprimate, economisit);
            rez.Text = Raport(lista, setari, comprimate, economisit);
            foreach (FisierDeProcesat f in lista) if (f.Stare == StareFisier.Eroare) rez.AreErori = true;
            return rez;
        }

        private static void Comprima(FisierDeProcesat f, SetariCompresie setari)
        {
            string folder = Path.GetDirectoryName(f.Cale);
            string baza = Path.GetFileNameWithoutExtension(f.Cale);
            // The temporary file sits in the same folder, named with a leading dot and 8 hex
            // characters from a new GUID. The final File.Move is then a move within one folder,
            // and two runs on the same file do not share a temporary name.
            string temp = Path.Combine(folder, "." + baza + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            try
            {
                // If the source has vanished, reading Length throws FileNotFoundException, an
                // IOException, and the outer catch turns it into an error row.
                f.MarimeInainte = new FileInfo(f.Cale).Length;
                string mesaj;
                int cod = RuleazaGs(setari, f.Cale, temp, out mesaj);
                // A zero exit code without an output file still counts as a failure; mesaj may be
                // empty, in which case only the code is shown.
                if (cod != 0 || !File.Exists(temp))
                {
                    f.Stare = StareFisier.Eroare;
                    f.Rezultat = "eroare Ghostscript (cod " + cod + ")" + (mesaj.Length > 0 ? ": " + mesaj : "");
                    return;
                }
                long dupa = new FileInfo(temp).Length;
                // Equal size counts as not smaller. No output file is produced, and the finally
                // block removes the temporary file.
                if (dupa >= f.MarimeInainte)
                {
                    f.Stare = StareFisier.Neschimbat;
                    f.Rezultat = "neschimbat: varianta comprimată nu e mai mică (" + Marime(dupa) + " față de " + Marime(f.MarimeInainte) + ")";
                    return;
                }
                // Primul nume liber; File.Move nu scrie peste un fișier existent.
                for (int i = 1; ; i++)
                {
                    // The first try is <baza>-comprimat.pdf, then -comprimat-2.pdf, -3 and so on;
                    // i == 1 never adds a "-1" suffix.
                    string tinta = Path.Combine(folder, baza + "-comprimat" + (i > 1 ? "-" + i : "") + ".pdf");
                    if (File.Exists(tinta)) continue;
                    // If the target appears between the check and the move, the IOException sends
                    // the loop to the next number; any other IOException reaches the outer catch.
                    try { File.Move(temp, tinta); }
                    catch (IOException) { if (File.Exists(tinta)) continue; throw; }
                    f.MarimeDupa = dupa;
                    f.Stare = StareFisier.Comprimat;
                    // The percentage is rounded: 1000 bytes reduced to 400 gives −60%. Here dupa
                    // is smaller than MarimeInainte, so MarimeInainte is above zero and the
                    // division is defined.
                    f.Rezultat = "comprimat: " + Marime(f.MarimeInainte) + " → " + Marime(dupa) + " (−" +
                                 (int)Math.Round(100.0 * (f.MarimeInainte - dupa) / f.MarimeInainte) + "%), " + Path.GetFileName(tinta);
                    return;
                }
            }
            catch (Exception e)
            {
                // Win32Exception comes from Process.Start when the executable cannot be launched;
                // exceptions of other types propagate to Proceseaza's caller.
                if (!(e is IOException || e is UnauthorizedAccessException || e is System.ComponentModel.Win32Exception)) throw;
                f.Stare = StareFisier.Eroare;
                f.Rezultat = "eroare: " + e.Message;
            }
            finally
            {
                // Runs on every exit, including success, where the temporary file has already been
                // moved away. Delete failures are ignored so they do not replace the file's real
                // result.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        // Ghostscript cu dispozitivul pdfwrite; întoarce codul de ieșire și primul rând de eroare.
        // În -sOutputFile „%” e format de pagină pentru Ghostscript, deci se scrie „%%”.
        private static int RuleazaGs(SetariCompresie setari, string intrare, string iesire, out string mesaj)
        {
            // /screen for Puternica and /ebook otherwise, the Ghostscript presets that the two
            // quality descriptions refer to.
            string profil = setari.Calitate == Calitate.Puternica ? "/screen" : "/ebook";
            // Both paths are quoted so spaces survive. -dSAFER limits file operations from inside
            // the document, and -dPDFSTOPONERROR makes a damaged input end with a nonzero code.
            ProcessStartInfo psi = new ProcessStartInfo(setari.CaleGs,
                "-sDEVICE=pdfwrite -dCompatibilityLevel=1.5 -dPDFSETTINGS=" + profil +
                " -dNOPAUSE -dBATCH -dQUIET -dSAFER -dPDFSTOPONERROR \"-sOutputFile=" + iesire.Replace("%", "%%") + "\" \"" + intrare + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                // stderr is read asynchronously while stdout is read to the end, so a full pipe on
                // either side cannot stall the process.
                System.Threading.Tasks.Task<string> err = p.StandardError.ReadToEndAsync();
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // stdout comes first in the combined text, so its first nonblank line is preferred
                // over stderr's.
                text += "\n" + err.Result;
                mesaj = "";
                // Ghostscript își scrie erorile pe ieșirea standard; se păstrează primul rând.
                foreach (string r in text.Split('\n'))
                    if (r.Trim().Length > 0) { mesaj = r.Trim(); break; }
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Writes one line per item in list order, then the totals, with CRLF line ends. Sarit and
        /// Ignorat are counted together, and comprimate comes from Proceseaza rather than being
        /// recounted here.
        /// </summary>
        private static string Raport(List<FisierDeProcesat> lista, SetariCompresie setari, int comprimate, long economisit)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Comprimă PDF " + Program.Versiune + ", Ghostscript " + setari.VersiuneGs + "\r\n");
            sb.Append("Calitate: " + DescriereCalitate(setari.Calitate) + "\r\n");
            int neschimbate = 0, sarite = 0, erori = 0, neprocesate = 0;
            foreach (FisierDeProcesat f in lista)
            {
                sb.Append("  " + f.Nume + ": " + f.Rezultat + "\r\n");
                if (f.Stare == StareFisier.Neschimbat) neschimbate++;
                else if (f.Stare == StareFisier.Sarit || f.Stare == StareFisier.Ignorat) sarite++;
                else if (f.Stare == StareFisier.Eroare) erori++;
                else if (f.Stare == StareFisier.Neprocesat) neprocesate++;
            }
            sb.Append("Total: " + Plural(comprimate, "comprimat", "comprimate") + ", " + neschimbate + " neschimbate, " +
                      sarite + " sărite sau ignorate, " + Plural(erori, "eroare", "erori") + ", " + neprocesate +
                      " neprocesate; economisit " + Marime(economisit) + ".\r\n");
            return sb.ToString();
        }

        // Raportul se scrie doar într-un fișier nou: dacă există, IOException.
        public static void ScrieRaportNou(string cale, string text)
        {
            // FileMode.CreateNew throws IOException for an existing file, and UTF8Encoding(false)
            // writes no byte order mark.
            using (FileStream fs = new FileStream(cale, FileMode.CreateNew, FileAccess.Write))
            using (StreamWriter w = new StreamWriter(fs, new UTF8Encoding(false)))
                w.Write(text);
        }
    }
}
