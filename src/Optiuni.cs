/*
 * Turns the command-line arguments into one Optiuni object holding boolean switches, option values
 * and a list of input paths, and keeps the usage text as a constant. Parseaza makes one
 * left-to-right pass over the arguments. Positional arguments go to Cai, recognised switches set
 * fields, and options that take a value consume the next argument. After the pass, every
 * tool-style option forces console mode. At the first bad argument it returns false with a message
 * in eroare, and the object holds only what was parsed up to that point.
 */
using System;
using System.Collections.Generic;

namespace ComprimaPDF {
    internal sealed class Optiuni {
        /// <summary>
        /// Usage and exit-code text. Parseaza never reads it, so adding or renaming a case in the
        /// switch below does not change this text; the two must be kept in step by editing both.
        /// </summary>
        public const string Folosire =
            "Folosire:\r\n" +
            "  ComprimaPDF.exe [fișiere sau foldere…]            fereastra (cu fișiere: pornește direct)\r\n" +
            "  ComprimaPDF.exe --cli [--puternic] [--raport <fișier nou>] <fișiere sau foldere…>\r\n" +
            "      variantele comprimate se scriu lângă originale, ca <nume>-comprimat.pdf (-2, -3 dacă există);\r\n" +
            "      nu se suprascrie niciodată nimic; --raport scrie raportul într-un fișier care nu există încă\r\n" +
            "  ComprimaPDF.exe --info-gs                          ce Ghostscript găsește și de ce\r\n" +
            "  ComprimaPDF.exe --cale-gs                          folderul bin al Ghostscript-ului ales\r\n" +
            "  ComprimaPDF.exe --test-descarcare <folder>         descarcă ultima versiune Ghostscript,\r\n" +
            "                                                     verifică SHA-256 și semnătura, apoi o șterge\r\n" +
            "  ComprimaPDF.exe --verifica-instalator <fișier> [--api-json <răspuns API salvat>]\r\n" +
            "                                                     aceleași verificări pe un fișier deja descărcat\r\n" +
            "  ComprimaPDF.exe --activeaza                        cere activarea pe acest calculator și salvează licența\r\n" +
            "  ComprimaPDF.exe --inregistreaza --activeaza        semnalul „instalare”, apoi activarea (apelul programului de instalare;\r\n" +
            "                                                     cod de ieșire ca la --activeaza)\r\n" +
            "  Pentru programul de instalare: --verifica-gs, --instaleaza-gs [instalator], --descarca-gs <folder>,\r\n" +
            "  --gaseste-dezinstalator-gs, --inregistreaza, --dezinregistreaza (semnalul de instalare / dezinstalare)\r\n" +
            "  --doar-gs-portabil                                 caută Ghostscript doar în gs\\ de lângă exe\r\n" +
            "Coduri de ieșire: 0 = toate procesate (inclusiv cele sărite cu motiv), 1 = argumente greșite,\r\n" +
            "  2 = Ghostscript lipsă sau prea vechi, 3 = unele fișiere nu au putut fi citite sau scrise,\r\n" +
            "  4 = eroare neașteptată, 5 = descărcarea sau verificarea a eșuat, 6 = semnalul nu a putut fi trimis,\r\n" +
            "  7 = comprimarea e oprită de licență: aplicația nu e activată, proba de 10 PDF-uri s-a terminat sau e nevoie\r\n" +
            "      de verificarea online (o dată la 7 zile sau la 20 de fișiere); nu s-a comprimat nimic sau doar o parte,\r\n" +
            "      restul fișierelor sunt „oprit: activare / verificare online necesară” în raport (are întâietate față de 3).\r\n" +
            "Coduri pentru --activeaza (și --inregistreaza --activeaza): 0 = activă, 1 = eroare sau server inaccesibil, 2 = cererea așteaptă aprobarea,\r\n" +
            "  3 = refuzată sau retrasă.";

        /// <summary>
        /// Set by --cli, and also forced to true at the end of Parseaza for each tool option listed
        /// there.
        /// </summary>
        public bool Consola;
        public bool Puternic;
        public string Raport;
        public bool DoarGsPortabil;
        public bool InfoGs;
        public bool CaleGs;
        public string TestDescarcare;
        public string VerificaInstalator;
        public string ApiJson;
        public bool VerificaGs;
        public bool InstaleazaGs;
        // Optional: instalatorul local dat dupa --instaleaza-gs.
        public string InstalatorGsLocal;
        public string DescarcaGs;
        public bool GasesteDezinstalatorGs;
        public bool Inregistreaza;
        public bool Dezinregistreaza;
        public bool Activeaza;

