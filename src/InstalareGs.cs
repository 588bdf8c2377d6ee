/*
 * Installs Ghostscript either from an installer the caller gives or from one fetched through the
 * download window, then runs it silently and reports the result as one of the program's exit
 * codes. Instaleaza does the work for both the command line (through Ruleaza, with no owner
 * window) and the window. The outcome is decided by detecting Ghostscript again after the
 * installer exits, not by the installer's exit code alone. Every failure goes through Esec, which
 * shows the same message and returns CodDescarcareEsuata.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ComprimaPDF
{
    // `--instaleaza-gs [instalator]` și butonul din fereastră: descarcă (sau ia instalatorul dat),
    // verifică SHA-256 și semnătura Artifex, rulează instalatorul fără întrebări (/S), apoi caută
    // din nou Ghostscript-ul.
    internal static class InstalareGs
    {
        private const string Titlu = "Instalare Ghostscript";

        /// <summary>
        /// Passes a null owner, so the download dialog and any error message open without a parent
        /// window.
        /// </summary>
        public static int Ruleaza(string instalatorLocal)
        {
            return Instaleaza(null, instalatorLocal);
        }

        // Pașii comuni; întoarce unul din codurile de ieșire ale programului.
        public static int Instaleaza(IWin32Window parinte, string instalatorLocal)
        {
            string instalator = null;
            // True only when no local installer is given; it picks the download branch and also
            // decides whether the finally block deletes the installer file.
            bool descarcat = instalatorLocal == null;
            try
            {
                if (descarcat)
                {
                    using (FereastraDescarcare f = new FereastraDescarcare(null))
                    {
                        // A dialog closed without OK and without an Eroare counts as a user
                        // cancel, so it is not reported as a failure.
                        if (f.ShowDialog(parinte) != DialogResult.OK)
                        {
                            // Anularea de către utilizator nu arată nimic.
                            if (f.Eroare == null) return Ghostscript.Detecteaza(false).Ales != null ? Program.CodOk : Program.CodFaraGhostscript;
                            return Esec(parinte, "descărcarea sau verificarea a eșuat: " + f.Eroare);
                        }
                        instalator = f.CaleInstalator;
                    }
                }
                else
                {
                    // Resolves a relative path against the current directory, so the process below
                    // starts the exact file that was verified.
                    instalator = Path.GetFullPath(instalatorLocal);
                    // Ca la --verifica-instalator: suma din .sha256 de lângă fișier, dacă există.
                    if (File.Exists(instalator + ".sha256"))
                        Descarcare.VerificaSha256(instalator, File.ReadAllText(instalator + ".sha256").Trim());
                    // The signature is always checked for a local installer, while the checksum is
                    // checked only when a .sha256 file sits next to it.
                    Descarcare.VerificaSemnatura(instalator);
                }

                // UseShellExecute false starts the file directly, and WaitForExit blocks the
                // calling thread, including a window's thread, until the installer ends.
                ProcessStartInfo psi = new ProcessStartInfo(instalator, "/S");
                psi.UseShellExecute = false;
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                        return Esec(parinte, "programul de instalare a ieșit cu codul " + p.ExitCode);
                }
            }
            catch (Exception e)
            {
                // Only the listed error types become an error message, such as Win32Exception when
                // the installer cannot be started; any other exception is rethrown after the
                // finally block runs.
                if (!(e is ExceptieVerificare || e is IOException || e is UnauthorizedAccessException ||
                      e is CryptographicException || e is ArgumentException || e is System.ComponentModel.Win32Exception))
                    throw;
                return Esec(parinte, e.Message);
            }
            finally
            {
                // Doar instalatorul descărcat se șterge; cel dat de utilizator rămâne.
                if (descarcat) Descarcare.StergeDescarcarea(instalator);
            }
            // An installer exit code of 0 is not enough: detection decides between CodOk and
            // CodFaraGhostscript.
            return Ghostscript.Detecteaza(false).Ales != null ? Program.CodOk : Program.CodFaraGhostscript;
        }

        private static int Esec(IWin32Window parinte, string motiv)
        {
            FereastraMesaj.Arata(parinte, Titlu,
                "Ghostscript nu a putut fi instalat: " + motiv + ".\r\n\r\nÎl puteți descărca de pe pagina oficială și instala manual.",
                "Pagina oficială Ghostscript", Descarcare.PaginaOficiala);
            return Program.CodDescarcareEsuata;
        }
    }
}
