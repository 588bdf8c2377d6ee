using System;

namespace ComprimaPDF {
    // Poarta aplicatiei inainte de fiecare fisier: aici se rezerva proba sau
    // fisierul din limita verificarii online. O data oprita, poarta raspunde
    // "nu" pentru toate fisierele ramase.
    internal sealed class PoartaLicenta {
        private readonly int termenMs;
        private RezultatLicenta ultima;
        private bool oprita;
        private bool aVerificatOnline;
        private string motivOprire;

        // Fisierul rezervat (din contori.json) care se elibereaza daca
        // fisierul nu ajunge sa fie comprimat.
        private string folderRezervat;
        private bool rezervareProba;

        public PoartaLicenta(RezultatLicenta initiala, int termenMs) {
            ultima = initiala;
            this.termenMs = termenMs;
        }

        public RezultatLicenta Ultima { get { return ultima; } }
        public bool AVerificatOnline { get { return aVerificatOnline; } }

        // De ce s-a oprit aplicatia; null daca n-a fost cazul.
        public string MotivOprire { get { return motivOprire; } }

        // True daca fisierul poate fi prelucrat. anuntaVerificarea se cheama
        // o singura data, doar daca e nevoie de server (interfata arata
        // „Se verifică licența…” fara sa astepte in gol).
        public bool Permite(Action anuntaVerificarea) {
            if (oprita) {
                return false;
            }
            // The state is first re-evaluated locally. The server is contacted only when that
            // result is refused with Limita, so most files need no network call.
            var rez = Licenta.Reevalueaza(ultima);
            var r = Rezerva(rez);
            if (r == Rezervare.Limita) {
                aVerificatOnline = true;
                if (anuntaVerificarea != null) {
                    anuntaVerificarea();
                }
                // A forced check can renew the limits. Reserving again against the new result
                // gives Ok, Limita or Eroare for that result.
                rez = Licenta.Verifica(ModVerificare.Fortata, termenMs);
                r = Rezerva(rez);
            }
            // This is stored even when the file is refused, so Ultima always reports the latest
            // license state.
            ultima = rez;
            if (r == Rezervare.Ok) {
                return true;
            }
            // Once stopped, every later call returns false without re-evaluating. A Limita stop
            // leaves MotivOprire null.
            oprita = true;
            if (r == Rezervare.Eroare) {
                motivOprire = "contorul local (contori.json) nu a putut fi salvat (verificați dreptul de scriere în folderul licenței)";
            }
            return false;
        }

        private Rezervare Rezerva(RezultatLicenta l) {
            if (!l.PermiteComprimarea) {
                return Rezervare.Limita;
            }
            bool proba = l.Stare == StareLicenta.Proba;
            string folder = Licenta.Folder(l.Tip == "portabil");
            // A trial reserves against a limit of 10 files; every other state reserves against 20.
            Rezervare r = Contori.Rezerva(folder, proba, proba ? 10 : 20);
            // The reservation is remembered only on success, so DupaFisier never returns a
            // reservation that was not made.
            if (r == Rezervare.Ok) {
                folderRezervat = folder;
                rezervareProba = proba;
            }
            return r;
        }

        // Apelat dupa fiecare fisier: daca nu s-a comprimat, rezervarea
        // facuta pentru el se elibereaza.
        public void DupaFisier(bool comprimat) {
            if (folderRezervat != null && !comprimat) {
                Contori.Elibereaza(folderRezervat, rezervareProba);
            }
            // This is cleared after every file, so each reservation is returned at most once.
            folderRezervat = null;
        }
    }
}
