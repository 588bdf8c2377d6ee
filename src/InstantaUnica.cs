using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ComprimaPDF
{
    // O singură instanță a programului. Celelalte instanțe trimit fișierele
    // primite programului ce rulează deja, printr-un pipe cu nume.
    internal static class InstantaUnica
    {
        /// <summary>
        /// The Local\ prefix limits the mutex to the current session, so each logged-on session can
        /// run its own first instance.
        /// </summary>
        public const string NumeMutex = @"Local\ComprimaPDF-ruleaza";
        private const string Activeaza = "?activeaza";
        public const int TermenScriereMs = 5000;
        private const int AccesInterogareLimitata = 0x1000;   // PROCESS_QUERY_LIMITED_INFORMATION
        private const uint IncaActiv = 259;                   // STILL_ACTIVE
        private const int EroareParametruInvalid = 87;        // ERROR_INVALID_PARAMETER

        private static Mutex mutex;

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int idProces);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint idProces);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int acces, bool mostenit, uint idProces);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr proces, out uint cod);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        // Numele pipe-ului include sesiunea și identificatorul utilizatorului,
        // ca fiecare utilizator al unei stații partajate să aibă pipe-ul său.
        private static string NumePipe
        {
            get
            {
                string id = "necunoscut";
                // Sub Mono WindowsIdentity.User aruncă NotImplementedException: id-ul rămâne „necunoscut”.
                try
                {
                    using (WindowsIdentity i = WindowsIdentity.GetCurrent())
                    {
                        if (i.User != null) id = i.User.Value;
                    }
                }
                catch (NotImplementedException) { }
                return "ComprimaPDF-" + Process.GetCurrentProcess().SessionId + "-" + id;
            }
        }

        // false = există deja o instanță a programului
        public static bool Revendica()
        {
            bool nou;
            try
            {
                // With initiallyOwned true, this process owns the mutex only when it created it;
                // the field must stay referenced for the whole run, or the claim can be released.
                mutex = new Mutex(true, NumeMutex, out nou);
            }
            catch (UnauthorizedAccessException)
            {
                // mutex-ul există deja și nu avem acces la el
                return false;
            }
            if (!nou)
            {
                // Another instance owns the mutex, so this handle is closed and the field cleared;
                // nothing here ever releases it.
                mutex.Dispose();
                mutex = null;
            }
            return nou;
        }

        // Id-ul procesului-server al pipe-ului; 0 dacă nu se poate afla.
        private static uint IdServerPipe(NamedPipeClientStream c)
        {
            try
            {
                uint id;
                // A failed call returns 0, which StareProces reads as unknown, never as dead.
                return GetNamedPipeServerProcessId(c.SafePipeHandle, out id) ? id : 0;
            }
            catch (EntryPointNotFoundException)
            {
                return 0;
            }
            catch (InvalidOperationException)
            {
                return 0;
            }
        }

        private enum StareServer { Viu, Mort, Necunoscut }

        private static StareServer StareProces(uint id)
        {
            if (id == 0) return StareServer.Necunoscut;

            // Limited query access is enough for GetExitCodeProcess and is granted for more
            // processes than full query access.
            IntPtr h = OpenProcess(AccesInterogareLimitata, false, id);
            if (h == IntPtr.Zero)
            {
                // ERROR_INVALID_PARAMETER = proces nu mai există;
                // alte erori (acces, sesiune) = nu putem ști.
                return Marshal.GetLastWin32Error() == EroareParametruInvalid
                    ? StareServer.Mort
                    : StareServer.Necunoscut;
            }
            try
            {
                uint cod;
                // 259 means still running, so a process that really exited with code 259 would be
                // reported as alive.
                return GetExitCodeProcess(h, out cod)
                    ? (cod == IncaActiv ? StareServer.Viu : StareServer.Mort)
                    : StareServer.Necunoscut;
            }
            finally { CloseHandle(h); }
        }

        public static bool TrimiteCatrePrima(IList<string> cai, int timeoutMs)
        {
            return TrimiteCatrePrima(cai, timeoutMs, new StarePredare());
        }

        // timeoutMs = cât să încerce conectarea la pipe-ul primei instanțe
        private static bool TrimiteCatrePrima(IList<string> cai, int timeoutMs, StarePredare stare)
        {
            List<string> absolute = new List<string>();
            foreach (string c in cai)
            {
                try
                {
                    absolute.Add(Path.GetFullPath(c.Trim().Trim('"')));
                }
                catch (ArgumentException) { }       // nume invalid pentru Windows
                catch (NotSupportedException) { }   // ex. caracterul ':' în calea de fișier
                catch (PathTooLongException) { }
            }
            // With no usable path, a lone marker line is sent; the server turns it into an empty
            // string, meaning "bring the window forward".
            if (absolute.Count == 0) absolute.Add(Activeaza);   // doar aduce fereastra în față
            // Each path ends with a newline, e.g. paths A and B become "A\nB\n", and the server
            // splits on that character.
            byte[] mesaj = Encoding.UTF8.GetBytes(string.Join("\n", absolute.ToArray()) + "\n");

            // Prima instanță își poate aduce fereastra în față ca răspuns.
            try { AllowSetForegroundWindow(-1); } catch (EntryPointNotFoundException) { }

            // Timpul se măsoară cu un ceas monoton, nu cu DateTime.UtcNow.
            Stopwatch timp = Stopwatch.StartNew();
            // Each Connect can wait up to 500 ms, so the loop may run about 500 ms past timeoutMs.
            while (timp.ElapsedMilliseconds < timeoutMs)
            {
                NamedPipeClientStream c = null;
                try
                {
                    c = new NamedPipeClientStream(".", NumePipe, PipeDirection.Out);
                    c.Connect(500);
                    uint server = IdServerPipe(c);
                    // The server id is stored before the liveness check so the calling thread can
                    // test the same process later if the write stalls.
                    lock (stare) stare.IdServer = server;
                    if (StareProces(server) == StareServer.Mort)
                    {
                        return false;    // cel gasit este o instanta moarta
                    }
                    // Checking Renuntat and setting Scrie under one lock means either the caller
                    // gives up before any byte is written, or it sees that writing has started and
                    // waits.
                    lock (stare)
                    {
                        if (stare.Renuntat) return false;   // apelantul a renunțat deja
                        stare.Scrie = true;
                    }
                    c.Write(mesaj, 0, mesaj.Length);
                    c.Flush();
                    // This blocks until the server has read everything, so the sending process
                    // does not exit while data is still in the pipe.
                    c.WaitForPipeDrain();   // ca instanța inutilă să nu iasă înainte să citească
                    return true;
                }
                catch (TimeoutException)
                {
                    // pipe-ul nu a fost disponibil; încercăm din nou
                }
                catch (IOException)
                {
                    // instanță ce iese exact acum sau pipe ocupat
                    Thread.Sleep(100);
                    // A busy or closing pipe is retried after a short pause until the time runs
                    // out.
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    // pipe-ul nu ne aparține sau nu avem acces la el
                    return false;
                }
                finally
                {
                    if (c != null) c.Dispose();
                }
            }

            // nu s-a putut preda în timpul permis
            return false;
        }

        // stările schimbate intre thread-ul care livrează și cel apelant
        private sealed class StarePredare
        {
            public bool Renuntat;
            public bool Scrie;
            public bool Rezultat;
            public uint IdServer;
        }

        // Predă căile pe un thread separat, cu termen. Dacă scrierea a început,
        // mai așteaptă TermenScriereMs; dacă nici atunci nu termină, verifică
        // dacă prima instanță mai trăiește.
        public static RezultatPredare TrimiteCuTermen(IList<string> cai, int timeoutMs)
        {
            StarePredare stare = new StarePredare();
            Thread t = new Thread(delegate ()
            {
                bool r = false;
                try { r = TrimiteCatrePrima(cai, timeoutMs, stare); }
                catch (OutOfMemoryException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // orice altă cădere: fereastra noastră deschide fișierele
                }
                lock (stare) stare.Rezultat = r;
            });
            t.IsBackground = true;   // nu poate bloca închiderea programului
            t.Name = "ComprimaPDF-predare";
            t.Start();
            // The extra 500 ms covers the last Connect(500) that may start just before timeoutMs
            // ends.
            if (t.Join(timeoutMs + 500)) return stare.Rezultat ? RezultatPredare.Predat : RezultatPredare.Fereastra;

            lock (stare)
            {
                if (!stare.Scrie)
                {
                    // Once this is set, the worker thread will not begin writing, so the files are
                    // opened only here.
                    stare.Renuntat = true;
                    return RezultatPredare.Fereastra;   // deschidem fișierele noi înșine
                }
            }

            // Scrierea a pornit înainte de termen; îi mai dăm timp să se termine.
            if (!t.Join(TermenScriereMs))
            {
                // If the id is 0, StareProces returns unknown and the result is PrimaNuRaspunde,
                // not a local open.
                uint id; lock (stare) id = stare.IdServer;
                return StareProces(id) == StareServer.Mort
                    ? RezultatPredare.Fereastra
                    : RezultatPredare.PrimaNuRaspunde;
            }
            lock (stare) return stare.Rezultat ? RezultatPredare.Predat : RezultatPredare.Fereastra;
        }

        public static void PornesteServer()
        {
            string nume = NumePipe;
            new Thread(delegate ()
            {
                while (true)
                {
                    try
                    {
                        // Only one server instance at a time, so clients connect one after
                        // another; a new pipe is created for every connection.
                        using (NamedPipeServerStream s = new NamedPipeServerStream(
                            nume, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None))
                        {
                            s.WaitForConnection();
                            string al;
                            using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                            {
                                // ReadToEnd returns only when the client closes its end, which is
                                // the end of one message.
                                al = r.ReadToEnd();
                            }
                            List<string> cai = new List<string>();
                            foreach (string rand in al.Split('\n'))
                            {
                                string c = rand.Trim();
                                // Trim also strips a trailing \r, and empty lines, including the
                                // one after the final newline, are skipped.
                                if (c.Length > 0) cai.Add(c == Activeaza ? "" : c);
                            }
                            if (cai.Count > 0) Livreaza(cai.ToArray());
                        }
                    }
                    catch (IOException)
                    {
                        // client deconectat inainte de a citi
                        Thread.Sleep(200);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Leaving the loop stops this thread, so later launches cannot hand their
                        // files to this instance.
                        break;   // nu mai putem prelua clientii
                    }
                }
            }) { IsBackground = true, Name = "ComprimaPDF-instanta-unica" }.Start();
        }

        // Căile trimise pot sosi înainte ca programul să-și fi înregistrat
        // destinatarul. Le adunăm și le predăm acestuia la înregistrare.
        private static readonly object blocare = new object();
        private static Action<string[]> destinatar;
        private static readonly List<string[]> primiteInainte = new List<string[]>();

        public static void Aboneaza(Action<string[]> d)
        {
            List<string[]> inainte;
            lock (blocare)
            {
                // Pending batches are taken under the lock and handed over outside it, so the
                // callback cannot block Livreaza while holding the lock.
                destinatar = d;
                inainte = new List<string[]>(primiteInainte);
                primiteInainte.Clear();
            }
            // Earlier batches are delivered in the order they arrived.
            foreach (string[] p in inainte) d(p);
        }

        private static void Livreaza(string[] cai)
        {
            Action<string[]> d;
            lock (blocare)
            {
                d = destinatar;
                if (d == null)
                {
                    primiteInainte.Add(cai);
                    return;
                }
            }
            // The callback runs on the pipe thread, not on the UI thread.
            d(cai);
        }
    }
}
