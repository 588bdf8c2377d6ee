using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ComprimaPDF {

    // ComprimaPDF.exe este o aplicație Windows (nu consolă), deci nu are o consolă proprie.
    // Ieșirea pentru linia de comandă se deschide LAZY, doar la nevoie: fie consola
    // părintelui, fie stdout-ul redirectat, fie nimic.
    internal static class Consola {
        /// <summary>
        /// -11 is STD_OUTPUT_HANDLE for GetStdHandle.
        /// </summary>
        private const int StdOutput = -11;
        private const int TipCaracter = 2; // FILE_TYPE_CHAR: handle de consolă

        /// <summary>
        /// Cached after the first call, so every later call returns the same writer, including
        /// TextWriter.Null when no output was found.
        /// </summary>
        private static TextWriter deschis;

        [DllImport("kernel32.dll")] private static extern bool AttachConsole(int idProces);
        [DllImport("kernel32.dll")] private static extern IntPtr GetStdHandle(int n);
        [DllImport("kernel32.dll")] private static extern int GetFileType(IntPtr h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool WriteConsoleW(IntPtr h, char[] text, int lungime,
                                                 out int scris, IntPtr rezervat);

        public static TextWriter Deschide() {
            if (deschis != null)
                return deschis;
            IntPtr stdout = GetStdHandle(StdOutput);
            // A zero or INVALID_HANDLE_VALUE (-1) handle means the process started with no stdout
            // at all, so the only option left is to attach to the parent's console.
            if (stdout == IntPtr.Zero || stdout == new IntPtr(-1)) {
                if (!AttachConsole(-1)) { // -1 = atașează la consola părintelui, nu creează una
                    deschis = TextWriter.Null;
                    return deschis;
                }
                stdout = GetStdHandle(StdOutput);
                if (stdout == IntPtr.Zero || stdout == new IntPtr(-1)) {
                    deschis = TextWriter.Null;
                    return deschis;
                }
                deschis = new ScriitorConsola(stdout);
                // After attaching, the parent shell's prompt is already on the current line;
                // starting with a newline keeps the output from continuing that prompt.
                deschis.WriteLine();
                return deschis;
            }
            // GetFileType tells a console handle apart from a file or pipe; only a real console
            // handle can go to WriteConsoleW.
            if (GetFileType(stdout) == TipCaracter) {
                // Handle-ul moștenit e deja o consolă: se scrie direct în ea
                deschis = new ScriitorConsola(stdout);
                return deschis;
            }
            // Redirectat spre fișier sau pipe: UTF-8 cu scriere sincronă, ca textul să ajungă
            // la părinte înainte ca procesul să se termine
            deschis = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) {
                AutoFlush = true
            };
            return deschis;
        }

        // Scriere Unicode în consolă cu WriteConsoleW: astfel literele românești (ț, ș)
        // nu depind de codul de pagină al consolei
        private sealed class ScriitorConsola : TextWriter {
            private readonly IntPtr h;

            public ScriitorConsola(IntPtr h) {
                this.h = h;
            }

            public override Encoding Encoding {
                get { return Encoding.Unicode; }
            }

            public override void Write(char value) {
                Write(new char[] { value }, 0, 1);
            }

            public override void Write(string value) {
                if (!string.IsNullOrEmpty(value))
                    Write(value.ToCharArray(), 0, value.Length);
            }

            public override void Write(char[] buffer, int index, int count) {
                if (count <= 0)
                    return;
                // WriteConsoleW always reads from the start of the array, so a slice with a
                // nonzero index has to be copied to offset 0 first.
                char[] de = buffer;
                if (index != 0) {
                    de = new char[count];
                    Array.Copy(buffer, index, de, 0, count);
                }
                int scris;
                // The count written and the return value are ignored, so a failed or partial
                // console write is dropped without notice.
                WriteConsoleW(h, de, count, out scris, IntPtr.Zero);
            }
        }
    }
}
