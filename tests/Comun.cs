/*
 * Shared base for the xUnit tests, in which every test class derives from Mediu. xUnit builds a
 * new instance for each test, so each test gets its own temporary folder tree and its own
 * ProgramData, APPDATA and signal URL settings, and Dispose removes the tree. Static helpers do
 * four jobs: they run the program in-process through reflection or as a separate mono process, run
 * the Ghostscript installer from the generat folder under stubs, build small PDFs with the gs on
 * PATH, and pump window messages while waiting. The environment variables are process-wide, which
 * is why the assembly attribute turns off parallel test runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComprimaPDF.Teste {
    // Fiecare test are folderele lui: licența (ProgramData), setările (APPDATA) și fișierele.
    // Registrul Mono (MONO_REGISTRY_PATH) și CA-ul de test le pune comanda de testare (tests/ruleaza).
    public abstract class Mediu : IDisposable {
        /// <summary>
        /// Root of this test's temporary tree, named cpdf-test- plus the first 8 hex digits of a
        /// new GUID, so runs do not collide.
        /// </summary>
        protected readonly string Dosar;
        /// <summary>
        /// Folder for the test's input and output files, created by the constructor before any test
        /// code runs.
        /// </summary>
        protected readonly string Fisiere;

        protected Mediu() {
            Dosar = Path.Combine(Path.GetTempPath(), "cpdf-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Fisiere = Path.Combine(Dosar, "fisiere");
            Directory.CreateDirectory(Fisiere);
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Dosar, "pd"));
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Dosar, "ad"));
            Environment.SetEnvironmentVariable("CPDF_FARA_SEMNAL", null);
            // Implicit niciun server: cererile spre acest port eșuează imediat.
            Environment.SetEnvironmentVariable("CPDF_URL_SEMNAL", "http://127.0.0.1:9/api/semnal.php");
        }

        /// <summary>
        /// Cleanup errors are swallowed so a file still held open does not turn a passed test into
        /// a failure.
        /// </summary>
        public virtual void Dispose() {
            try { Directory.Delete(Dosar, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        public static readonly string Stubs = Path.Combine(Radacina(), "stubs");
        /// <summary>
        /// Takes the first file matching gs*w64.exe; if there is none, indexing the empty array
        /// throws and the type's static initialisation fails.
        /// </summary>
        public static readonly string Instalator = Directory.GetFiles(Path.Combine(Stubs, "generat"), "gs*w64.exe")[0];

        /// <summary>
        /// Walks up from the test assembly's folder until it reaches the folder holding
        /// ComprimaPDF.csproj.
        /// </summary>
        private static string Radacina() {
            string d = Path.GetDirectoryName(typeof(Mediu).Assembly.Location);
            while (!File.Exists(Path.Combine(d, "ComprimaPDF.csproj"))) d = Path.GetDirectoryName(d);
            return d;
        }

        // Program.Main în acest proces, cu ieșirea consolei prinsă.
        public static int Main(out string iesire, params string[] args) {
            var w = new StringWriter();
            // Replaces the private static field deschis of Consola with a StringWriter, so
            // whatever the program writes through Consola ends up in iesire.
            typeof(Consola).GetField("deschis", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, w);
            // Program.Main is private, hence the reflection; an exception thrown inside Main
            // reaches the test wrapped in TargetInvocationException.
            int cod = (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            iesire = w.ToString();
            return cod;
        }

        // Programul pornit ca de utilizator: mono ComprimaPDF.exe, cu mediul acestui proces.
        public static int Proces(out string iesire, params string[] args) {
            var sb = new StringBuilder();
            // Each argument is wrapped in double quotes so paths with spaces stay one argument.
            foreach (string a in args) sb.Append(" \"" + a + "\"");
            return Ruleaza("mono", "\"" + typeof(Program).Assembly.Location + "\"" + sb, out iesire);
        }

        public static int Ruleaza(string program, string argumente, out string iesire) {
            var psi = new ProcessStartInfo(program, argumente) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process p = Process.Start(psi)) {
                // Standard error is drained asynchronously while standard output is read, so a
                // child that fills one pipe cannot block waiting on the other; iesire holds stdout
                // followed by stderr.
                var err = p.StandardError.ReadToEndAsync();
                iesire = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                iesire += err.Result;
                return p.ExitCode;
            }
        }

        public static void InstaleazaGs() {
            string s;
            // A nonzero exit fails the test and shows the installer's combined output as the
            // message.
            Assert.True(Ruleaza("mono", "\"" + Instalator + "\" /S", out s) == 0, s);
        }

        public static void DezinstaleazaGs() {
            string s;
            Assert.True(Ruleaza("mono", "\"" + Instalator + "\" /uninstall /S", out s) == 0, s);
        }

        // Un PDF cu o „fotografie” la 288 dpi (se micșorează la comprimare) sau doar cu text.
        public static string Pdf(string cale, bool foto) {
            Directory.CreateDirectory(Path.GetDirectoryName(cale));
            string ps = cale + ".ps";
            // The photo variant draws a 600 by 600 RGB image scaled to 150 by 150 points, which is
            // 600 / (150/72) = 288 dpi; the text variant holds one line of Times-Roman.
            File.WriteAllText(ps, foto
                ? "%!PS\n/n 600 def /s n 3 mul string def /r 0 def\n" +
                  "150 300 translate 150 150 scale /DeviceRGB setcolorspace\n" +
                  "<< /ImageType 1 /Width n /Height n /BitsPerComponent 8 /Decode [0 1 0 1 0 1] /ImageMatrix [n 0 0 n neg 0 n]\n" +
                  "/DataSource { /r r 1 add def 0 3 n 3 mul 3 sub { /i exch def s i i 3 idiv r add 255 mod put s i 1 add rand 16 mod r 2 idiv add 255 mod put s i 2 add r 255 mod put } for s } >> image showpage\n"
                : "%!PS\n/Times-Roman findfont 14 scalefont setfont 72 700 moveto (Text simplu.) show showpage\n");
            string s;
            // Colour images are stored with lossless Flate and no automatic filter choice, so the
            // photo keeps its full size and compression has room to shrink it.
            Assert.True(Ruleaza("gs", "-q -sDEVICE=pdfwrite -dAutoFilterColorImages=false -dColorImageFilter=/FlateEncode -o \"" + cale + "\" \"" + ps + "\"", out s) == 0, s);
            File.Delete(ps);
            return cale;
        }

        // Pompează mesajele ferestrelor până la îndeplinirea condiției.
        public static void Asteapta(Func<bool> conditie, int ms = 60000) {
            var ceas = Stopwatch.StartNew();
            while (!conditie()) {
                Assert.True(ceas.ElapsedMilliseconds < ms, "termen depășit");
                // DoEvents lets window code on this thread run between checks; the assertion fails
                // the test once ms milliseconds have passed.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
