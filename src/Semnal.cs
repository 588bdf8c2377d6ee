/*
 * Sends a signed JSON signal to a server for install, start and uninstall events and reads back
 * version information. Trimite builds the payload from a per-install GUID, hashed machine
 * identifiers, a Windows description and counters kept in config.json, signs it with HMAC-SHA256
 * and posts it through PosteazaHttp on a worker thread with a bounded wait. Every config.json
 * access goes through CuConfig, which holds a cross-process named mutex around read, change and
 * write. Counters are subtracted only after the server answers with "ok": true, so a failed send
 * keeps them for the next attempt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ComprimaPDF {
    // Răspunsul serverului la semnal: ultima versiune, adresa de descărcare, note și
    // versiunea minimă suportată
    internal sealed class RaspunsSemnal {
        /// <summary>
        /// Filled by Trimite from the matching response keys through Text; each stays null when its
        /// key is missing or null.
        /// </summary>
        public string UltimaVersiune;
        public string UrlDescarcare;
        public string Note;
        public string VersiuneMinima;

        // Adresa de descărcare numai dacă trece verificarea domeniilor permise
        public string UrlPermis {
            // Recomputed on every read; null when the address is missing or fails any check in
            // UrlDescarcarePermis, so a caller can offer a download only for a non-null value.
            get { return Semnal.UrlDescarcarePermis(UrlDescarcare); }
        }

        public bool VersiuneNoua {
            // True only when both strings parse and the server version is strictly greater; for
            // example "1.4.0" against a running "1.3.9" gives true, while an unparsable value
            // makes Compara return 0 and gives false.
            get { return Compara(UltimaVersiune, Program.Versiune) > 0; }
        }

        public bool Nesuportata {
            // With VersiuneMinima null or unparsable, Compara returns 0, so the running version
            // never counts as unsupported.
            get { return Compara(Program.Versiune, VersiuneMinima) < 0; }
        }

        /// <summary>
        /// Version.TryParse needs two to four numeric parts, so "1.2" parses but "1.2-beta" does
        /// not; CompareTo treats a missing part as lower than zero, so "1.2" compares less than
        /// "1.2.0".
        /// </summary>
        private static int Compara(string a, string b) {
            Version va, vb;
            if (!Version.TryParse(a ?? "", out va) || !Version.TryParse(b ?? "", out vb))
                return 0; // un număr de versiune lipsă sau defect nu schimbă nimic
            return va.CompareTo(vb);
        }
    }

    /// <summary>
    /// Result of one POST. Cod 0 with Corp null means no usable answer: an exception, a timeout or
    /// an oversized body. TermenDepasit marks a worker that did not finish in time; PreaMare marks
    /// a body longer than MaxRaspuns characters.
    /// </summary>
    internal sealed class RaspunsHttp {
        public int Cod;
        public string Corp;
        public bool TermenDepasit;
        public bool PreaMare;
    }

    internal static class Semnal {

        public const string Domeniu = "pdf.galsano.ro";
        public const string AdresaImplicita = "https://" + Domeniu + "/api/semnal.php";
        public const int TermenSemnalMs = 5000;
        /// <summary>
        /// Also the wait limit for the config mutex in CuConfig, so a config access waits at most
        /// 3000 ms for another process.
        /// </summary>
        public const int TermenDezinstalareMs = 3000;
        public const int MargineTermenMs = 300;     // firul de cerere se așteaptă puțin peste
                                                    // termenul propriu
        public const int MaxRaspuns = 64 * 1024;

        // Cheia HMAC comună cu serverul
        private const string CheieHmac = "REPLACE_WITH_HMAC_KEY";

        // Domeniile acceptate pentru butonul de descărcare — singura adresă primită din
        // răspunsul serverului. Se acceptă doar https, fără utilizator, fără port explicit
        // și fără backslash în adresă
        public static readonly string[] DomeniiDescarcare = {
            "pdf.galsano.ro", "galsano.ro", "www.galsano.ro",
            "qualavo.ro", "www.qualavo.ro"
        };

        /// <summary>
        /// Parses the trimmed address with Uri to require https, no user info and the default port,
        /// then checks the raw text again because Uri parsing normalises some forms, and finally
        /// matches the host against DomeniiDescarcare ignoring case. Returns the normalised
        /// AbsoluteUri, not the input string.
        /// </summary>
        public static string UrlDescarcarePermis(string url) {
            System.Uri u;
            if (string.IsNullOrEmpty(url)
                    || !System.Uri.TryCreate(url.Trim(), System.UriKind.Absolute, out u)
                    || u.Scheme != System.Uri.UriSchemeHttps || !string.IsNullOrEmpty(u.UserInfo)
                    || !u.IsDefaultPort)
                return null;
            string brut = url.Trim();
            // Uri parsing turns backslashes into slashes, so a backslash can only be caught in the
            // raw text.
            if (brut.IndexOf('\\') >= 0)
                return null;
            int s = brut.IndexOf("://", StringComparison.Ordinal);
            if (s < 0)
                return null;
            string dupa = brut.Substring(s + 3);
            int taiat = dupa.IndexOfAny(new char[] { '/', '?', '#' });
            string gazda = taiat >= 0 ? dupa.Substring(0, taiat) : dupa;
            // An explicit ":443" passes IsDefaultPort for https but still shows a ':' here, so any
            // written port is rejected, as is any '@' that slipped past UserInfo.
            if (gazda.IndexOf(':') >= 0 || gazda.IndexOf('@') >= 0)
                return null;
            // IdnHost is the ASCII (punycode) form, so a host written with non-ASCII look-alike
            // letters does not equal an allowed entry.
            string nume = u.IdnHost;
            bool permis = false;
            foreach (string d in DomeniiDescarcare)
                if (string.Equals(nume, d, StringComparison.OrdinalIgnoreCase))
                    permis = true;
            return permis ? u.AbsoluteUri : null;
        }

        public static bool Dezactivat {
            get {
                // Read on every call; only the exact value "1" disables sending, so "true" or
                // "yes" do not.
                return Environment.GetEnvironmentVariable("CPDF_FARA_SEMNAL") == "1";
            }
        }

        public static string Adresa() {
            // Adresă alternativă doar pe http local (localhost sau 127.0.0.1)
            string c = Environment.GetEnvironmentVariable("CPDF_URL_SEMNAL");
            Uri u;
            if (!string.IsNullOrEmpty(c) && Uri.TryCreate(c, UriKind.Absolute, out u)
                    && u.Scheme == Uri.UriSchemeHttp
                    && (u.Host == "localhost" || u.Host == "127.0.0.1"))
                return u.AbsoluteUri;
            return AdresaImplicita;
        }

        public static string FolderSetari() {
            // Variabila de mediu APPDATA are prioritate; altfel folderul special al sistemului
            string app = Environment.GetEnvironmentVariable("APPDATA");
            if (string.IsNullOrEmpty(app))
                app = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(app, "ComprimaPDF");
        }

        private static string CaleConfig {
            get { return Path.Combine(FolderSetari(), "config.json"); }
        }

        /// <summary>
        /// Returns an empty dictionary when the file is missing, holds JSON null, or reading throws
        /// one of the four listed exception types, which cover I/O failures and
        /// JavaScriptSerializer parse errors; any other exception is rethrown to the caller.
        /// </summary>
        private static Dictionary<string, object> CitesteConfig() {
            try {
                if (File.Exists(CaleConfig)) {
                    Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                        File.ReadAllText(CaleConfig, Encoding.UTF8));
                    if (d != null)
                        return d;
                }
            } catch (Exception e) {
                // JSON corupt sau fișier inaccesibil: se pornește de la o config goală
                if (e is IOException || e is UnauthorizedAccessException
                        || e is ArgumentException || e is InvalidOperationException)
                    return new Dictionary<string, object>();
                throw;
            }
            return new Dictionary<string, object>();
        }

        private static void ScrieConfig(Dictionary<string, object> d) {
            // The whole dictionary is serialised again; numbers read back from JSON arrive as int,
            // long or decimal, which is why Numar converts them instead of casting.
            Licenta.ScrieAtomic(FolderSetari(), "config.json", new JavaScriptSerializer().Serialize(d));
        }

        /// <summary>
        /// Wraps every read-change-write of config.json so another process cannot interleave its
        /// own write between this read and write. An AbandonedMutexException still hands ownership
        /// to this thread, so deținut is set and the mutex is released.
        /// </summary>
        private static T CuConfig<T>(Func<Dictionary<string, object>, T> f) {
            // Citirea, modificarea și scrierea config.json trec sub același mutex între procese
            using (Mutex m = new Mutex(false, "Local\\ComprimaPDF-config")) {
                bool deținut = false;
                try {
                    try { deținut = m.WaitOne(TermenDezinstalareMs); }
                    catch (AbandonedMutexException) { deținut = true; }
                    return f(CitesteConfig());
                } finally {
                    if (deținut)
                        m.ReleaseMutex(); // doar dacă mutexul a fost obținut
                }
            }
        }

        /// <summary>
        /// Returns null for a missing key, a null value or an I/O or access failure; non-string
        /// values are converted with the invariant culture, so JSON true becomes "True".
        /// </summary>
        internal static string CitesteSetare(string cheie) {
            try {
                return CuConfig(d => {
                    object v;
                    return d.TryGetValue(cheie, out v) && v != null
                        ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)
                        : null;
                });
            } catch (IOException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            }
        }

        /// <summary>
        /// A null value removes the key. All changes are applied in one locked read-change-write,
        /// so keys written meanwhile by another process are not lost.
        /// </summary>
        internal static void ScrieSetari(IDictionary<string, string> valori) {
            try {
                CuConfig(d => {
                    foreach (KeyValuePair<string, string> p in valori) {
                        if (p.Value == null)
                            d.Remove(p.Key);
                        else
                            d[p.Key] = p.Value;
                    }
                    ScrieConfig(d);
                    return true;
                });
            } catch (IOException) {
                // O setare nescrisă e incomodă, nu gravă
            } catch (UnauthorizedAccessException) {
            }
        }

        /// <summary>
        /// Negative values are clamped to 0, so a stored -5 reads as 0; a decimal such as 3.7 is
        /// rounded by Convert.ToInt64 to 4.
        /// </summary>
        private static long Numar(Dictionary<string, object> d, string cheie) {
            object v;
            if (!d.TryGetValue(cheie, out v) || v == null)
                return 0;
            try {
                return Math.Max(0, Convert.ToInt64(v));
            // Valorile nenumerice sau prea mari contează drept 0
            } catch (FormatException) {
                return 0;
            } catch (InvalidCastException) {
                return 0;
            } catch (OverflowException) {
                return 0;
            }
        }

        // Dezinstalarea citește doar GUID-ul existent, nu-l creează
        public static string InstalareExistenta() {
            // Unlike Instalare, this never writes the file; exceptions from CuConfig are not
            // caught here and reach Trimite.
            return CuConfig(d => {
                object v;
                Guid g;
                return d.TryGetValue("instalare", out v) && v != null
                       && Guid.TryParse(v.ToString(), out g) ? g.ToString() : null;
            });
        }

        public static bool InstalareSemnalata() {
            try {
                return CuConfig(d => {
                    object v;
                    // Only a JSON boolean true counts; the string "true" or the number 1 read as
                    // false.
                    return d.TryGetValue("instalare_semnalata", out v) && v is bool && (bool)v;
                });
            } catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        // Semnalul de instalare pleacă o singură dată, înaintea semnalului de pornire
        public static RaspunsSemnal TrimitePornire(string versiuneGs, int timeoutMs) {
            if (Dezactivat)
                return null;
            // The install result is ignored; if it fails, instalare_semnalata stays false and the
            // install event is sent again at the next start.
            if (!InstalareSemnalata())
                Trimite("instalare", versiuneGs, timeoutMs);
            return Trimite("pornire", versiuneGs, timeoutMs);
        }

        // Reîncercarea manuală din fereastra de actualizări nu trimite contoarele
        public static RaspunsSemnal TrimiteReincercarePornire(string versiuneGs, int timeoutMs) {
            // Passes cuContoare false, so the payload carries 0 files and 0 bytes and the stored
            // counters are not reduced afterwards.
            return Trimite("pornire", versiuneGs, timeoutMs, false);
        }

        /// <summary>
        /// Creates and saves a new GUID when the key is missing or its value does not parse; the
        /// result is the lowercase hyphenated form from Guid.ToString().
        /// </summary>
        public static string Instalare() {
            return CuConfig(d => {
                object v;
                Guid g;
                if (d.TryGetValue("instalare", out v) && v != null && Guid.TryParse(v.ToString(), out g))
                    return g.ToString();
                d["instalare"] = Guid.NewGuid().ToString();
                ScrieConfig(d);
                return (string)d["instalare"];
            });
        }

        // Fișierele și octeții economisiți se adună până la următorul semnal reușit
        public static void AdaugaContoare(int fisiere, long octeti) {
            // Negative parts are clamped separately; for example (3, -100) adds 3 files and 0
            // bytes.
            if (fisiere <= 0 && octeti <= 0)
                return;
            try {
                CuConfig(d => {
                    d["fisiere_nesemnalate"] = Numar(d, "fisiere_nesemnalate") + Math.Max(0, fisiere);
                    d["octeti_nesemnalati"] = Numar(d, "octeti_nesemnalati") + Math.Max(0, octeti);
                    ScrieConfig(d);
                    return true;
                });
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }

        private static string MachineGuid() {
            try {
                // The 64-bit registry view makes a 32-bit process read the real key instead of a
                // redirected one.
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey c = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                    string g = c == null ? null : c.GetValue("MachineGuid") as string;
                    return string.IsNullOrEmpty(g) ? null : g;
                }
            } catch (System.Security.SecurityException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            } catch (IOException) {
                return null;
            }
        }

        private static string Sha256Hex(string text) {
            using (SHA256 s = SHA256.Create())
                return Hex(s.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        // SHA-256 peste „ComprimaPDF|{MachineGuid}"; „" dacă MachineGuid nu se poate citi
        public static string Calculator() {
            string g = MachineGuid();
            // The empty string is still sent as "calculator" when MachineGuid cannot be read.
            return g != null ? Sha256Hex("ComprimaPDF|" + g) : "";
        }

        private static string GuidNormalizat(string s) {
            Guid g;
            // Accepts braces and any case, rejects the all-zero GUID, and returns the lowercase
            // hyphenated form, so registry and config values compare equal as text.
            return s != null && Guid.TryParse(s.Trim(), out g) && g != Guid.Empty
                ? g.ToString() : null;
        }

        // Valoare din HKLM\SOFTWARE\ComprimaPDF; doar citire
        internal static string ValoareRegistruApp(string nume) {
            try {
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey c = k.OpenSubKey(@"SOFTWARE\ComprimaPDF"))
                    return c == null ? null : c.GetValue(nume) as string;
            } catch (System.Security.SecurityException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            } catch (IOException) {
                return null;
            }
        }

        private static string IdInstalareRegistru() {
            return GuidNormalizat(ValoareRegistruApp("IdInstalare"));
        }

        // Instalat: GUID-ul din registru. Portabil: GUID-ul din config.json, creat la nevoie
        public static string IdInstalare(bool creeaza, out bool portabil) {
            // A GUID in the registry always wins; portabil is true only when none is found there.
            string guid = IdInstalareRegistru();
            portabil = guid == null;
            if (guid != null) {
                // O config rămasă de la o copie portabilă se marchează drept instalată
                try {
                    CuConfig(d => {
                        object tv;
                        // Rewrites only when tip_instalare exists with another value; a config
                        // without the key is left unchanged.
                        if (d.TryGetValue("tip_instalare", out tv) && Convert.ToString(tv) != "instalat") {
                            d["tip_instalare"] = "instalat";
                            ScrieConfig(d);
                        }
                        return true;
                    });
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
                return guid;
            }
            return CuConfig(d => {
                object v, tv;
                string g = d.TryGetValue("id_instalare", out v) && v != null
                    ? GuidNormalizat(v.ToString()) : null;
                bool modificat = false;
                if (g == null) {
                    // With creeaza false nothing is created or written, which is how uninstall
                    // avoids creating an ID.
                    if (!creeaza)
                        return null;
                    g = Guid.NewGuid().ToString();
                    d["id_instalare"] = g;
                    modificat = true;
                }
                // The file is written only when the ID was created or the type mark changed, so
                // repeated calls do not rewrite it.
                if (!d.TryGetValue("tip_instalare", out tv) || Convert.ToString(tv) != "portabil") {
                    d["tip_instalare"] = "portabil";
                    modificat = true;
                }
                if (modificat)
                    ScrieConfig(d);
                return g;
            });
        }

        // SHA-256 peste „ComprimaPDF|instalare|{id}|{MachineGuid}"; „" dacă nu se poate calcula
        public static string HashInstalare(bool creeaza, out bool portabil) {
            // portabil stays false when MachineGuid is missing, because IdInstalare is then never
            // called.
            portabil = false;
            string g = MachineGuid();
            if (g == null)
                return "";
            string id = IdInstalare(creeaza, out portabil);
            // A SHA-256 hex digest is 64 characters; Trimite uses that length to tell a real hash
            // from the empty string.
            return id != null ? Sha256Hex("ComprimaPDF|instalare|" + id + "|" + g) : "";
        }

        // Primele 12 caractere hex ale hash-ului instalării — cod afișabil
        public static string CodInstalare() {
            try {
                bool portabil;
                string h = HashInstalare(true, out portabil);
                // Twelve hex characters carry 48 bits of the hash; an empty hash yields null.
                return h.Length >= 12 ? h.Substring(0, 12) : null;
            } catch (IOException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            }
        }

        // HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion: ProductName + DisplayVersion +
        // build — numai informativ pe server
        public static string Windows() {
            try {
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey c = k.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")) {
                    if (c == null)
                        return "Windows";
                    string produs = c.GetValue("ProductName") as string ?? "Windows";
                    string versiune = c.GetValue("DisplayVersion") as string;
                    string build = c.GetValue("CurrentBuild") as string;
                    // Pe Windows 11 registrul păstrează ProductName „Windows 10";
                    // build-ul 22000 sau mai mare deosebește versiunea
                    int b;
                    // For example ProductName "Windows 10 Pro" with build 22631 becomes "Windows
                    // 11 Pro"; Substring(10) keeps whatever follows "Windows 10".
                    if (int.TryParse(build, out b) && b >= 22000 && produs.StartsWith("Windows 10", StringComparison.Ordinal))
                        produs = "Windows 11" + produs.Substring(10);
                    // Result shape, for example "Windows 11 Pro 23H2, build 22631"; the missing
                    // parts are left out.
                    string r = produs;
                    if (!string.IsNullOrEmpty(versiune))
                        r += " " + versiune;
                    if (!string.IsNullOrEmpty(build))
                        r += ", build " + build;
                    return r;
                }
            } catch (System.Security.SecurityException) {
                return "Windows";
            } catch (UnauthorizedAccessException) {
                return "Windows";
            } catch (IOException) {
                return "Windows";
            }
        }

        // CurrentBuild, pentru alegerea protocoalelor TLS
        private static int BuildWindows() {
            try {
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey c = k.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")) {
                    int b;
                    // Returns 0 when the key or value cannot be read, which leaves only TLS 1.2
                    // enabled in PosteazaHttp.
                    return c != null && int.TryParse(c.GetValue("CurrentBuild") as string, out b) ? b : 0;
                }
            } catch (System.Security.SecurityException) {
                return 0;
            } catch (UnauthorizedAccessException) {
                return 0;
            } catch (IOException) {
                return 0;
            }
        }

        /// <summary>
        /// Lowercase hex, two characters per byte, so a 32-byte SHA-256 output becomes 64
        /// characters.
        /// </summary>
        private static string Hex(byte[] b) {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b)
                sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Signs the exact body bytes that are posted; the receiver must hash the same bytes, so
        /// the body must not be serialised again after signing.
        /// </summary>
        public static string Hmac(byte[] corp) {
            using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(CheieHmac)))
                return Hex(h.ComputeHash(corp));
        }

        public static RaspunsSemnal Trimite(string eveniment, string versiuneGs, int timeoutMs) {
            return Trimite(eveniment, versiuneGs, timeoutMs, true);
        }

        private static RaspunsSemnal Trimite(string eveniment, string versiuneGs, int timeoutMs,
                                             bool cuContoare) {
            if (Dezactivat)
                return null;
            try {
                // Dezinstalarea nu creează GUID-ul instalării
                string instalare = eveniment == "dezinstalare" ? InstalareExistenta() : Instalare();
                if (instalare == null)
                    return null;
                long fisiere = 0, octeti = 0;
                // The counters are read as a snapshot under the mutex; the same values are sent
                // and later subtracted.
                if (cuContoare)
                    CuConfig(d => {
                        fisiere = Numar(d, "fisiere_nesemnalate");
                        octeti = Numar(d, "octeti_nesemnalati");
                        return true;
                    });
                bool portabil;
                // Uninstall passes false, so it never creates an installation ID just to compute
                // the hash.
                string hash = HashInstalare(eveniment != "dezinstalare", out portabil);
                Dictionary<string, object> payload = new Dictionary<string, object>();
                payload["instalare"] = instalare;
                payload["calculator"] = Calculator();
                // Cheia lipsește dacă hash-ul nu se poate calcula
                if (hash.Length == 64)
                    payload["hash_instalare"] = hash;
                payload["nume_calculator"] = Environment.MachineName;
                payload["windows"] = Windows();
                payload["versiune_aplicatie"] = Program.Versiune;
                payload["versiune_gs"] = versiuneGs ?? "";
                payload["eveniment"] = eveniment;
                payload["fisiere"] = fisiere;
                payload["octeti_economisiti"] = octeti;
                // The HMAC header in PosteazaHttp is computed over these exact bytes.
                byte[] corp = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
                string raspuns = Posteaza(Adresa(), corp, timeoutMs);
                if (raspuns == null)
                    return null; // HTTP ne-200 sau termen depășit: contoarele rămân pentru data viitoare
                Dictionary<string, object> dat = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(raspuns);
                object o;
                // Success needs a JSON boolean true under "ok"; "ok": 1 or "ok": "true" count as
                // failure and keep the counters.
                if (dat == null || !dat.TryGetValue("ok", out o) || !(o is bool) || !((bool)o))
                    return null;
                // Se scade doar ce s-a trimis: între timp se pot fi adunat alte fișiere
                if (cuContoare || eveniment == "instalare")
                    CuConfig(d => {
                        // Example: 5 files were sent, 2 more were added meanwhile, so the stored 7
                        // becomes 2. The clamp keeps the value at 0 if the file was reset in the
                        // meantime.
                        d["fisiere_nesemnalate"] = Math.Max(0, Numar(d, "fisiere_nesemnalate") - fisiere);
                        d["octeti_nesemnalati"] = Math.Max(0, Numar(d, "octeti_nesemnalati") - octeti);
                        if (eveniment == "instalare")
                            d["instalare_semnalata"] = true;
                        ScrieConfig(d);
                        return true;
                    });
                RaspunsSemnal rs = new RaspunsSemnal();
                rs.UltimaVersiune = Text(dat, "ultima_versiune");
                rs.UrlDescarcare = Text(dat, "url_descarcare");
                rs.Note = Text(dat, "note");
                rs.VersiuneMinima = Text(dat, "versiune_minima");
                return rs;
            } catch (Exception e) {
                // These two are rethrown; every other failure, including mutex, config and JSON
                // errors, ends as null.
                if (e is OutOfMemoryException || e is StackOverflowException)
                    throw;
                return null; // orice eroare de rețea, config sau JSON: semnalul se pierde
            }
        }

        private static string Text(Dictionary<string, object> d, string cheie) {
            object v;
            // Non-string values such as numbers are turned into text with the current culture.
            return d.TryGetValue(cheie, out v) && v != null ? Convert.ToString(v) : null;
        }

        private static string Posteaza(string adresa, byte[] corp, int timeoutMs) {
            RaspunsHttp r = PosteazaHttp(adresa, corp, timeoutMs);
            // Any code but 200 gives null; redirects count too, because PosteazaHttp turns off
            // automatic redirects.
            return r.Cod == 200 ? r.Corp : null;
        }

        // Cererea rulează pe un fir separat, așteptat cel mult termen + margine; o cerere
        // agățată se anulează apoi pe un alt fir de fundal
        internal static RaspunsHttp PosteazaHttp(string adresa, byte[] corp, int termenMs) {
            RaspunsHttp rezultat = null;
            HttpWebRequest[] cerere = new HttpWebRequest[1];
            Thread fir = new Thread(delegate() {
                try {
                    // ServicePointManager.SecurityProtocol is process-wide, so this choice also
                    // applies to every later HttpWebRequest in the process.
                    SecurityProtocolType protocolSemnal = SecurityProtocolType.Tls12;
                    if (BuildWindows() >= 22000)
                        protocolSemnal |= (SecurityProtocolType)0x3000; // Tls13
                    ServicePointManager.SecurityProtocol = protocolSemnal;
                    HttpWebRequest agatata = (HttpWebRequest)WebRequest.Create(adresa);
                    // Publishing the request under the lock lets the timeout path read it from the
                    // calling thread.
                    lock (cerere) {
                        cerere[0] = agatata;
                    }
                    agatata.Method = "POST";
                    agatata.ContentType = "application/json";
                    agatata.UserAgent = "ComprimaPDF/" + Program.Versiune;
                    agatata.Accept = "application/json";
                    agatata.Headers["X-CPDF-Semnatura"] = Hmac(corp);
                    // Timeout limits GetResponse and GetRequestStream; ReadWriteTimeout limits
                    // each read or write on the streams.
                    agatata.Timeout = termenMs;          // connect
                    agatata.ReadWriteTimeout = termenMs; // stream
                    agatata.AllowAutoRedirect = false;
                    agatata.ContentLength = corp.Length;
                    // A failure while writing the body goes to the outer catch and leaves rezultat
                    // null.
                    using (Stream s = agatata.GetRequestStream())
                        s.Write(corp, 0, corp.Length);
                    HttpWebResponse resp;
                    try {
                        resp = (HttpWebResponse)agatata.GetResponse();
                    } catch (WebException e) {
                        // For example a 404 with a body is read normally and reported as Cod 404,
                        // so callers of PosteazaHttp can tell it apart from a lost connection.
                        resp = e.Response as HttpWebResponse; // răspunsurile ne-200 au și ele corp și cod
                        if (resp == null)
                            throw;
                    }
                    using (resp)
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                        // Se citesc cel mult MaxRaspuns + 1 caractere: mai mult înseamnă răspuns prea mare
                        char[] tampon = new char[MaxRaspuns + 1];
                        int stinse = 0, cititi;
                        // Read may return fewer characters than asked, so the loop runs until the
                        // buffer is full or the stream ends; a body of 65537 characters fills the
                        // buffer and is marked PreaMare with Cod left at 0.
                        while (stinse < tampon.Length && (cititi = sr.Read(tampon, stinse, tampon.Length - stinse)) > 0)
                            stinse += cititi;
                        RaspunsHttp r = new RaspunsHttp();
                        if (stinse > MaxRaspuns)
                            r.PreaMare = true;
                        else {
                            r.Cod = (int)resp.StatusCode;
                            r.Corp = new string(tampon, 0, stinse);
                        }
                        rezultat = r;
                    }
                } catch (Exception) {
                    // nicio excepție nu iese din fir
                }
            });
            fir.IsBackground = true; // un fir agățat nu ține procesul deschis
            fir.Name = "ComprimaPDF-cerere";
            fir.Start();
            // With a 5000 ms limit the caller waits at most 5300 ms; a finished worker that caught
            // an exception leaves rezultat null, which becomes an empty RaspunsHttp with Cod 0.
            if (fir.Join(termenMs + MargineTermenMs))
                return rezultat ?? new RaspunsHttp();
            HttpWebRequest ag;
            lock (cerere) {
                ag = cerere[0];
            }
            // ag is still null when the worker has not yet created the request, and then nothing
            // is aborted.
            if (ag != null) {
                // Abort() pe un fir de fundal: apelantul nu așteaptă o rezolvare DNS blocată
                ThreadStart ofiline = delegate() {
                    try {
                        ag.Abort();
                    } catch (Exception) {
                    }
                };
                new Thread(ofiline) { IsBackground = true }.Start();
            }
            // The worker may keep running; whatever it assigns to rezultat later is no longer
            // read.
            return new RaspunsHttp { TermenDepasit = true };
        }
    }
}
