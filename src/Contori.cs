using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ComprimaPDF {
    // Contoarele locale din contori.json, din folderul licenței: proba (10 PDF) și fișierele de la
    // ultima verificare (20). Citirea, modificarea și scrierea se fac sub un mutex global,
    // ca mai multe instanțe să nu piardă aceeași atingere.
    internal static class Contori {
        public const string NumeFisier = "contori.json";
        private const string CheieProba = "proba";
        private const string CheieFisiere = "fisiere_de_la_verificare";

        // Stările primite de la server și hash-ul lor.
        // Fișierele rămase din versiunile vechi au doar proba și fisiere_de_la_verificare.
        private const string CheieFaraProba = "fara_proba";
        private const string CheieStare = "stare_server";
        private const string CheieHashStare = "hash_stare";

        internal struct Valori {
            public int Proba;
            public int Fisiere;
            public bool FaraProba;
            public string StareServer;
            public string HashStare;
        }

        /// <summary>
        /// This is the fallback for any unreadable or suspicious file: both counters sit at their
        /// limits and the trial is off. Rezerva then reports Limita instead of granting files.
        /// </summary>
        private static Valori Atinse() {
            return new Valori { Proba = 10, Fisiere = 20, FaraProba = true };
        }

        public static Valori Citeste(string folder) {
            string cale = Path.Combine(folder, NumeFisier);
            // An IOException is retried for up to four attempts, 60 ms apart, so there are at most
            // three sleeps of about 180 ms in total before giving up with Atinse.
            for (int i = 1; ; i++) {
                try {
                    var r = new Valori();
                    // A missing file means all counters are zero and the trial is still available.
                    if (!File.Exists(cale)) {
                        return r;
                    }
                    // A file larger than 4096 bytes is never parsed.
                    if (new FileInfo(cale).Length > 4096L) {
                        return Atinse();                  // bloat local: se tratează ca limită atinsă
                    }
                    var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(cale, Encoding.UTF8));
                    // A missing key reads as 0 because Numar returns true for it. A wrong type or
                    // a negative number turns the whole file into Atinse.
                    if (d == null || !Numar(d, CheieProba, out r.Proba) || !Numar(d, CheieFisiere, out r.Fisiere)) {
                        return Atinse();
                    }
                    object o;
                    if (d.TryGetValue(CheieFaraProba, out o) && o != null) {
                        if (!(o is bool)) {
                            return Atinse();                 // fara_proba de alt tip: nu se ignoră în tăcere
                        }
                        r.FaraProba = (bool)o;
                    }
                    if (d.TryGetValue(CheieStare, out o)) {
                        // A value that is not a string is stored as null, so it is dropped on the
                        // next write.
                        r.StareServer = o as string;
                    }
                    if (d.TryGetValue(CheieHashStare, out o)) {
                        r.HashStare = o as string;
                    }
                    return r;
                } catch (IOException) {
                    if (i >= 4) {
                        return Atinse();
                    }
                    Thread.Sleep(60);                         // în mijlocul rescrierii atomice
                } catch (UnauthorizedAccessException) {
                    return Atinse();
                } catch (ArgumentException) {
                    return Atinse();
                } catch (InvalidOperationException) {
                    return Atinse();
                }
            }
        }

        // Număr JSON (int sau long) în limite rezonabile; true dacă lipsește sau e valid.
        private static bool Numar(Dictionary<string, object> d, string cheie, out int valoare) {
            valoare = 0;
            object o;
            if (!d.TryGetValue(cheie, out o)) {
                return true;
            }
            if (!(o is int || o is long)) {
                return false;
            }
            long l = Convert.ToInt64(o, CultureInfo.InvariantCulture);
            if (l < 0) {
                return false;
            }
            // The value is clamped at 1,000,000 so the cast to int cannot overflow. For example,
            // 5000000 reads as 1000000, which is still at or above both limits.
            valoare = l > 1000000 ? 1000000 : (int)l;
            return true;
        }

        // Rezervă un fișier din limita probei sau a verificării; Limita dacă
        // limita e deja atinsă (atunci nu se scrie nimic).
        public static Rezervare Rezerva(string folder, bool proba, int limita) {
            bool atinsa = false;
            int rez = Modifica(folder, (ref Valori v) => {
                int atins = proba ? v.Proba : v.Fisiere;
                // Once FaraProba is set, a trial reservation is refused whatever the count.
                if (atins >= limita || (proba && v.FaraProba)) {
                    atinsa = true;
                    return false;
                }
                if (proba) {
                    v.Proba = v.Proba + 1;
                } else {
                    v.Fisiere = v.Fisiere + 1;
                }
                return true;
            });
            // This is checked before rez, because a refusing callback also makes Modifica return
            // 0.
            if (atinsa) {
                return Rezervare.Limita;
            }
            // Reaching this point means the write failed (-1), so the reservation was not
            // recorded.
            if (rez <= 0) {
                return Rezervare.Eroare;
            }
            return Rezervare.Ok;
        }

        // Restituie rezervarea unui fișier care nu a fost comprimat.
        public static void Elibereaza(string folder, bool proba) {
            // A counter never goes below zero. At zero, nothing is written. The result is ignored
            // because a failed return only leaves the count higher.
            Modifica(folder, (ref Valori v) => {
                if (proba && v.Proba > 0) {
                    v.Proba = v.Proba - 1;
                } else if (!proba && v.Fisiere > 0) {
                    v.Fisiere = v.Fisiere - 1;
                } else {
                    return false;
                }
                return true;
            });
        }

        // Salvează starea primită de la server și hash-ul ei; opțional
        // marchează proba ca indisponibilă.
        public static bool MarcheazaStare(string folder, string stare, string hash, bool faraProba) {
            return Modifica(folder, (ref Valori v) => {
                v.StareServer = stare;
                v.HashStare = hash;
                if (faraProba) {
                    v.FaraProba = true;
                }
                return true;
            }) > 0;
        }

        // După activare: contorul de fișiere se golește, proba nu mai e
        // disponibilă, iar starea salvată se șterge.
        public static bool DupaActivare(string folder) {
            return Modifica(folder, (ref Valori v) => {
                // Proba is not reset here. FaraProba blocks the trial regardless of its count.
                v.Fisiere = 0;
                v.FaraProba = true;
                v.StareServer = null;
                v.HashStare = null;
                return true;
            }) > 0;
        }

        // Mutexul global al contoarelor, accesibil tuturor utilizatorilor; dacă
        // nu poate fi creat sau deschis, se folosește unul local sesiunii.
        private static Mutex MutexContori() {
            try {
                // The world SID gets Synchronize and Modify, so instances running under other
                // users can wait on and release the same global mutex.
                var sec = new MutexSecurity();
                sec.AddAccessRule(new MutexAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow));
                bool b;
                return new Mutex(false, @"Global\ComprimaPDF-contori", out b, sec);
            } catch (UnauthorizedAccessException) {
                try {
                    return Mutex.OpenExisting(
                        @"Global\ComprimaPDF-contori", MutexRights.Synchronize | MutexRights.Modify);
                } catch (UnauthorizedAccessException) {
                } catch (WaitHandleCannotBeOpenedException) {
                } catch (IOException) {
                }
            } catch (IOException) {
            }
            // The local fallback serializes only instances within the same session.
            return new Mutex(false, @"Local\ComprimaPDF-contori");
        }

        private delegate bool Schimbare(ref Valori v);

        // Atomic înseamnă doar că cititorul nu vede fișierul rescris pe jumătate; dacă
        // scrierea eșuează, se păstrează ultima valoare valabilă.
        private static int Modifica(string folder, Schimbare schimbare) {
            try {
                using (Mutex mutex = MutexContori()) {
                    // Abandoned: instanța anterioară a murit cu mutexul luat;
                    // mutexul trece la noi.
                    bool sus = false;
                    try {
                        sus = mutex.WaitOne(3000);
                    } catch (AbandonedMutexException) {
                        // An abandoned mutex is owned by the caller after the exception, so it
                        // must still be released in finally.
                        sus = true;
                    }
                    try {
                        // The read happens inside the lock, so another instance's change cannot
                        // slip between reading and writing.
                        Valori v = Citeste(folder);
                        if (!schimbare(ref v)) {
                            return 0;
                        }
                        var d = new Dictionary<string, object>();
                        d[CheieProba] = v.Proba;
                        d[CheieFisiere] = v.Fisiere;
                        // Keys that are false or null are left out. Read back, an absent key gives
                        // the same value, because Citeste treats it as false or null.
                        if (v.FaraProba) {
                            d[CheieFaraProba] = true;
                        }
                        if (v.StareServer != null) {
                            d[CheieStare] = v.StareServer;
                        }
                        if (v.HashStare != null) {
                            d[CheieHashStare] = v.HashStare;
                        }
                        Licenta.ScrieAtomic(folder, NumeFisier, new JavaScriptSerializer().Serialize(d));
                        return 1;
                    } finally {
                        if (sus) {
                            mutex.ReleaseMutex();
                        }
                    }
                }
            } catch (IOException) {
                return -1;
            } catch (UnauthorizedAccessException) {
                return -1;
            } catch (WaitHandleCannotBeOpenedException) {
                return -1;
            }
        }
    }
}
