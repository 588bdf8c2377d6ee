/*
 * Holds the licence state found at one launch and turns it into what the window shows: whether
 * compression is allowed, the action button's label and a status message. The fields are public
 * and set from outside the class, and the three properties only read them, mainly Stare. The
 * properties read nothing else and change nothing, so they can be called in any order.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace ComprimaPDF
{
    // starea licentei aflată la o lansare
    internal sealed class RezultatLicenta
    {
        /// <summary>
        /// Starts as Lipsa, so an unfilled result blocks compression, gets the "Activează" button
        /// and falls to the default message.
        /// </summary>
        public StareLicenta Stare = StareLicenta.Lipsa;
        public DateTime? ValabilPana;
        public DateTime? VerificatLa;
        public int Zile;
        public int Fisiere;
        public int ProbaRamase;
        public string Tip = "";
        public string Detaliu;
        public string Eroare;

        // amprenta instalării pe acest calculator
        public string HashInstalare = "";
        /// <summary>
        /// Takes the first 12 characters of the hash, or "" when the hash is shorter; the default
        /// "" therefore gives an empty code.
        /// </summary>
        public string Cod { get { return HashInstalare.Length >= 12 ? HashInstalare.Substring(0, 12) : ""; } }

        public bool ServerInaccesibil;
        public bool LicentaNesalvata;
        public bool CerereOnline;
        public long IdLicenta = -1;

        // comprimarea este permisă cât timp licența e activă sau proba nu s-a epuizat
        public bool PermiteComprimarea
        { get { return Stare == StareLicenta.Activa || Stare == StareLicenta.ActivaDeReinnoit || Stare == StareLicenta.VerificareCurand || Stare == StareLicenta.Proba; } }

        /// <summary>
        /// Both verification states share one label; every other state, active ones included, falls
        /// back to "Activează".
        /// </summary>
        public string TextButon
        {
            get
            {
                if (Stare == StareLicenta.InAsteptare) return "Verifică activarea";
                if (Stare == StareLicenta.VerificareNecesara || Stare == StareLicenta.VerificareCurand) return "Verifică acum";
                return "Activează";
            }
        }

        public string Mesaj
        {
            get
            {
                switch (Stare)
                {
                    case StareLicenta.Activa:            return "Aplicația e activată pe acest calculator";
                    // Math.Max(1, …) shows at least 1, so a Zile of 0 or a negative value never
                    // appears as a count.
                    case StareLicenta.ActivaDeReinnoit:  return "Licența expiră în " + Compresor.Plural(Math.Max(1, Zile), "zi", "zile") + " și se reînnoiește automat";
                    case StareLicenta.VerificareCurand:  return "Verificarea online a licenței e necesară în curând (mai ai " + Compresor.Plural(Math.Max(1, Zile), "zi", "zile") + " sau " + Compresor.Plural(Math.Max(1, Fisiere), "fișier", "fișiere") + ")";
                    // The trial total is the fixed 10, while ProbaRamase is printed as it stands.
                    case StareLicenta.Proba:             return "Aplicația nu e activată încă: mai poți comprima " + ProbaRamase + " din " + 10 + " PDF-uri";
                    case StareLicenta.SemnaturaInvalida: return "Licența de pe acest calculator nu e validă";
                    case StareLicenta.AltCalculator:     return "Aplicația a fost copiată: instaleaz-o cu programul de instalare sau cere aprobarea";
                    case StareLicenta.Expirata:          return "Licența a expirat";
                    case StareLicenta.Retrasa:           return "Licența a fost retrasă";
                    case StareLicenta.Refuzata:          return "Cererea de activare a fost refuzată";
                    case StareLicenta.InAsteptare:       return "Cererea de activare așteaptă aprobarea";
                    case StareLicenta.VerificareNecesara: return "Conectează calculatorul la internet pentru verificarea licenței (o dată la 7 zile sau la 20 de fișiere)";
                    // Lipsa and any state without its own case end up here.
                    default:                             return "Aplicația nu e activată pe acest calculator";
                }
            }
        }
    }
}
