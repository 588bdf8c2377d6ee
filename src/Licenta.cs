/*
 * Decides whether this installation may compress files. It reads a license from disk that the
 * server has signed, checks its RSA signature and fields, and combines it with the local counters
 * and the last server state recorded through Contori. Locala does the offline evaluation. Verifica
 * wraps it and can ask the activation server through Cere. Aplica then turns the reply into a
 * saved license or a recorded state and usually re-runs Locala, so the result matches what is now
 * on disk. All time comparisons use UTC from Acum, and local time appears only in displayed text.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace ComprimaPDF
{
    internal static class Licenta
    {
        public const string NumeFisier = "licenta.json";
        /// <summary>
        /// When fewer than this many days remain before ValabilPana, and no offline warning
        /// applies, EvalueazaOffline reports ActivaDeReinnoit.
        /// </summary>
        public const int ZileReinnoire = 30;
        /// <summary>
        /// Trial allowance for classic installs. Locala subtracts the Proba count read by Contori
        /// from it.
        /// </summary>
        public const int ProbaFisiere = 10;
        /// <summary>
        /// EvalueazaOffline forces an online check when strictly more than this many days have
        /// passed since VerificatLa.
        /// </summary>
        public const int ZileOffline = 7;
        /// <summary>
        /// Once the counted files reach this number, an online check is forced regardless of
        /// elapsed time.
        /// </summary>
        public const int FisiereOffline = 20;
        /// <summary>
        /// Either this warning threshold or FisiereAvertisment switches the state to
        /// VerificareCurand before the hard limits are reached.
        /// </summary>
        public const int ZileAvertisment = 5;
        public const int FisiereAvertisment = 15;
        /// <summary>
        /// VerificatLa may be up to this far ahead of the local clock before the clock is treated
        /// as being behind.
        /// </summary>
        public static readonly TimeSpan ToleranteCeas = TimeSpan.FromHours(24);
        public const int TermenCerereMs = 10000;
        public const int TermenActivareMs = 6000;
        public static readonly string AvertismentBuild = null;
        /// <summary>
        /// Quoted T and Z are literal characters, so only this exact shape parses in ParseazaData.
        /// </summary>
        private const string FormatData = "yyyy-MM-dd'T'HH:mm:ss'Z'";
        /// <summary>
        /// StergeTemporareVechi deletes leftover temporary files only when they are older than
        /// this. Younger ones are left in place.
        /// </summary>
        private static readonly TimeSpan VechimeTemporarRamas = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Legacy setting keys that StergeCheiVechi clears once the server has given a definite
        /// answer.
        /// </summary>
        private const string CheieVerificataVeche = "licenta_verificata";
        private const string CheieStareServerVeche = "activare_stare";
        private const string CheieHashServerVeche = "activare_hash";
        public const string MesajContorNesalvat = "contorul local (contori.json) nu a putut fi salvat (verificați dreptul de scriere în folderul licenței)";
        public const string MesajLicentaInvalidaDeLaServer = "Licența primită de la server nu e validă (cheia serverului nu corespunde aplicației)";
        public const string MesajLicentaFaraVerificare = "Licența primită de la server nu are data verificării (verificat_la): serverul trebuie actualizat";

        // Cheia publică RSA a serverului, ca XML .NET (RSAKeyValue) — nu e un secret.
        private static string CheiePublicaXml
        {
            get
            {
                // Parsed on every signature check by SemnaturaValida, which rejects it if the key
                // is under 2048 bits.
                return "<RSAKeyValue><Modulus>t/HzEZPkf+oJi9HFz3xiJs0nrI5lb8NZoImsOzLh3V8IuFEJmWGN" +
                       "IJU6Q0IV3Nm4WduESXXrK2YmrIhvzeIfpXbANQvosO3qGqT3edsLqnGmftqrbYWlIagDUD0fju+e3cSl2bMRc" +
                       "1K7j9Y7aRlst3R3rMt8AqmiYe378I00+j1qERMXf0BASGtqKgfLtwWoTy/jnCt4eC1eywe84IMUBopfNM7yG0" +
                       "YEg5whneMdty0AAwq64MlqiG4r3mljwqbnQdup1MCDVSL4hVTAWPMCy9+xqimdrrl8A9B3829MrrkK/UPk3Vu" +
                       "4z1xIz6Vjyx1/RdbViw7/2HfF58ZWmlKTBQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            }
        }

        /// <summary>
        /// Fields taken from the signed JSON payload by Decodeaza. VerificatLa is null when the
        /// payload has no verificat_la or has it set to null.
        /// </summary>
        private sealed class DateLicenta
        {
            public string Hash; public string Tip;
            public long Id; public long VersiuneMajora;
            public DateTime ValabilPana; public DateTime? VerificatLa;
        }

        /// <summary>
        /// Cere uses Inaccesibil for transport failures and unexpected replies, and Eroare for
        /// rejections that carry the application's own error text. Aplica sets ServerInaccesibil
        /// only on the Inaccesibil path and on an invalid license.
        /// </summary>
        private enum TipRaspuns { Activa, InAsteptare, Refuzata, Retrasa, Eroare, Inaccesibil }

        private sealed class RaspunsActivare
        {
            public TipRaspuns Tip;
            public string Date, Semnatura, Eroare;
            /// <summary>
            /// Date and Semnatura stay null here. Only the activa branch of Cere fills them
            /// afterwards.
            /// </summary>
            public static RaspunsActivare Cu(TipRaspuns tip, string eroare)
            { return new RaspunsActivare { Tip = tip, Eroare = eroare }; }
        }

        /// <summary>
        /// The single source of the current time for every expiry and offline comparison in this
        /// class.
        /// </summary>
        public static DateTime Acum()
        {
            return DateTime.UtcNow;
        }

        // Derivată din adresa semnalului: https://host/api/activare.php
        public static string Adresa()
        {
            // Relative Uri resolution replaces the last segment of the base path, so activare.php
            // ends up in the same folder as the base address.
            string baza = Semnal.Adresa();
            return new Uri(new Uri(baza), "activare.php").AbsoluteUri;
        }

        public static string Folder(bool portabil)
        {
            // Portable installs keep the license next to Semnal's settings. Otherwise ProgramData
            // is used, falling back to CommonApplicationData, so the license is shared by all
            // accounts on the machine.
            if (portabil) return Semnal.FolderSetari();
            string pd = Environment.GetEnvironmentVariable("ProgramData");
            if (String.IsNullOrEmpty(pd)) pd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(pd, "ComprimaPDF");
        }

        public static string DataLocala(DateTime utc)
        {
            // SpecifyKind is needed because ToLocalTime returns a value marked Local unchanged.
            // The invariant culture keeps the digits and separators fixed.
            DateTime u = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            return u.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        public static string DataOraLocala(DateTime utc)
        {
            DateTime u = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            return u.ToLocalTime().ToString("dd.MM.yyyy, HH:mm", CultureInfo.InvariantCulture);
        }

        private static bool ParseazaData(string s, out DateTime d)
        {
            // Strict: forma exactă yyyy-MM-ddTHH:mm:ssZ, cu luna, ziua și orele pe două cifre
            // (format invariant), indiferent de cultura din sistem.
            return DateTime.TryParseExact(s ?? "", FormatData, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d);
        }

        /// <summary>
        /// Returns null on any failure. The order is: base64 decode, size bounds, signature over
        /// the raw bytes, strict UTF-8 and JSON parsing, then the required fields. Unsigned content
        /// is therefore never parsed.
        /// </summary>
        private static DateLicenta Decodeaza(string dateB64, string semnaturaB64)
        {
            byte[] date, sem;
            try { date = Convert.FromBase64String(dateB64 ?? ""); sem = Convert.FromBase64String(semnaturaB64 ?? ""); }
            catch (FormatException) { return null; }
            // The upper bounds limit how much data reaches the RSA check. An empty field, such as
            // the "" from a corrupt file, is rejected here.
            if (date.Length == 0 || date.Length > 4096 || sem.Length == 0 || sem.Length > 1024) return null;
            if (!SemnaturaValida(date, sem)) return null;
            Dictionary<string, object> d;
            // The throwing UTF8Encoding raises DecoderFallbackException on invalid bytes. That
            // exception derives from ArgumentException, so the next catch handles it.
            try { d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    new UTF8Encoding(false, true).GetString(date)); }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
            if (d == null) return null;
            DateLicenta r = new DateLicenta();
            r.Hash = Text(d, "hash_instalare");
            r.Tip = Text(d, "tip");
            if (r.Hash == null || r.Tip == null) return null;
            // Intreg accepts only int or long values, so a fractional number or a quoted number
            // makes the whole license invalid.
            if (!Intreg(d, "id_licenta", out r.Id) || !Intreg(d, "versiune_majora", out r.VersiuneMajora)) return null;
            DateTime e; 
            // emis must be present and parse, although its value is not kept.
            if (!ParseazaData(Text(d, "emis"), out e) || !ParseazaData(Text(d, "valabil_pana"), out r.ValabilPana)) return null;
            // verificat_la: câmpul esențial pentru decizia offline; lipsa lui = licență veche.
            object vl;
            DateTime vd;
            // Absent or JSON-null verificat_la leaves VerificatLa empty. If it is present but not
            // a valid date string, the whole license is rejected.
            if (d.TryGetValue("verificat_la", out vl) && vl != null)
            {
                if (!ParseazaData(vl as string, out vd)) return null;
                r.VerificatLa = vd;
            }
            return r;
        }

        /// <summary>
        /// Verifies an RSA PKCS#1 v1.5 signature over the SHA-256 of the raw payload bytes. Key or
        /// format problems return false instead of throwing.
        /// </summary>
        private static bool SemnaturaValida(byte[] date, byte[] semnatura)
        {
            string xml = CheiePublicaXml;
            if (String.IsNullOrEmpty(xml)) return false;
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key out of the machine's persistent key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(xml);
                    if (rsa.KeySize < 2048) return false;
                    return rsa.VerifyData(date, semnatura, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (CryptographicException) { return false; }
            catch (System.Security.XmlSyntaxException) { return false; }
            catch (FormatException) { return false; }
            catch (ArgumentException) { return false; }
        }

        private static string Text(Dictionary<string, object> d, string cheie)
        {
            // A value that is not a string is reported as null, the same as a missing key.
            object v; return d.TryGetValue(cheie, out v) ? v as string : null;
        }

        private static bool Intreg(Dictionary<string, object> d, string cheie, out long valoare)
        {
            valoare = 0;
            object v; if (!d.TryGetValue(cheie, out v)) return false;
            // JavaScriptSerializer produces int or long for whole JSON numbers. Any other type,
            // such as a string or a fractional number, is refused.
            if (!(v is int) && !(v is long)) return false;
            valoare = Convert.ToInt64(v, CultureInfo.InvariantCulture);
            return true;
        }

        // null dacă fișierul nu există; {"", ""} dacă e corupt; altfel {date, semnatura}.
        private static string[] CitesteFisier(string cale)
        {
            // Only IOException is retried, for up to four attempts with a 100 ms pause after each
            // of the first three. Every other failure, and a fourth IOException, counts as a
            // corrupt file.
            for (int incercare = 1; ; incercare++)
            {
                try
                {
                    if (!File.Exists(cale)) return null;
                    FileInfo fi = new FileInfo(cale);
                    // Files over 64 KB are treated as corrupt without being read.
                    if (fi.Length > 64 * 1024) return new string[] { "", "" };
                    Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(cale, Encoding.UTF8));
                    if (d == null) return new string[] { "", "" };
                    // Missing fields become "", which Decodeaza then rejects as empty data.
                    return new string[] { Text(d, "date") ?? "", Text(d, "semnatura") ?? "" };
                }
                catch (IOException) { if (incercare >= 4) return new string[] { "", "" }; System.Threading.Thread.Sleep(100); }
                catch (UnauthorizedAccessException) { return new string[] { "", "" }; }
                catch (ArgumentException) { return new string[] { "", "" }; }
                catch (InvalidOperationException) { return new string[] { "", "" }; }
            }
        }

        /// <summary>
        /// The order of checks sets the priority. A hash that is not 64 characters long stops
        /// everything. A stored withdrawal or refusal outranks even a valid license file. A valid
        /// license is judged on expiry and offline limits. A pending request is shown only when no
        /// usable license exists. Otherwise the problem found in the file, or Lipsa, applies, and a
        /// remaining trial can replace it.
        /// </summary>
        public static RezultatLicenta Locala()
        {
            RezultatLicenta r = new RezultatLicenta();
            // Pre-set because the catch paths leave it without a definite value from the call. If
            // the call fails early, the result may still be labelled portable.
            bool portabil = true;
            string hash;
            try { hash = Semnal.HashInstalare(true, out portabil); }
            catch (IOException) { hash = ""; }
            catch (UnauthorizedAccessException) { hash = ""; }
            r.Tip = portabil ? "portabil" : "instalare";
            r.HashInstalare = hash ?? "";
            // This also catches the "" set when computing the hash threw. Stare is left at its
            // default and Eroare explains why.
            if (r.HashInstalare.Length != 64)
            {
                r.Eroare = "codul de instalare nu se poate calcula pe acest calculator";
                return r;
            }
            DateTime now = Acum();
            string folder = Folder(portabil);
            StareLicenta? temuta = null;
            DateLicenta d = null;
            string[] f = CitesteFisier(Path.Combine(folder, NumeFisier));
            if (f != null)
            {
                DateLicenta ld = Decodeaza(f[0], f[1]);
                // These suspicions become the final state only if no server state or trial
                // overrides them. A license for another hash or type maps to AltCalculator.
                if (ld == null || ld.VersiuneMajora != 1) temuta = StareLicenta.SemnaturaInvalida;
                else if (ld.Hash != r.HashInstalare || ld.Tip != r.Tip) temuta = StareLicenta.AltCalculator;
                else d = ld;
            }
            Contori.Valori c = Contori.Citeste(folder);
            // A server state recorded for a different installation hash is ignored.
            string starea = (c.HashStare == r.HashInstalare) ? c.StareServer : null;
            if (starea == "retrasa")
            {
                r.Stare = StareLicenta.Retrasa;
                return r;
            }
            if (starea == "refuzata") { r.Stare = StareLicenta.Refuzata; return r; }
            if (d != null)
            {
                r.IdLicenta = d.Id;
                r.ValabilPana = d.ValabilPana;
                r.VerificatLa = d.VerificatLa;
                // A negative remainder means expired, and the offline checks are skipped.
                TimeSpan rest = d.ValabilPana - now;
                if (rest < TimeSpan.Zero) r.Stare = StareLicenta.Expirata;
                else EvalueazaOffline(r, c, now, rest);
                return r;
            }
            if (starea == "in_asteptare") { r.Stare = StareLicenta.InAsteptare; return r; }
            // Nu s-a pornit nicio cerere: licența nu e activa și nu e in_asteptare.
            r.Stare = temuta ?? StareLicenta.Lipsa;
            // Proba e doar pentru instalare clasică, nu pentru instalările portabile.
            if (r.Tip == "instalare" && !c.FaraProba)
            {
                // For example, a Proba count of 7 leaves 3 trial files. A count of 10 or more
                // leaves the state as Lipsa or the suspected file problem.
                int ramase = ProbaFisiere - c.Proba;
                if (ramase > 0) { r.Stare = StareLicenta.Proba; r.ProbaRamase = ramase; }
            }
            return r;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: missing verification date, clock
        /// behind, too long offline, too many files, the warning thresholds, then renewal. Only
        /// after all of them does the state become Activa. Aplica also calls this on license data
        /// that could not be saved.
        /// </summary>
        private static void EvalueazaOffline(RezultatLicenta r, Contori.Valori c, DateTime acum, TimeSpan rest)
        {
            if (!r.VerificatLa.HasValue)
            {
                // Licență din versiuni mai vechi, fără data verificării: se cere o verificare online.
                r.Stare = StareLicenta.VerificareNecesara;
                r.Detaliu = "licența nu are data ultimei verificări online";
                return;
            }
            DateTime v = r.VerificatLa.Value;
            // For example, a clock 30 hours earlier than VerificatLa fails here. A clock 20 hours
            // earlier passes, and trecut is then negative, below every day threshold.
            if (acum < v - ToleranteCeas)
            {
                r.Stare = StareLicenta.VerificareNecesara;
                r.Detaliu = "ceasul calculatorului (" + DataOraLocala(acum) + ") e în urmă față de ultima verificare online (" + DataOraLocala(v) + "): verificați data și ora din Windows";
                return;
            }
            TimeSpan trecut = acum - v;
            // The comparison is strict, so exactly seven days offline still passes.
            if (trecut > TimeSpan.FromDays(ZileOffline))
            {
                r.Stare = StareLicenta.VerificareNecesara;
                r.Detaliu = "au trecut peste " + ZileOffline + " zile de la ultima verificare online (" + DataOraLocala(v) + ")";
                return;
            }
            if (c.Fisiere >= FisiereOffline)
            {
                r.Stare = StareLicenta.VerificareNecesara;
                r.Detaliu = "s-au comprimat " + Compresor.Plural(c.Fisiere, "fișier", "fișiere") + " de la ultima verificare online (" + DataOraLocala(v) + ")";
                return;
            }
            // Avertismente: "curând" atrage atenția, "de reînnoit" e informare.
            if (trecut >= TimeSpan.FromDays(ZileAvertisment) || c.Fisiere >= FisiereAvertisment)
            {
                r.Stare = StareLicenta.VerificareCurand;
                // For example, trecut of 5.2 days gives ceil(1.8) = 2, and 6.99 days gives 1. A
                // negative trecut of -10 hours, reachable through the file threshold, gives 8,
                // which is clamped to 7. With 16 files counted, Fisiere is 4.
                r.Zile = Math.Min(ZileOffline, Math.Max(1, (int)Math.Ceiling((TimeSpan.FromDays(ZileOffline) - trecut).TotalDays)));
                r.Fisiere = FisiereOffline - c.Fisiere;
                return;
            }
            if (rest < TimeSpan.FromDays(ZileReinnoire))
            {
                r.Stare = StareLicenta.ActivaDeReinnoit;
                // For example, 12.3 days left is reported as 13.
                r.Zile = (int)Math.Ceiling(rest.TotalDays);
                return;
            }
            r.Stare = StareLicenta.Activa;
        }

        /// <summary>
        /// Without a result or a 64-character hash, no online check is asked for. Any non-Activa
        /// state or a missing VerificatLa asks for one. An Activa license asks once 24 hours have
        /// passed, so 23 hours since verification returns false.
        /// </summary>
        public static bool TrebuieVerificatOnline(RezultatLicenta l)
        {
            if (l == null || l.HashInstalare.Length != 64) return false;
            if (l.Stare != StareLicenta.Activa || l.VerificatLa == null) return true;
            return Acum() - l.VerificatLa.Value >= TimeSpan.FromHours(24);
        }

        /// <summary>
        /// Locala mode never contacts the server. DacaOprita does so only when compression is
        /// blocked, and Automat follows TrebuieVerificatOnline. Any other mode always sends a
        /// request. Exceptions other than the fatal ones become an error result in a fresh
        /// RezultatLicenta.
        /// </summary>
        public static RezultatLicenta Verifica(ModVerificare mod, int timeoutMs)
        {
            try
            {
                RezultatLicenta l = Locala();
                bool online;
                switch (mod)
                {
                    case ModVerificare.Locala: online = false; break;
                    case ModVerificare.DacaOprita: online = !l.PermiteComprimarea; break;
                    case ModVerificare.Automat: online = TrebuieVerificatOnline(l); break;
                    default: online = true; break;
                }
                // Without a usable installation hash no request is built.
                if (!online || l.HashInstalare.Length != 64) return l;
                RaspunsActivare ra = Cere(l, timeoutMs);
                RezultatLicenta rez = Aplica(l, ra);
                // Set even when the server was unreachable, because a request was attempted.
                rez.CerereOnline = true;
                return rez;
            }
            catch (Exception e)
            {
                if (e is OutOfMemoryException || e is StackOverflowException || e is System.Threading.ThreadAbortException) throw;
                RezultatLicenta r = new RezultatLicenta();
                r.Eroare = "verificarea licenței a eșuat: " + e.Message;
                return r;
            }
        }

        /// <summary>
        /// Strips control characters, trims, substitutes "necunoscut" when nothing is left, and
        /// caps the name at 64 characters before it is sent as nume_calculator.
        /// </summary>
        private static string NumeCalculator()
        {
            string n = Environment.MachineName ?? "";
            StringBuilder sb = new StringBuilder();
            foreach (char ch in n)
            {
                if (!Char.IsControl(ch)) sb.Append(ch);
            }
            n = sb.ToString().Trim();
            if (n.Length == 0) n = "necunoscut";
            return n.Length > 64 ? n.Substring(0, 64) : n;
        }

        /// <summary>
        /// Builds the JSON request, posts it through Semnal.PosteazaHttp and maps the HTTP code and
        /// body to a RaspunsActivare. Apart from fatal exceptions, every failure comes back as a
        /// reply instead of an exception.
        /// </summary>
        private static RaspunsActivare Cere(RezultatLicenta l, int timeoutMs)
        {
            if (Semnal.Dezactivat)
                return RaspunsActivare.Cu(TipRaspuns.Inaccesibil, "activarea e dezactivată pe acest calculator (CPDF_FARA_SEMNAL=1)");
            string adresa = Adresa();
            if (adresa == null)
                return RaspunsActivare.Cu(TipRaspuns.Inaccesibil, "build de test fără CPDF_URL_SEMNAL: nu se trimite nicio cerere");
            byte[] corp;
            RaspunsHttp r;
            try
            {
                Dictionary<string, object> c = new Dictionary<string, object>();
                c["instalare"] = Semnal.Instalare();
                c["hash_instalare"] = l.HashInstalare;
                c["tip"] = l.Tip;
                c["nume_calculator"] = NumeCalculator();
                c["versiune_aplicatie"] = Program.Versiune;
                // The license id is sent only when it is non-negative.
                if (l.IdLicenta >= 0) c["id_licenta"] = l.IdLicenta;
                corp = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(c));
                r = Semnal.PosteazaHttp(adresa, corp, timeoutMs);
            }
            catch (Exception e)
            {
                if (e is OutOfMemoryException || e is StackOverflowException || e is System.Threading.ThreadAbortException) throw;
                return RaspunsActivare.Cu(TipRaspuns.Inaccesibil, "cererea nu a putut fi trimisă: " + e.Message);
            }
            // Cod 0 means no HTTP status arrived. The message then distinguishes an oversized
            // reply, a timeout and no answer at all.
            if (r.Cod == 0) return RaspunsActivare.Cu(TipRaspuns.Inaccesibil, r.PreaMare ? "serverul de activare a trimis un răspuns prea mare (peste 64 KB)" : (r.TermenDepasit ? "serverul de activare nu răspunde (termen depășit)" : "serverul de activare nu răspunde"));
            Dictionary<string, object> d = null;
            // A body that is not JSON leaves d null, and the checks below handle it.
            try { d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.Corp ?? ""); }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            string eroareServer = d != null ? Text(d, "eroare") : null;
            // Coduri de aplicație: doar cu răspunsul aplicației; HTTP fără el = filtru/firewall.
            if ((r.Cod == 400 || r.Cod == 403 || r.Cod == 409) && eroareServer == null)
                return RaspunsActivare.Cu(TipRaspuns.Inaccesibil, "serverul a răspuns HTTP " + r.Cod + " fără răspunsul aplicației de activare (un filtru sau un firewall?)");
            if (r.Cod == 400) return RaspunsActivare.Cu(TipRaspuns.Eroare, "serverul a respins datele cererii (HTTP 400: " + eroareServer + ")");
            if (r.Cod == 403) return RaspunsActivare.Cu(TipRaspuns.Eroare, "serverul a respins semnătura cererii (HTTP 403): aplicația nu corespunde serverului");
            if (r.Cod == 409) return RaspunsActivare.Cu(TipRaspuns.Eroare, "tipul instalării nu corespunde cu cererea anterioară a acestui calculator (HTTP 409)");
            // Any other status, such as 500, counts as unreachable.
            if (r.Cod != 200) return RaspunsActivare.Cu(TipRaspuns.Inaccesibil, "serverul de activare a răspuns HTTP " + r.Cod);
            object ok;
            // A 200 status still needs a JSON object whose ok field is the boolean true.
            if (d == null || !d.TryGetValue("ok", out ok) || !(ok is bool) || !(bool)ok)
                return RaspunsActivare.Cu(TipRaspuns.Inaccesibil, "răspuns neașteptat de la serverul de activare");
            string stare = Text(d, "stare");
            switch (stare)
            {
                case "activa":
                {
                    // A missing or non-object licenta leaves Date and Semnatura null, and Aplica
                    // then rejects them through Decodeaza.
                    object lic; d.TryGetValue("licenta", out lic);
                    Dictionary<string, object> dl = lic as Dictionary<string, object>;
                    RaspunsActivare ra = RaspunsActivare.Cu(TipRaspuns.Activa, null);
                    ra.Date = dl != null ? Text(dl, "date") : null;
                    ra.Semnatura = dl != null ? Text(dl, "semnatura") : null;
                    return ra;
                }
                case "in_asteptare":
                    return RaspunsActivare.Cu(TipRaspuns.InAsteptare, null);
                case "refuzata":
                    return RaspunsActivare.Cu(TipRaspuns.Refuzata, null);
                case "retrasa":
                    return RaspunsActivare.Cu(TipRaspuns.Retrasa, null);
            }
            // A missing or unknown stare is handled as an unexpected reply.
            return RaspunsActivare.Cu(TipRaspuns.Inaccesibil, "răspuns neașteptat de la serverul de activare");
        }

        /// <summary>
        /// Writes only when at least one legacy key still exists, so repeated calls do nothing once
        /// the keys are gone.
        /// </summary>
        private static void StergeCheiVechi()
        {
            if (Semnal.CitesteSetare(CheieVerificataVeche) == null
                && Semnal.CitesteSetare(CheieStareServerVeche) == null
                && Semnal.CitesteSetare(CheieHashServerVeche) == null) return;
            Dictionary<string, string> m = new Dictionary<string, string>();
            m[CheieVerificataVeche] = null;
            m[CheieStareServerVeche] = null;
            m[CheieHashServerVeche] = null;
            Semnal.ScrieSetari(m);
        }

        /// <summary>
        /// Applies a server reply. A valid license is saved and re-read, a pending, refused or
        /// withdrawn state is recorded, and otherwise the local result is returned with the error
        /// attached.
        /// </summary>
        private static RezultatLicenta Aplica(RezultatLicenta l, RaspunsActivare ra)
        {
            DateTime now = Acum();
            switch (ra.Tip)
            {
                case TipRaspuns.Activa:
                {
                    DateLicenta d = Decodeaza(ra.Date, ra.Semnatura);
                    // These are the same checks Locala makes, plus rejecting an already expired
                    // license. On failure the previous local result is kept.
                    if (d == null || d.VersiuneMajora != 1 || d.Hash != l.HashInstalare || d.Tip != l.Tip || d.ValabilPana < now)
                    {
                        l.ServerInaccesibil = true;
                        l.Eroare = MesajLicentaInvalidaDeLaServer;
                        return l;
                    }
                    // Without verificat_la the saved license would immediately require another
                    // online check, so it is rejected here.
                    if (d.VerificatLa == null)
                    {
                        l.ServerInaccesibil = true;
                        l.Eroare = MesajLicentaFaraVerificare;
                        return l;
                    }
                    StergeCheiVechi();
                    string folder = Folder(l.Tip == "portabil");
                    string eroareScriere = null;
                    try { ScrieLicenta(folder, ra.Date, ra.Semnatura); }
                    catch (IOException e) { eroareScriere = "licența nu a putut fi salvată: " + e.Message; }
                    catch (UnauthorizedAccessException e) { eroareScriere = "licența nu a putut fi salvată: " + e.Message; }
                    RezultatLicenta rez;
                    if (eroareScriere == null)
                    {
                        // Counters are reset only after the license is on disk. Locala then
                        // re-reads the file so the returned state matches what was stored. Eroare
                        // is replaced either way.
                        string eroareContor = Contori.DupaActivare(folder) ? null : "contorul local (contori.json) nu a putut fi resetat";
                        rez = Locala();
                        rez.Eroare = eroareContor;
                    }
                    else
                    {
                        // Licența n-a ajuns pe disc: se evaluează local datele primite de la server.
                        rez = l;
                        rez.IdLicenta = d.Id;
                        rez.ValabilPana = d.ValabilPana;
                        rez.VerificatLa = d.VerificatLa;
                        // l may still carry a trial count or an earlier detail, which would not
                        // fit a licensed result.
                        rez.ProbaRamase = 0;
                        rez.Detaliu = null;
                        EvalueazaOffline(rez, Contori.Citeste(folder), now, d.ValabilPana - now);
                        rez.LicentaNesalvata = true;
                        rez.Eroare = eroareScriere;
                    }
                    return rez;
                }
                case TipRaspuns.InAsteptare:
                case TipRaspuns.Refuzata:
                case TipRaspuns.Retrasa:
                {
                    string st = ra.Tip == TipRaspuns.InAsteptare ? "in_asteptare" : (ra.Tip == TipRaspuns.Refuzata ? "refuzata" : "retrasa");
                    StergeCheiVechi();
                    string folder = Folder(l.Tip == "portabil");
                    // The stored state is what later Locala calls report while no valid license is
                    // on disk.
                    string eroareMarcare = Contori.MarcheazaStare(folder, st, l.HashInstalare, ra.Tip != TipRaspuns.InAsteptare)
                        ? null : "starea primită de la server nu a putut fi salvată (contori.json)";
                    // For refusal and withdrawal the local license is deleted so that it cannot be
                    // used again. A deletion error replaces the marking message.
                    if (ra.Tip != TipRaspuns.InAsteptare)
                    {
                        try
                        {
                            string cale = Path.Combine(folder, NumeFisier);
                            if (File.Exists(cale)) File.Delete(cale);
                        }
                        catch (IOException e) { eroareMarcare = "licența locală nu a putut fi ștearsă: " + e.Message; }
                        catch (UnauthorizedAccessException e) { eroareMarcare = "licența locală nu a putut fi ștearsă: " + e.Message; }
                    }
                    // The explicit assignments keep the server's verdict even if marking failed
                    // and Locala could not see it.
                    RezultatLicenta rez = Locala();
                    if (ra.Tip == TipRaspuns.Retrasa) rez.Stare = StareLicenta.Retrasa;
                    else if (ra.Tip == TipRaspuns.Refuzata) rez.Stare = StareLicenta.Refuzata;
                    rez.Eroare = eroareMarcare;
                    return rez;
                }
                // The server was reached but rejected the request. The local state is kept and
                // ServerInaccesibil stays unset.
                case TipRaspuns.Eroare:
                    l.Eroare = ra.Eroare;
                    return l;
                // Covers Inaccesibil: the local result stands and is flagged as not confirmed by
                // the server.
                default:
                    l.ServerInaccesibil = true;
                    l.Eroare = ra.Eroare;
                    return l;
            }
        }

        public static RezultatLicenta Reevalueaza(RezultatLicenta anterior)
        {
            // Locala mode never sends a request, so the timeout value has no effect.
            RezultatLicenta r = Verifica(ModVerificare.Locala, 0);
            // Eroarea transportată rămâne, dar starea derivată după reevaluare nu moștenește
            // o eroare veche, învechită de operațiunea curentă.
            if (anterior != null && r.Stare == anterior.Stare && r.Eroare == null)
            {
                r.Eroare = anterior.Eroare;
                r.ServerInaccesibil = anterior.ServerInaccesibil;
            }
            return r;
        }

        /// <summary>
        /// Stores the base64 strings exactly as received, in the shape CitesteFisier expects. The
        /// signature is checked again on every read.
        /// </summary>
        private static void ScrieLicenta(string folder, string date, string semnatura)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["date"] = date; d["semnatura"] = semnatura;
            ScrieAtomic(folder, NumeFisier, new JavaScriptSerializer().Serialize(d));
        }

        /// <summary>
        /// Writes to a uniquely named temporary file, then moves it into place or replaces the
        /// existing file, so readers see either the old content or the new. An IOException on the
        /// swap is retried up to four times, 150 ms apart, and the last one propagates.
        /// </summary>
        internal static void ScrieAtomic(string folder, string nume, string continut)
        {
            Directory.CreateDirectory(folder);
            StergeTemporareVechi(folder, nume);
            string cale = Path.Combine(folder, nume);
            // The name is nume, a dot, eight hex characters and .tmp, which is 13 characters
            // longer than nume. StergeTemporareVechi relies on exactly this shape.
            string temp = Path.Combine(folder, nume + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            File.WriteAllText(temp, continut, new UTF8Encoding(false));
            try
            {
                for (int incercare = 1; ; incercare++)
                {
                    try
                    {
                        // No backup file is kept, and metadata errors during the replace are
                        // ignored.
                        if (File.Exists(cale)) File.Replace(temp, cale, null, true);
                        else File.Move(temp, cale);
                        return;
                    }
                    catch (IOException)
                    {
                        if (incercare >= 4) throw;
                        System.Threading.Thread.Sleep(150);
                    }
                }
            }
            finally
            {
                // After a successful swap the temporary file no longer exists. After a failure it
                // is removed here, and cleanup errors are swallowed.
                try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Removes only stale temporary files named exactly as ScrieAtomic creates them. For
        /// licenta.json that means a 25-character name. Folder errors are ignored.
        /// </summary>
        private static void StergeTemporareVechi(string folder, string nume)
        {
            try
            {
                foreach (string temp in Directory.GetFiles(folder, nume + ".*.tmp", SearchOption.TopDirectoryOnly))
                {
                    string baza = Path.GetFileName(temp);
                    if (baza.Length != nume.Length + 13 || !baza.StartsWith(nume + ".", StringComparison.OrdinalIgnoreCase) || !baza.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                    bool hex = true;
                    // Checks the eight characters between the dot after nume and the .tmp suffix.
                    for (int i = nume.Length + 1; i < nume.Length + 9; i++) if (!Uri.IsHexDigit(baza[i])) { hex = false; break; }
                    if (!hex) continue;
                    // Younger files are skipped, and each deletion failure is ignored so the
                    // remaining files are still examined.
                    try { if (DateTime.UtcNow - File.GetLastWriteTimeUtc(temp) > VechimeTemporarRamas) File.Delete(temp); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