        /// <summary>
        /// readonly fixes only the list reference. Parseaza appends positional arguments in
        /// command-line order, untrimmed, and keeps duplicates.
        /// </summary>
        public readonly List<string> Cai = new List<string>();

        /// <summary>
        /// Example: "a.pdf --raport" stops at --raport with eroare "Lipsește fișierul după
        /// --raport.", returns false, and leaves Cai = [a.pdf].
        /// </summary>
        public static bool Parseaza(string[] args, out Optiuni opt, out string eroare) {
            opt = new Optiuni();
            eroare = null;
            // Once a bare -- is seen, every later argument is taken as a path, even one such as
            // --cli.
            bool dupaSeparator = false;
            for (int i = 0; i < args.Length; i++) {
                string a = args[i];
                // The prefix test runs before lower-casing, and it needs two dashes, so a
                // single-dash argument such as -x becomes a path rather than an unknown option.
                if (dupaSeparator || !a.StartsWith("--", StringComparison.Ordinal)) {
                    // Whitespace-only arguments, such as an empty quoted one, are dropped so they
                    // never become paths.
                    if (a.Trim().Length > 0) {
                        opt.Cai.Add(a);
                    }
                    continue;
                }
                // Matching is case-insensitive, so --CLI and --cli are the same switch. Repeating
                // a switch just sets it again. For options that take a value, the last occurrence
                // wins.
                switch (a.ToLowerInvariant()) {
                    case "--":
                        dupaSeparator = true;
                        break;
                    case "--cli":
                        opt.Consola = true;
                        break;
                    case "--puternic":
                        opt.Puternic = true;
                        break;
                    case "--raport":
                        // A value option takes the next argument as is, even when it starts with
                        // --. For example, "--raport --cli" sets Raport to "--cli". The only error
                        // is when no argument follows.
                        if (i + 1 >= args.Length) {
                            eroare = "Lipsește fișierul după --raport.";
                            return false;
                        }
                        opt.Raport = args[++i];
                        break;
                    case "--doar-gs-portabil":
                        opt.DoarGsPortabil = true;
                        break;
                    case "--info-gs":
                        opt.InfoGs = true;
                        break;
                    case "--cale-gs":
                        opt.CaleGs = true;
                        break;
                    case "--test-descarcare":
                        if (i + 1 >= args.Length) {
                            eroare = "Lipsește folderul după --test-descarcare.";
                            return false;
                        }
                        opt.TestDescarcare = args[++i];
                        break;
                    case "--verifica-instalator":
                        if (i + 1 >= args.Length) {
                            eroare = "Lipsește fișierul după --verifica-instalator.";
                            return false;
                        }
                        opt.VerificaInstalator = args[++i];
                        break;
                    case "--verifica-gs":
                        opt.VerificaGs = true;
                        break;
                    case "--instaleaza-gs":
                        opt.InstaleazaGs = true;
                        // Unlike the other value options, the installer path is optional. It is
                        // consumed only if a next argument exists and does not start with --, so
                        // "--instaleaza-gs --cli" leaves InstalatorGsLocal null and still parses
                        // --cli.
                        if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) {
                            opt.InstalatorGsLocal = args[++i];
                        }
                        break;
                    case "--descarca-gs":
                        if (i + 1 >= args.Length) {
                            eroare = "Lipsește folderul după --descarca-gs.";
                            return false;
                        }
                        opt.DescarcaGs = args[++i];
                        break;
                    case "--gaseste-dezinstalator-gs":
                        opt.GasesteDezinstalatorGs = true;
                        break;
                    case "--inregistreaza":
                        opt.Inregistreaza = true;
                        break;
                    case "--dezinregistreaza":
                        opt.Dezinregistreaza = true;
                        break;
                    case "--activeaza":
                        opt.Activeaza = true;
                        break;
                    case "--api-json":
                        if (i + 1 >= args.Length) {
                            eroare = "Lipsește fișierul după --api-json.";
                            return false;
                        }
                        opt.ApiJson = args[++i];
                        break;
                    // Any other argument starting with -- stops parsing, and the message shows it
                    // as typed, before lower-casing.
                    default:
                        eroare = "Opțiune necunoscută: " + a;
                        return false;
                }
            }
            // These options turn on console mode even without --cli. Puternic, Raport,
            // DoarGsPortabil, ApiJson and InstaleazaGs are not in the list, so with them Consola
            // stays as --cli set it.
            if (opt.InfoGs || opt.CaleGs || opt.TestDescarcare != null || opt.VerificaInstalator != null
                || opt.VerificaGs || opt.DescarcaGs != null || opt.GasesteDezinstalatorGs
                || opt.Inregistreaza || opt.Dezinregistreaza || opt.Activeaza) {
                opt.Consola = true;
            }
            return true;
        }
    }
}
