/*
 * Finds the newest Ghostscript release through the GitHub releases API, downloads its 64-bit
 * Windows installer, and provides checks for the downloaded file. Every request goes through
 * Cerere, which follows redirects by hand so that each hop is checked against an HTTPS host list,
 * puts an outer time limit on the wait, and retries once with a changed protocol or proxy setting.
 * InterpreteazaRaspuns turns the API JSON into an InfoVersiuneGs whose address, size and digest
 * then feed DescarcaFisier and VerificaSha256. VerificaSemnatura uses WinTrust for the
 * Authenticode check before it compares the signer's name. The checks are separate public methods
 * that run on the saved file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ComprimaPDF
{
    // Ultima versiune Ghostscript citită din API-ul GitHub: fișierul w64 ales
    // și ce se verifică la el.
    internal sealed class InfoVersiuneGs
    {
        public string Eticheta;
        public Version Versiune;
        public string NumeFisier;
        public string Adresa;
        /// <summary>
        /// Stays 0 when the asset has no size field, and DescarcaFisier then skips its length
        /// check.
        /// </summary>
        public long Marime;
        /// <summary>
        /// Lowercase hex with the "sha256:" prefix removed, or null when the asset has no digest.
        /// </summary>
        public string Sha256;
    }

    // Descărcarea sau verificarea nu a trecut; mesajul spune de ce.
    internal sealed class ExceptieVerificare : Exception
    {
        public ExceptieVerificare(string mesaj) : base(mesaj) { }
    }

    // Descărcarea oficială Ghostscript: se citește ultima versiune din
    // API-ul GitHub, se descarcă fișierul w64 și apoi se pot verifica
    // suma SHA-256 publicată și semnătura Authenticode, care trebuie să
    // aparțină certificatului Artifex Software, Inc.
    internal static class Descarcare
    {
        /// <summary>
        /// Sent on every request. GitHub's API rejects requests that have no User-Agent.
        /// </summary>
        private static string UserAgent {
            get { return "ComprimaPDF/" + Program.Versiune + " (Windows)"; }
        }

        public const string PaginaOficiala = "https://ghostscript.com/releases/gsdnld.html";
        public const string ApiUltimaVersiune
            = "https://api.github.com/repos/ArtifexSoftware/ghostpdl-downloads/releases/latest";
        public const string SemnatarAsteptat = "Artifex Software, Inc.";

        /// <summary>
        /// Used as the request's own timeout and, with 5000 ms added, as the outer wait in
        /// ObtineRaspuns.
        /// </summary>
        private const int AsteptareRaspunsMs = 30000;
        /// <summary>
        /// Host names must match exactly; subdomains of these hosts are not accepted.
        /// </summary>
        private static readonly string[] GazdePermise = new[] {
            "github.com",
            "objects.githubusercontent.com",
            "release-assets.githubusercontent.com"
        };

        // La eșec de canal securizat se reîncearcă fără TLS 1.3; la timeout
        // sau conexiune eșuată se reîncearcă fără proxy.
        private static HttpWebResponse Cerere(string adresa, bool api)
        {
            // Each failure gets a single retry, and an exception from the retry propagates. Other
            // statuses such as ProtocolError are rethrown, and ExceptieVerificare is not caught
            // here. The Timeout WebException that ObtineRaspuns throws itself also leads to the
            // retry without a proxy.
            try { return CerereFaraReincercare(adresa, api, true, true); }
            catch (WebException ex) {
                if (ex.Status == WebExceptionStatus.SecureChannelFailure ||
                    ex.Status == WebExceptionStatus.SendFailure)
                    return CerereFaraReincercare(adresa, api, false, true);
                if (ex.Status == WebExceptionStatus.Timeout ||
                    ex.Status == WebExceptionStatus.ConnectFailure ||
                    ex.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                    return CerereFaraReincercare(adresa, api, true, false);
                throw;
            }
        }

        private static HttpWebResponse CerereFaraReincercare(string adresa, bool api, bool cuTls13, bool cuProxy)
        {
            // This sets process-wide state that affects every later request. The extra protocol
            // flag is OR-ed in only when cuTls13 is true.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 |
                (SecurityProtocolType)(cuTls13 ? 12288 : 0);
            string url = adresa;
            // Allows at most six requests, the first plus five redirects. If the sixth response is
            // still a 3xx, the loop ends and throws.
            for (int saltari = 0; saltari < 6; saltari++) {
                Uri uri = new Uri(url);
                // The host check runs before every hop, so a redirect to a host outside the list
                // fails before any connection is made to it.
                VerificaGazda(uri, api);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                req.UserAgent = UserAgent;
                req.Accept = api ? "application/vnd.github+json" : "application/octet-stream";
                req.AllowAutoRedirect = false;   // urmărim și verificăm singuri fiecare salt
                req.Timeout = AsteptareRaspunsMs;
                req.ReadWriteTimeout = 60000;   // pe fluxul de date, nu pe durata totală
                if (!cuProxy)
                    req.Proxy = null;
                HttpWebResponse raspuns = ObtineRaspuns(req);
                int cod = (int)raspuns.StatusCode;
                if (cod >= 300 && cod < 400) {
                    string salt = raspuns.Headers["Location"];
                    raspuns.Close();
                    if (String.IsNullOrEmpty(salt)) throw new WebException("redirecționare fără adresă");
                    url = new Uri(uri, salt).AbsoluteUri;
                } else {
                    return raspuns;
                }
            }
            throw new WebException("prea multe redirecționări");
        }

        private static HttpWebResponse ObtineRaspuns(HttpWebRequest req)
        {
            // GetResponse runs on the thread pool, so a stalled DNS lookup or connect cannot block
            // past the outer wait.
            Task<WebResponse> t = Task.Run(() => req.GetResponse());
            bool gata;
            try { gata = t.Wait(AsteptareRaspunsMs + 5000); }
            catch (AggregateException eg) {
                // Rethrows the inner exception with its original stack, so a caller sees the
                // WebException and not an AggregateException. The following throw only satisfies
                // the compiler.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo
                    .Capture(eg.InnerException).Throw();
                throw;
            }
            if (!gata) {
                // After the wait gives up, the request is aborted in the background. The
                // continuation closes a response that arrives late, or marks a late exception as
                // observed so that it does not surface unhandled.
                ThreadPool.QueueUserWorkItem(_ => { try { req.Abort(); } catch (Exception) {} });
                t.ContinueWith(x => {
                    if (x.Status == TaskStatus.RanToCompletion) x.Result.Close();
                    else if (x.Exception != null)
                        x.Exception.Handle(_ => true);
                });
                throw new WebException("serverul nu a răspuns în " +
                    ((AsteptareRaspunsMs + 5000) / 1000) + " s (rețea indisponibilă sau blocată?)",
                    WebExceptionStatus.Timeout);
            }
            return (HttpWebResponse)t.Result;
        }

        private static void VerificaGazda(Uri uri, bool api)
        {
            // Only HTTPS is accepted, and in API mode the single host allowed is api.github.com.
            if (uri.Scheme != Uri.UriSchemeHttps)
                throw new ExceptieVerificare("adresă nesigură (nu e HTTPS): " + uri.Host);
            string gazda = uri.Host.ToLowerInvariant();
            if (api) {
                if (gazda != "api.github.com")
                    throw new ExceptieVerificare("gazdă neașteptată pentru API: " + gazda);
                return;
            }
            foreach (string g in GazdePermise)
                if (gazda == g) return;
            throw new ExceptieVerificare("descărcarea vine de pe o gazdă nepermisă: " + gazda);
        }

        // Doar verificarea — un simplu GET la API.
        public static InfoVersiuneGs CitesteUltimaVersiune()
        {
            string json;
            using (HttpWebResponse raspuns = Cerere(ApiUltimaVersiune, true)) {
                // The whole body is read as UTF-8, and the response is disposed before the parsing
                // starts.
                using (StreamReader rd = new StreamReader(raspuns.GetResponseStream(), Encoding.UTF8))
                    json = rd.ReadToEnd();
            }
            return InterpreteazaRaspuns(json);
        }

        public static InfoVersiuneGs InterpreteazaRaspuns(string json)
        {
            // MaxJsonLength is raised to its largest value so that the default size limit cannot
            // reject a long release listing.
            JavaScriptSerializer js = new JavaScriptSerializer(); js.MaxJsonLength = Int32.MaxValue;
            Dictionary<string, object> d = js.Deserialize<Dictionary<string, object>>(json);
            InfoVersiuneGs info = new InfoVersiuneGs();
            info.Eticheta = Text(d, "tag_name");
            // The version is taken first from the first a.b.c in "name", e.g. "9.56.1", and
            // otherwise from a tag like "gs10051", read as 10, 5, 1 because the minor part is
            // always two digits and the patch one.
            Match m = ReVersiune.Match(Text(d, "name") ?? "");
            if (m.Success) {
                info.Versiune = new Version(Int32.Parse(m.Groups[1].Value),
                    Int32.Parse(m.Groups[2].Value), Int32.Parse(m.Groups[3].Value));
            } else {
                Match m2 = ReEticheta.Match(info.Eticheta ?? "");
                if (m2.Success)
                    info.Versiune = new Version(Int32.Parse(m2.Groups[1].Value),
                        Int32.Parse(m2.Groups[2].Value), Int32.Parse(m2.Groups[3].Value));
            }
            if (info.Versiune == null)
                throw new ExceptieVerificare("nu pot citi versiunea din răspunsul GitHub");

            object bucati;
            // If "assets" arrives as a string, it still passes as IEnumerable. Its characters are
            // then skipped as non-dictionaries, and the missing-file error below is thrown.
            if (!d.TryGetValue("assets", out bucati) || !(bucati is IEnumerable))
                throw new ExceptieVerificare("răspunsul GitHub nu conține fișiere");
            // Only the first asset whose name matches gs…w64.exe is used; the loop stops at it.
            foreach (object o in (IEnumerable)bucati) {
                Dictionary<string, object> b = o as Dictionary<string, object>;
                if (b == null) continue;
                string nume = Text(b, "name");
                if (nume == null || !ReFisierW64.IsMatch(nume)) continue;
                info.NumeFisier = nume;
                info.Adresa = Text(b, "browser_download_url");
                object marime;
                if (b.TryGetValue("size", out marime) && marime != null)
                    info.Marime = Convert.ToInt64(marime);
                string digest = Text(b, "digest");
                if (!String.IsNullOrEmpty(digest) &&
                    digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
                    info.Sha256 = digest.Substring(7).Trim().ToLowerInvariant();
                break;
            }
            if (info.NumeFisier == null || String.IsNullOrEmpty(info.Adresa))
                throw new ExceptieVerificare("ultima versiune nu are fișierul pentru Windows pe 64 de biți (gs…w64.exe)");
            // The download address is checked against the host list here, before any download is
            // attempted.
            VerificaGazda(new Uri(info.Adresa), false);
            return info;
        }

        private static string Text(Dictionary<string, object> d, string cheie)
        {
            object v;
            // Returns null when the key is missing or its value is null; any other value becomes
            // its string form.
            return d.TryGetValue(cheie, out v) && v != null ? Convert.ToString(v) : null;
        }

        // ---- descărcarea în sine --------------------------------------
        /// <param name="progres">(octeți primiți, total estimat — 0 dacă nu știm)</param>
        /// <param name="anulat">întoarce true → se abandonează transferul</param>
        public static string DescarcaFisier(InfoVersiuneGs info, string folder,
            Action<long, long> progres, Func<bool> anulat)
        {
            Directory.CreateDirectory(folder);
            // GetFileName keeps only the last path part of the asset name, so the file always
            // lands directly in the folder.
            string cale = Path.Combine(folder, Path.GetFileName(info.NumeFisier));
            bool finalizat = false;
            try {
                using (HttpWebResponse raspuns = Cerere(info.Adresa, false))
                using (Stream sursa = raspuns.GetResponseStream())
                using (FileStream destinatie = new FileStream(
                    cale, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    // Progress uses the server's Content-Length and falls back to the API size,
                    // which may be 0 when unknown.
                    long total = raspuns.ContentLength > 0 ? raspuns.ContentLength : info.Marime;
                    byte[] buffer = new byte[81920];
                    long primiti = 0;
                    int citit;
                    while ((citit = sursa.Read(buffer, 0, buffer.Length)) > 0) {
                        // Cancellation is checked after each read, before its bytes are written,
                        // so a stalled read delays the cancellation until data arrives or the read
                        // times out.
                        if (anulat != null && anulat()) throw new OperationCanceledException("Descărcarea a fost anulată.");
                        destinatie.Write(buffer, 0, citit);
                        primiti += citit;
                        if (progres != null) progres(primiti, total);
                    }
                }
                // The file is measured after the streams close. A mismatch with a known API size
                // fails, and the finally block then deletes the file.
                long marimeLocala = new FileInfo(cale).Length;
                if (info.Marime > 0 && marimeLocala != info.Marime)
                    throw new ExceptieVerificare("fișierul descărcat are " + marimeLocala +
                        " octeți în loc de " + info.Marime);
                finalizat = true;
                return cale;
            } finally {
                // Runs on cancellation, a network error or a size mismatch. It deletes a partial
                // file and also removes the folder if that leaves it empty.
                if (!finalizat) StergeDescarcarea(cale);
            }
        }

        public static string CalculeazaSha256(string cale)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(cale, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(64);
                // Each byte becomes two lowercase hex digits, giving 64 characters; for example,
                // 0x0A becomes "0a".
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static void VerificaSha256(string cale, string asteptat)
        {
            string calc = CalculeazaSha256(cale);
            // The comparison ignores case. A null expected value never matches, so the check then
            // throws.
            if (!String.Equals(calc, asteptat, StringComparison.OrdinalIgnoreCase))
                throw new ExceptieVerificare("suma SHA-256 nu corespunde (așteptat " + asteptat +
                    ", calculat " + calc + ")");
        }

        // Întoarce numele «common name»-ului din certificat; aruncă dacă
        // semnătura nu e validă sau certificatul nu e al Artifex-ului.
        public static string VerificaSemnatura(string cale)
        {
            // Zero means that WinVerifyTrust found the signature valid; any other code is shown as
            // eight hex digits.
            int rc = WinTrust.Verifica(cale);
            if (rc != 0)
                throw new ExceptieVerificare("semnătura digitală nu e validă (WinVerifyTrust: 0x" +
                    rc.ToString("X8") + ")");
            X509Certificate2 cert;
            try {
                cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(cale));
            } catch (CryptographicException e) {
                throw new ExceptieVerificare("nu pot citi certificatul semnatarului: " + e.Message);
            }
            string nume = cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
            string org = "";
            // Finds O= at the start of the Subject or after a comma, so it does not match inside
            // another attribute's value. For O="Artifex Software, Inc.", the quoted form is
            // captured whole and the quotes are then trimmed.
            Match mO = Regex.Match(cert.Subject, @"(^|,\s*)O=(""[^""]*""|[^,]*)");
            if (mO.Success) org = mO.Groups[2].Value.Trim('"');
            // The simple name and the organization must both equal the expected signer exactly,
            // including case. The message shows the organization when there is one.
            if (!String.Equals(nume, SemnatarAsteptat, StringComparison.Ordinal) ||
                !String.Equals(org, SemnatarAsteptat, StringComparison.Ordinal))
                throw new ExceptieVerificare("fișierul e semnat de „" +
                    (org.Length > 0 ? org : nume) + "”, nu de " + SemnatarAsteptat);
            return nume;
        }

        public static void StergeDescarcarea(string cale)
        {
            // A null or empty path does nothing. IO and access errors are swallowed, so a file
            // that stays locked is left behind.
            if (String.IsNullOrEmpty(cale)) return;
            try {
                if (File.Exists(cale)) File.Delete(cale);
                string folder = Path.GetDirectoryName(cale);
                if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0)
                    Directory.Delete(folder);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) { }
        }

        public static string FolderTemporar()
        {
            // Only builds the path and does not create the folder; DescarcaFisier does that. It
            // gives a name such as "ComprimaPDF-gs-3f2a9c1e" under the user's temp folder.
            return Path.Combine(Path.GetTempPath(), "ComprimaPDF-gs-" +
                Guid.NewGuid().ToString("N").Substring(0, 8));
        }

        private static readonly Regex ReFisierW64 = new Regex(
            @"^gs[0-9]+w64\.exe$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// The greedy first group leaves exactly three digits for the minor and patch parts, so
        /// "gs9561" reads as 9, 56, 1. Int32.Parse throws on runs of digits too long for an int.
        /// </summary>
        private static readonly Regex ReEticheta = new Regex(
            @"^gs([0-9]+)([0-9]{2})([0-9])$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The pattern is unanchored and takes the first dotted triple anywhere in the name.
        /// Int32.Parse drops leading zeros, so "10.05.1" becomes 10.5.1.
        /// </summary>
        private static readonly Regex ReVersiune = new Regex(
            @"([0-9]+)\.([0-9]+)\.([0-9]+)", RegexOptions.CultureInvariant);
    }

    // ---- semnătura digitală (Authenticode) --------------------------------
    internal static class WinTrust
    {
        private static readonly Guid ActiuneVerificare =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2

        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_WHOLECHAIN = 1;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 0x00000001;
        private const uint WTD_STATEACTION_CLOSE = 0x00000002;
        private const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000080;

        // Layout identic cu WINTRUST_DATA / WINTRUST_FILE_INFO din SDK;
        // doar câmpurile folosite sunt populate, restul rămân zero.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid actiune, IntPtr date);

        public static int Verifica(string cale)
        {
            WINTRUST_FILE_INFO fi = new WINTRUST_FILE_INFO();
            fi.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            fi.pcwszFilePath = cale;

            // The two flags record which blocks already hold a marshalled structure, so the
            // finally block destroys only initialized memory but always frees both blocks.
            IntPtr pFi = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            IntPtr pData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
            bool are_fi = false, are_data = false;
            try {
                Marshal.StructureToPtr(fi, pFi, false); are_fi = true;
                WINTRUST_DATA data = new WINTRUST_DATA();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                data.dwUIChoice = WTD_UI_NONE;
                data.fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN;
                data.dwUnionChoice = WTD_CHOICE_FILE;
                data.pFile = pFi;
                data.dwStateAction = WTD_STATEACTION_VERIFY;
                // Revocarea se verifică pe tot lanțul, fără certificatul rădăcină.
                data.dwProvFlags = WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT;
                Marshal.StructureToPtr(data, pData, false); are_data = true;

                Guid actiune = ActiuneVerificare;
                // An hwnd of -1 tells WinVerifyTrust that there is no interactive user. Only this
                // first result is returned.
                int rc = WinVerifyTrust(new IntPtr(-1), ref actiune, pData);
                // Eliberează datele create de provider prin stare = CLOSE.
                data = Marshal.PtrToStructure<WINTRUST_DATA>(pData);
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                // Passing true frees the old marshalled contents before the block is overwritten.
                Marshal.StructureToPtr(data, pData, true);
                WinVerifyTrust(new IntPtr(-1), ref actiune, pData);
                return rc;
            } finally {
                // DestroyStructure frees the path string that StructureToPtr allocated for
                // WINTRUST_FILE_INFO.
                if (are_data) Marshal.DestroyStructure<WINTRUST_DATA>(pData);
                if (are_fi) Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFi);
                Marshal.FreeHGlobal(pData);
                Marshal.FreeHGlobal(pFi);
            }
        }
    }
}
