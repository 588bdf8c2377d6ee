/*
 * Entry point that picks one of three paths from the command line: console commands, the
 * Ghostscript installer window, or the main window. Console commands cover compression,
 * Ghostscript detection, download and checks, licence activation and install/uninstall signals.
 * Before the window opens, a single-instance check runs: a second process hands its paths to the
 * first and exits, and the first one starts the server that receives them. Each command returns
 * one of the exit codes declared at the top. Slow network steps run under time budgets counted
 * from process start, so the whole call finishes within a fixed limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ComprimaPDF
{
    // Punct de intrare. Fără argumente: fereastră obișnuită. Cu fișiere/foldere: la fel,
    // cu selecția gata aleasă. Cu --cli: scrie totul în consolă și iese când s-a terminat.
    // Poate fi pornit și paralel: al doilea proces trimite fișierele primei ferestre și
    // iese.
    internal static class Program
    {
        // Coduri de ieșire (documentate la --help).
        public const int CodOk = 0;               // nu a eșuat niciun fișier procesat
        public const int CodArgumente = 1;        // argumente greșite
        public const int CodFaraGhostscript = 2;  // lipsă sau prea vechi
        public const int CodEroareFisiere = 3;    // unele fișiere n-au putut fi citite sau scrise
        public const int CodEroareNeasteptata = 4;// fapt neprevăzut
        public const int CodDescarcareEsuata = 5; // descărcarea sau verificarea Ghostscript-ului (`--descarca-gs`, `--test-descarcare`, `--verifica-instalator`)
        public const int CodSemnalNetrimis = 6;   // `--inregistreaza` / `--dezinregistreaza`: semnalul nu a putut fi trimis
        public const int CodNeactivat = 7;        // comprimarea e oprită de licență

        // Coduri de ieșire pentru `--activeaza` (documentate la --help, stabile):
        // 0 = ACTIVĂ (era activă deja sau acum a primit acces), 1 = eroare sau server
        // inaccesibil, 2 = cerere în așteptare (nu e eșec), 3 = refuzată sau retrasă.
        public const int CodActivareActiva = 0;
        public const int CodActivareEroare = 1;
        public const int CodActivareInAsteptare = 2;
        public const int CodActivareRefuzata = 3;

        /// <summary>
        /// Milliseconds a second process waits while handing its paths to the running instance; the
        /// uninstall signal uses the same limit.
        /// </summary>
        public const int TermenPredareMs = 3000;

        /// <summary>
        /// Win32 token information class for the elevation type and its "full" value, as used by
        /// GetTokenInformation.
        /// </summary>
        private const int ClasaTokenElevationType = 18;
        private const int TokenElevationTypeFull = 2;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int clasa, out int valoare, int lungime,
                                                       out int lungimeReala);

        /// <summary>
        /// Evaluated once at type initialisation; true only when the token reports the full
        /// elevation type, and false whenever the query fails, since TipElevare then returns 0.
        /// </summary>
        public static readonly bool Ridicat = TipElevare() == TokenElevationTypeFull;

        /// <summary>
        /// Started when the class is initialised; MsDeLaPornire falls back to it when the process
        /// start time cannot be read.
        /// </summary>
        private static readonly Stopwatch ceasMain = Stopwatch.StartNew();

        /// <summary>
        /// Shown when the running instance takes no delivery of the paths in time; the second
        /// process then exits with CodEroareFisiere.
        /// </summary>
        public const string MesajPrimaNuRaspunde =
            "Comprimă PDF nu răspunde. Închide-l sau repornește calculatorul.";

        public const int TermenIesireMs = 2000;

        public const int TermenActivareTotalMs = 7500;

        public const int TermenInregistrareTotalMs = 7500;

        public const int TermenDezinregistrareTotalMs = 4500;

        public const int TermenSemnalCombinatMs = 2500;

        /// <summary>
        /// Printed after every argument error, and when a console run gets no files; it documents
        /// the exit codes declared above.
        /// </summary>
        private const string TextAjutor =
            "Folosire:\r\n  ComprimaPDF.exe [fișiere sau foldere…]            fereastra (cu fișiere: pornește direct)\r\n  ComprimaPDF.exe --cli [--puternic] [--raport <fișier nou>] <fișiere sau foldere…>\r\n      variantele comprimate se scriu lângă originale, ca <nume>-comprimat.pdf (-2, -3 dacă există);\r\n      nu se suprascrie niciodată nimic; --raport scrie raportul într-un fișier care nu există încă\r\n  ComprimaPDF.exe --info-gs                          ce Ghostscript găsește și de ce\r\n  ComprimaPDF.exe --cale-gs                          folderul bin al Ghostscript-ului ales\r\n  ComprimaPDF.exe --test-descarcare <folder>         descarcă ultima versiune Ghostscript,\r\n                                                     verifică SHA-256 și semnătura, apoi o șterge\r\n  ComprimaPDF.exe --verifica-instalator <fișier> [--api-json <răspuns API salvat>]\r\n                                                     aceleași verificări pe un fișier deja descărcat\r\n  ComprimaPDF.exe --activeaza                        cere activarea pe acest calculator și salvează licența\r\n  ComprimaPDF.exe --inregistreaza --activeaza        semnalul „instalare”, apoi activarea (apelul programului de instalare;\r\n                                                     cod de ieșire ca la --activeaza)\r\n  Pentru programul de instalare: --verifica-gs, --instaleaza-gs [instalator], --descarca-gs <folder>,\r\n  --gaseste-dezinstalator-gs, --inregistreaza, --dezinregistreaza (semnalul de instalare / dezinstalare)\r\n  --doar-gs-portabil                                 caută Ghostscript doar în gs\\ de lângă exe\r\nCoduri de ieșire: 0 = toate procesate (inclusiv cele sărite cu motiv), 1 = argumente greșite,\r\n  2 = Ghostscript lipsă sau prea vechi, 3 = unele fișiere nu au putut fi citite sau scrise,\r\n  4 = eroare neașteptată, 5 = descărcarea sau verificarea a eșuat, 6 = semnalul nu a putut fi trimis,\r\n  7 = comprimarea e oprită de licență: aplicația nu e activată, proba de 10 PDF-uri s-a terminat sau e nevoie\r\n      de verificarea online (o dată la 7 zile sau la 20 de fișiere); nu s-a comprimat nimic sau doar o parte,\r\n      restul fișierelor sunt „oprit: activare / verificare online necesară” în raport (are întâietate față de 3).\r\nCoduri pentru --activeaza (și --inregistreaza --activeaza): 0 = activă, 1 = eroare sau server inaccesibil, 2 = cererea așteaptă aprobarea,\r\n  3 = refuzată sau retrasă.";

        public static string Versiune
        {
            get
            {
                Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        /// <summary>
        /// Returns the raw elevation type of the current token, or 0 if the token query returns
        /// false or throws; out-of-memory is still rethrown.
        /// </summary>
        private static int TipElevare()
        {
            try
            {
                using (WindowsIdentity identitate = WindowsIdentity.GetCurrent())
                {
                    int valoare, lungimeReala;
                    // The length of 4 bytes matches the single int that the elevation-type class
                    // returns.
                    return GetTokenInformation(identitate.Token, ClasaTokenElevationType, out valoare, 4, out lungimeReala)
                        ? valoare : 0;
                }
            }
            catch (OutOfMemoryException) { throw; }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Milliseconds since the OS started the process, so startup time before Main also counts
        /// against the time budgets; clamped at 0 in case the clock moved backwards.
        /// </summary>
        private static int MsDeLaPornire()
        {
            try { using (Process p = Process.GetCurrentProcess()) return Math.Max(0, (int)(DateTime.Now - p.StartTime).TotalMilliseconds); }
            catch (OutOfMemoryException) { throw; }
            catch (Exception) { return (int)ceasMain.ElapsedMilliseconds; }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Decided before parsing so that a parse error goes to the console for command-style
            // calls and to a message box otherwise; any one of these flags anywhere in the
            // arguments is enough.
            bool esteModCli =
                Array.Exists(args, delegate(string a) {
                    string l = a.ToLowerInvariant();
                    return l == "--cli" || l == "--info-gs" || l == "--cale-gs" || l == "--test-descarcare" ||
                           l == "--verifica-instalator" || l == "--verifica-gs" || l == "--descarca-gs" ||
                           l == "--gaseste-dezinstalator-gs" || l == "--inregistreaza" || l == "--dezinregistreaza" ||
                           l == "--activeaza";
                });

            Optiuni opt;
            string greseala;
            if (!Optiuni.Parseaza(args, out opt, out greseala))
            {
                if (esteModCli)
                {
                    TextWriter son = Consola.Deschide();
                    son.WriteLine(greseala);
                    son.WriteLine(TextAjutor);
                    son.Flush();
                }
                else
                {
                    MessageBox.Show(greseala + "\r\n\r\n" + TextAjutor, "Comprimă PDF",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return CodArgumente;
            }

            // Console runs return here, before DPI or visual-style setup and before the
            // single-instance check, so several console runs can work at the same time.
            if (opt.Consola)
                return RuleazaConsola(opt);

            // Older systems lack this entry point; the call is skipped there.
            try { SetProcessDPIAware(); }
            catch (EntryPointNotFoundException) { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The Ghostscript installer UI runs after visual styles are enabled but before the
            // single-instance claim, so it does not block or get blocked by a running window.
            if (opt.InstaleazaGs)
                return InstalareGs.Ruleaza(opt.InstalatorGsLocal);

            // A failed claim means another instance already owns it; the paths are offered to that
            // instance instead of opening a second window.
            if (!InstantaUnica.Revendica())
            {
                RezultatPredare predare = InstantaUnica.TrimiteCuTermen(opt.Cai, TermenPredareMs);
                if (predare == RezultatPredare.Predat)
                    return CodOk;
                // For any result other than these two, this process goes on to open its own window
                // without starting the server.
                if (predare == RezultatPredare.PrimaNuRaspunde)
                {
                    MessageBox.Show(MesajPrimaNuRaspunde, "Comprimă PDF",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return CodEroareFisiere;
                }
            }
            else
            {
                // Only the process that claimed the instance listens for paths handed over by
                // later processes.
                InstantaUnica.PornesteServer();
            }

            Application.Run(new FereastraPrincipala(opt));
            // The exit is forced after the window closes, instead of returning normally from Main.
            return IesireGarantata(CodOk);
        }

        /// <summary>
        /// Calls Environment.Exit with the given code, and also starts a background watchdog that
        /// kills the process if it is still alive after TermenIesireMs. The return statement only
        /// satisfies the compiler.
        /// </summary>
        private static int IesireGarantata(int cod)
        {
            new Thread(delegate()
            {
                Thread.Sleep(TermenIesireMs);
                try { Process.GetCurrentProcess().Kill(); }
                catch (Exception) { }
            }) { IsBackground = true, Name = "ComprimaPDF-paznic-iesire" }.Start();
            Environment.Exit(cod);
            return cod;
        }

        /// <summary>
        /// Sends the "install" signal with the version of the Ghostscript found by a full search,
        /// or an empty string if none is chosen. Returns CodOk when the signal is disabled or a
        /// reply arrives, and CodSemnalNetrimis when no reply arrives.
        /// </summary>
        private static int TrimiteSemnalInstalare(TextWriter iesire, int termenMs)
        {
            if (Semnal.Dezactivat) { iesire.WriteLine("Semnal dezactivat (CPDF_FARA_SEMNAL=1)."); return 0; }
            DetectareGs gsSemnal = Ghostscript.Detecteaza(false);
            string vGsSemnal = gsSemnal.Ales != null ? Ghostscript.Formateaza(gsSemnal.Ales.Versiune) : "";
            RaspunsSemnal rs = Semnal.Trimite("instalare", vGsSemnal, termenMs);
            iesire.WriteLine(rs != null ? "Semnal trimis." : "Semnalul nu a putut fi trimis.");
            return rs != null ? CodOk : CodSemnalNetrimis;
        }

        // Rulează `operatie` într-un fir de fundal și așteaptă cel mult `termenMs`.
        private static int CuTermen(TextWriter w, int termenMs, Func<TextWriter, int> operatie,
                                    int codLaExpirare, string mesajLaExpirare)
        {
            // The budget counts from process start, not from this call, and is kept within 500 ms
            // and termenMs. With termenMs 7500: after 2000 ms of startup, 5500 ms are left; after
            // 9000 ms the result would be -1500, so the 500 ms floor applies.
            int restMs = Math.Max(500, Math.Min(termenMs, termenMs - MsDeLaPornire()));
            // The operation writes to a private buffer, which is copied to w only if the operation
            // finishes in time; on timeout its partial output is dropped.
            StringWriter iesire = new StringWriter();
            int cod = codLaExpirare;
            Exception eroare = null;
            System.Threading.Thread fir = new System.Threading.Thread(delegate ()
            {
                // cod and eroare are written by the worker thread and read here only after a
                // successful Join, which orders the access.
                try { cod = operatie(iesire); }
                catch (Exception e) { eroare = e; }
            });
            // Background, so a worker still blocked on the network after a timeout does not keep
            // the process alive.
            fir.IsBackground = true;
            fir.Name = "ComprimaPDF-operatie";
            fir.Start();

            if (!fir.Join(restMs))
            {
                w.WriteLine(mesajLaExpirare);
                return codLaExpirare;
            }
            w.Write(iesire.ToString());
            // An exception from the operation is reported with its message and mapped to the same
            // code as a timeout.
            if (eroare != null)
            {
                w.WriteLine("Eroare neașteptată: " + eroare.Message);
                return codLaExpirare;
            }
            return cod;
        }

        /// <summary>
        /// Prints why compression stopped. A non-null motiv replaces all licence details; otherwise
        /// the message, any detail and error, and the installation code are printed ("indisponibil"
        /// when the code is empty), along with the button text that leads to activation.
        /// </summary>
        private static void ScrieOprirea(TextWriter w, string prefix, RezultatLicenta l, string motiv)
        {
            if (motiv != null) { w.WriteLine(prefix + motiv + "."); return; }
            w.WriteLine(prefix + l.Mesaj + ".");
            if (l.Detaliu != null) w.WriteLine("Detalii: " + l.Detaliu + ".");
            if (l.Eroare != null) w.WriteLine("Detalii: " + l.Eroare + ".");
            w.WriteLine("Cod instalare: " + (l.Cod.Length > 0 ? l.Cod : "indisponibil") +
                        ". Activați sau verificați cu ComprimaPDF.exe --activeaza sau din fereastră (butonul „" +
                        l.TextButon + "”).");
        }

        // Cererea (sau verificarea) activării. Codurile de ieșire sunt documentate la --help
        // (CodActivare*).
        private static int Activeaza(TextWriter w)
        {
            // Default wait of 6000 ms for the server request when activation runs on its own.
            return Activeaza(w, 6000);
        }

        private static int Activeaza(TextWriter w, int termenCerereMs)
        {
            // A forced check contacts the server whatever the stored state; the result is printed
            // and mapped to the CodActivare* codes.
            RezultatLicenta l = Licenta.Verifica(ModVerificare.Fortata, termenCerereMs);
            if (Licenta.AvertismentBuild != null) w.WriteLine(Licenta.AvertismentBuild);
            w.WriteLine("Activare: " + l.Mesaj + ".");
            w.WriteLine("Cod instalare: " + (l.Cod.Length > 0 ? l.Cod : "indisponibil") +
                        (l.Tip.Length > 0 ? " (" + l.Tip + ")" : ""));
            if (l.ValabilPana != null) w.WriteLine("Valabilă până la: " + Licenta.DataLocala(l.ValabilPana.Value));
            if (l.VerificatLa != null) w.WriteLine("Verificată online la: " + Licenta.DataOraLocala(l.VerificatLa.Value));
            if (l.Detaliu != null) w.WriteLine("Detalii: " + l.Detaliu + ".");
            if (l.Eroare != null) w.WriteLine("Eroare: " + l.Eroare + ".");
            switch (l.Stare)
            {
                case StareLicenta.Activa:
                case StareLicenta.ActivaDeReinnoit:
                case StareLicenta.VerificareCurand:
                    // Acces acordat, dar fișierul nu s-a putut salva: nu poate fi prezentat ca activat.
                    return l.LicentaNesalvata ? CodActivareEroare : CodActivareActiva;
                case StareLicenta.InAsteptare:
                    return CodActivareInAsteptare;
                case StareLicenta.Retrasa:
                case StareLicenta.Refuzata:
                    return CodActivareRefuzata;
                // Every other state, including ones not listed, maps to the error code.
                default:
                    return CodActivareEroare;
            }
        }

        // Ia ultima versiune, verifică SHA-256 și semnătura, apoi șterge descărcarea. Nu
        // rulează programul de instalare.
        private static int TestDescarcare(string folder, TextWriter w)
        {
            // A unique subfolder, named with 8 hex characters of a new GUID, keeps the test
            // download away from files already in the folder and lets the whole folder be deleted
            // afterwards.
            string director = Path.Combine(Path.GetFullPath(folder),
                                           "ComprimaPDF-descarcare-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string fisier = null;
            Stopwatch timp = Stopwatch.StartNew();
            try
            {
                w.WriteLine("Citesc ultima versiune din https://api.github.com/repos/ArtifexSoftware/ghostpdl-downloads/releases/latest");
                InfoVersiuneGs versiune = Descarcare.CitesteUltimaVersiune();
                w.WriteLine("Ultima versiune: " + Ghostscript.Formateaza(versiune.Versiune) + " (" + versiune.Eticheta + ")");
                w.WriteLine("Fișier ales: " + versiune.NumeFisier + " (" + Compresor.Marime(versiune.Marime) + ")");
                w.WriteLine("Adresă: " + versiune.Adresa);
                w.WriteLine("SHA-256 din API: " + (versiune.Sha256 ?? "lipsește"));
                int ultimulProcent = -1;
                fisier = Descarcare.DescarcaFisier(versiune, director, delegate(long primit, long total)
                {
                    // An unknown or zero total is skipped, which also avoids dividing by zero.
                    if (total <= 0) return;
                    int procent = (int)(primit * 100 / total);
                    // ultimulProcent starts at -1, and -1 / 25 is 0 in integer division, so 0–24%
                    // prints nothing; lines appear the first time progress reaches 25, 50, 75 and
                    // 100%.
                    if (procent / 25 != ultimulProcent / 25) // din 25% în 25%, nu octet cu octet
                    {
                        ultimulProcent = procent;
                        w.WriteLine("  descărcat " + procent + "%");
                    }
                }, null);
                w.WriteLine("Descărcat: " + Compresor.Marime(new FileInfo(fisier).Length));
                string calculat = Descarcare.CalculeazaSha256(fisier);
                w.WriteLine("SHA-256 calculat: " + calculat);
                if (versiune.Sha256 != null)
                {
                    // When the API gave a checksum, it must match; otherwise only the Authenticode
                    // signature guards the file.
                    Descarcare.VerificaSha256(fisier, versiune.Sha256);
                    w.WriteLine("SHA-256: corect");
                }
                else
                {
                    w.WriteLine("SHA-256: API-ul nu a dat suma; se verifică doar semnătura");
                }
                string semnatar = Descarcare.VerificaSemnatura(fisier);
                w.WriteLine("Semnătură Authenticode: validă, semnatar „" + semnatar + "”");
                w.WriteLine("Programul de instalare NU a fost rulat (test). Durată: " +
                            (int)timp.Elapsed.TotalSeconds + " s.");
                return CodOk;
            }
            catch (Exception e)
            {
                w.WriteLine("Descărcarea sau verificarea a eșuat: " + e.Message +
                            " (după " + (int)timp.Elapsed.TotalSeconds + " s)");
                return CodDescarcareEsuata;
            }
            finally
            {
                Descarcare.StergeDescarcarea(fisier);
                try
                {
                    // Delete failures are swallowed here, and the check below reports any folder
                    // left behind.
                    if (Directory.Exists(director)) Directory.Delete(director, true);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                w.WriteLine(Directory.Exists(director)
                    ? "Atenție: folderul temporar nu a putut fi șters: " + director
                    : "Fișierul descărcat a fost șters.");
            }
        }

        // Partea „descarcă Ghostscript" a instalatorului, fără interfața grafică.
        private static int DescarcaGs(string folder, TextWriter w)
        {
            string fisier = null;
            try
            {
                InfoVersiuneGs v = Descarcare.CitesteUltimaVersiune();
                w.WriteLine("Ultima versiune: " + Ghostscript.Formateaza(v.Versiune) + " (" + v.NumeFisier + ")");
                string director = Path.GetFullPath(folder);
                fisier = Descarcare.DescarcaFisier(v, director, null, null);
                string calculat = Descarcare.CalculeazaSha256(fisier);
                if (v.Sha256 != null) Descarcare.VerificaSha256(fisier, v.Sha256);
                string semnatar = Descarcare.VerificaSemnatura(fisier);
                // Suma verificată rămâne lângă fișier.
                File.WriteAllText(fisier + ".sha256", calculat);
                w.WriteLine("SHA-256: " + calculat + (v.Sha256 != null ? " (corect)" : " (API-ul nu a dat suma)"));
                w.WriteLine("Semnătură: validă, „" + semnatar + "”");
                w.WriteLine("Fișier: " + fisier);
                return CodOk;
            }
            catch (Exception e)
            {
                // Only download, I/O and verification failures become CodDescarcareEsuata, and the
                // partial file is deleted first; any other exception is rethrown and ends up as
                // CodEroareNeasteptata in RuleazaConsola.
                if (e is ExceptieVerificare || e is IOException || e is UnauthorizedAccessException ||
                    e is System.Net.WebException || e is InvalidOperationException || e is ArgumentException)
                { if (fisier != null) Descarcare.StergeDescarcarea(fisier); w.WriteLine("Descărcarea sau verificarea a eșuat: " + e.Message); return CodDescarcareEsuata; }
                throw;
            }
        }

        // Verifică un fișier deja descărcat: Authenticode și, dacă se dă răspunsul API salvat,
        // numele, mărimea și SHA-256.
        private static int VerificaInstalator(string fisier, string apiJson, TextWriter w)
        {
            try
            {
                string cale = Path.GetFullPath(fisier);
                w.WriteLine("Verific " + cale);
                string sha = Descarcare.CalculeazaSha256(cale);
                if (apiJson != null)
                {
                    InfoVersiuneGs v = Descarcare.InterpreteazaRaspuns(File.ReadAllText(apiJson, Encoding.UTF8));
                    w.WriteLine("Ultima versiune: " + Ghostscript.Formateaza(v.Versiune) + " (" + v.Eticheta + ")");
                    w.WriteLine("Fișier ales: " + v.NumeFisier + " (" + Compresor.Marime(v.Marime) + ")");
                    w.WriteLine("Adresă: " + v.Adresa);
                    w.WriteLine("SHA-256 din API: " + (v.Sha256 ?? "lipsește"));
                    // With an API reply, the file name must match the one chosen from the reply,
                    // ignoring case; the size is checked only when the reply gives a positive
                    // size; the checksum only when the reply has one.
                    if (!string.Equals(Path.GetFileName(cale), v.NumeFisier, StringComparison.OrdinalIgnoreCase))
                        throw new ExceptieVerificare("fișierul nu e cel ales din API (" + v.NumeFisier + ")");
                    long dim = new FileInfo(cale).Length;
                    if (v.Marime > 0 && dim != v.Marime)
                        throw new ExceptieVerificare("fișierul are " + dim + " octeți în loc de " + v.Marime);
                    w.WriteLine("SHA-256 calculat: " + sha);
                    if (v.Sha256 != null) { Descarcare.VerificaSha256(cale, v.Sha256); w.WriteLine("SHA-256: corect"); }
                }
                else
                {
                    w.WriteLine("SHA-256 calculat: " + sha);
                    // Without an API reply, the checksum is compared only when a trimmed .sha256
                    // sidecar exists; otherwise only the signature is checked.
                    string asteptat = File.Exists(cale + ".sha256") ? File.ReadAllText(cale + ".sha256").Trim() : null;
                    if (asteptat != null)
                    {
                        Descarcare.VerificaSha256(cale, asteptat);
                        w.WriteLine("SHA-256: corect (față de " + Path.GetFileName(cale) + ".sha256)");
                    }
                }
                // The signature check runs in both branches and comes last, after every checksum
                // and size check.
                string semnatar = Descarcare.VerificaSemnatura(cale);
                w.WriteLine("Semnătură Authenticode: validă, semnatar „" + semnatar + "”");
                w.WriteLine("Programul de instalare NU a fost rulat (test).");
                return CodOk;
            }
            catch (Exception e)
            {
                // Expected verification, I/O and crypto failures map to CodDescarcareEsuata; any
                // other exception goes to the caller's catch.
                if (e is ExceptieVerificare || e is IOException || e is UnauthorizedAccessException ||
                    e is ArgumentException || e is InvalidOperationException || e is CryptographicException)
                { w.WriteLine("Verificarea a eșuat: " + e.Message); return CodDescarcareEsuata; }
                throw;
            }
        }

        /// <summary>
        /// Runs one console command, chosen in a fixed order: the download and verify commands
        /// first, then activation and signals, Ghostscript queries, and finally compression of the
        /// given paths. Everything goes to the console writer, which is flushed in the finally
        /// block.
        /// </summary>
        private static int RuleazaConsola(Optiuni opt)
        {
            TextWriter w = Consola.Deschide();
            try
            {
                if (opt.TestDescarcare != null)
                    return TestDescarcare(opt.TestDescarcare, w);
                if (opt.VerificaInstalator != null)
                    return VerificaInstalator(opt.VerificaInstalator, opt.ApiJson, w);
                if (opt.DescarcaGs != null)
                    return DescarcaGs(opt.DescarcaGs, w);
                // Used for the install signal followed by activation; together they must finish
                // within 7500 ms counted from process start.
                if (opt.Activeaza && opt.Inregistreaza && !opt.Dezinregistreaza)
                {
                    return CuTermen(w, 7500, delegate(TextWriter iesire)
                    {
                        // The signal's result is ignored; the exit code comes from activation
                        // alone.
                        TrimiteSemnalInstalare(iesire, TermenSemnalCombinatMs);

                        // Activation gets what is left of 7000 ms since process start, at most
                        // 6000 ms, which leaves room within the outer 7500 ms. For example, 500 ms
                        // of startup plus a 2500 ms signal leaves 7000 − 3000 = 4000 ms.
                        int restMs = Math.Min(6000, 7000 - MsDeLaPornire());
                        // Less than a second left is not enough for a request, so activation is
                        // skipped and reported as an error.
                        if (restMs < 1000)
                        {
                            iesire.WriteLine("Activare: nu a mai rămas timp pentru cererea de activare (termen depășit). Se reîncearcă la prima pornire a aplicației.");
                            return CodActivareEroare;
                        }
                        return Activeaza(iesire, restMs);
                    }, CodActivareEroare,
                           "Activare: serverul de activare nu răspunde (termen depășit). Se reîncearcă la prima pornire a aplicației.");
                }
                if (opt.Activeaza)
                    return CuTermen(w, 7500, Activeaza, CodActivareEroare,
                                    "Activare: serverul de activare nu răspunde (termen depășit). Se reîncearcă la prima pornire a aplicației.");
                if (opt.Inregistreaza || opt.Dezinregistreaza)
                {
                    // Checked before the time limit starts, so a disabled signal returns CodOk at
                    // once for both install and uninstall.
                    if (Semnal.Dezactivat) { w.WriteLine("Semnal dezactivat (CPDF_FARA_SEMNAL=1)."); return CodOk; }
                    bool inregistreaza = opt.Inregistreaza;
                    return CuTermen(w, inregistreaza ? TermenInregistrareTotalMs : TermenDezinregistrareTotalMs, delegate(TextWriter iesire)
                    {
                        if (inregistreaza)
                            return TrimiteSemnalInstalare(iesire, 5000);

                        // The uninstall signal carries no Ghostscript version and waits at most
                        // TermenPredareMs.
                        RaspunsSemnal rs = Semnal.Trimite("dezinstalare", "", TermenPredareMs);
                        iesire.WriteLine(rs != null ? "Semnal trimis." : "Semnalul nu a putut fi trimis.");
                        return rs != null ? CodOk : CodSemnalNetrimis;
                    }, CodSemnalNetrimis, "Semnalul nu a putut fi trimis (termen depășit).");
                }
                if (opt.GasesteDezinstalatorGs)
                {
                    // Writes the command without a trailing newline, so the caller can read it as
                    // a single value.
                    bool include = false;
                    string comanda = Ghostscript.DezinstalatorGs(include);
                    // When Ghostscript is present but no uninstall command is found, the Windows
                    // apps settings page URI is given instead; with no candidates at all the exit
                    // code is CodFaraGhostscript.
                    if (comanda == null && Ghostscript.Detecteaza(false).Candidati.Count > 0)
                        comanda = "ms-settings:appsfeatures";
                    if (comanda == null) return CodFaraGhostscript;
                    w.Write(comanda);
                    return CodOk;
                }
                // Prints a single token without a newline: GASIT with the chosen version, VECHI
                // with the highest known version among the rejected candidates, or LIPSA when no
                // candidate has a version.
                if (opt.VerificaGs)
                {
                    DetectareGs d = Ghostscript.Detecteaza(opt.DoarGsPortabil);
                    if (d.Ales != null) { w.Write("GASIT " + Ghostscript.Formateaza(d.Ales.Versiune)); return CodOk; }
                    CandidatGs cel = null;
                    foreach (CandidatGs c in d.Candidati) if (c.Versiune != null && (cel == null || c.Versiune > cel.Versiune)) cel = c;
                    w.Write(cel != null ? "VECHI " + Ghostscript.Formateaza(cel.Versiune) : "LIPSA");
                    return CodFaraGhostscript;
                }
                // All the remaining paths (bin folder, info and compression) share one detection
                // result, which respects --doar-gs-portabil.
                DetectareGs det = Ghostscript.Detecteaza(opt.DoarGsPortabil);
                if (opt.CaleGs)
                {
                    if (det.Ales == null) return CodFaraGhostscript;
                    // Prints the folder holding the chosen executable, or nothing with
                    // CodFaraGhostscript when none was chosen.
                    w.WriteLine(Path.GetDirectoryName(det.Ales.CaleExe));
                    return CodOk;
                }
                w.WriteLine("Comprimă PDF " + Versiune);
                if (Licenta.AvertismentBuild != null) w.WriteLine(Licenta.AvertismentBuild);
                foreach (string r in det.Descriere()) w.WriteLine(r);
                // --info-gs stops after the detection description; its exit code only says whether
                // a usable Ghostscript was chosen.
                if (opt.InfoGs) return det.Ales != null ? CodOk : CodFaraGhostscript;
                if (det.Ales == null)
                {
                    w.WriteLine("Compresia nu pornește.");
                    w.WriteLine("Ghostscript se descarcă de la sursa oficială: https://ghostscript.com/releases/gsdnld.html");
                    return CodFaraGhostscript;
                }
                if (opt.Cai.Count == 0)
                {
                    w.WriteLine("Nu am primit niciun fișier sau folder.");
                    w.WriteLine(TextAjutor);
                    return CodArgumente;
                }

                // The server is contacted only if the stored licence has stopped compression, with
                // up to 10000 ms to answer.
                RezultatLicenta l = Licenta.Verifica(ModVerificare.DacaOprita, 10000);
                if (!l.PermiteComprimarea)
                {
                    ScrieOprirea(w, "Comprimarea e oprită: ", l, null);
                    return CodNeactivat;
                }
                // A licence that still allows compression but is not fully active, for example
                // because it is due for renewal, only prints a warning.
                if (l.Stare != StareLicenta.Activa)
                    w.WriteLine("Atenție: " + l.Mesaj + ".");

                SetariCompresie setari = new SetariCompresie();
                setari.Calitate = opt.Puternic ? Calitate.Puternica : Calitate.Normala;
                setari.CaleGs = det.Ales.CaleExe;
                setari.VersiuneGs = Ghostscript.Formateaza(det.Ales.Versiune);

                // Planning can mark some entries as already skipped; total counts only those still
                // waiting, so the [n/total] counter covers just the files that will actually be
                // processed.
                List<FisierDeProcesat> lista = Compresor.Planifica(opt.Cai);
                int total = 0;
                foreach (FisierDeProcesat f in lista) if (f.Stare == StareFisier.InAsteptare) total++;
                int gata = 0;
                w.WriteLine("Calitate: " + Compresor.DescriereCalitate(setari.Calitate) + "; de procesat: " +
                            Compresor.Plural(total, "fișier", "fișiere"));

                // Checks the licence before each file and updates it after each one; if
                // compression is stopped partway, Ultima and MotivOprire explain why.
                PoartaLicenta poarta = new PoartaLicenta(l, 10000);
                RezultatRulare rez = Compresor.Proceseaza(lista, setari,
                    delegate(FisierDeProcesat f)
                    {
                        // Each file reports once when it starts and once with its result; only the
                        // result advances the counter.
                        if (f.Stare == StareFisier.InLucru) return;   // se numără doar rezultatele
                        gata++;
                        w.WriteLine("[" + gata + "/" + total + "] " + f.Nume + ": " + f.Rezultat);
                    },
                    null,
                    delegate(Action var) { return poarta.Permite(var); },
                    delegate(bool comprimat) { poarta.DupaFisier(comprimat); });
                w.WriteLine();
                w.Write(rez.Text);
                if (rez.OpritLicenta)
                    ScrieOprirea(w, "Comprimarea s-a oprit: ", poarta.Ultima, poarta.MotivOprire);

                // The report is written only to a file that does not exist yet; a write failure
                // returns CodEroareFisiere at once, before the licence code is considered.
                if (opt.Raport != null)
                {
                    try
                    {
                        Compresor.ScrieRaportNou(Path.GetFullPath(opt.Raport), rez.Text);
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        w.WriteLine("Raportul nu a putut fi scris (" + opt.Raport + "): " + e.Message);
                        return CodEroareFisiere;
                    }
                }

                // A licence stop takes precedence over file errors, as documented in the help
                // text.
                if (rez.OpritLicenta)
                    return CodNeactivat;
                return rez.AreErori ? CodEroareFisiere : CodOk;
            }
            catch (Exception e)
            {
                // The full exception, including the stack trace, is printed for any error not
                // handled above.
                w.WriteLine("Eroare neașteptată: " + e);
                return CodEroareNeasteptata;
            }
            finally
            {
                w.Flush();
            }
        }
    }
}
