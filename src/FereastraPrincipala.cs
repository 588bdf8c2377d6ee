/*
 * Builds the main window in code and runs one compression batch at a time off the UI thread. Paths
 * from the buttons, drag and drop, the command line or InstantaUnica are queued in deComprimat.
 * Comprima takes the whole queue, plans it with Compresor.Planifica and runs Compresor.Proceseaza
 * inside Task.Run, sending each progress callback back through PeUI. ruleaza, pornesteDupa and
 * opreste coordinate the runs. Licence results from several asynchronous sources pass through
 * AfiseazaLicenta, where the nrCerut/nrAfisat numbering stops an older answer from overwriting a
 * newer one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ComprimaPDF {
    // Fereastra programului: lista fișierelor alese, calitatea, „Comprimă" / „Oprește",
    // raportul, starea licenței, Ghostscript-ul găsit și vestea unei versiuni noi.
    internal sealed class FereastraPrincipala : Form {
        private readonly Optiuni opt;
        private readonly ListView lista;
        private readonly RadioButton rbNormala;
        private readonly RadioButton rbPuternica;
        private readonly Button btnComprima;
        private readonly Button btnOpreste;
        private readonly ProgressBar bara;
        private readonly TextBox txtRaport;
        private readonly Label lblGs;
        private readonly Label lblLicenta;
        private readonly Button btnLicenta;
        private readonly LinkLabel lnkVersiune;

        /// <summary>
        /// Replaced on each DetecteazaGs call; when gs.Ales is null there is no usable Ghostscript,
        /// and compression cannot start.
        /// </summary>
        private DetectareGs gs;
        // Căile adăugate care încă n-au trecut printr-o comprimare.
        private readonly List<string> deComprimat = new List<string>();
        /// <summary>
        /// True from the start of Comprima until the worker returns; a second Comprima call during
        /// that time returns at once.
        /// </summary>
        private bool ruleaza;
        /// <summary>
        /// Set when paths that should start at once arrive mid-run; the finished run then starts
        /// another.
        /// </summary>
        private bool pornesteDupa;
        /// <summary>
        /// volatile because the worker thread reads it through the anulat callback while the UI
        /// thread writes it.
        /// </summary>
        private volatile bool opreste;

        // Rezultatele licenței se afișează doar dacă nu sunt mai vechi decât cel afișat.
        private RezultatLicenta licenta;
        /// <summary>
        /// Each check takes ++nrCerut before it starts. For example, the local startup check gets 1
        /// and the automatic one 2; if a forced check numbered 3 answers first, the later answer
        /// numbered 2 is dropped.
        /// </summary>
        private int nrCerut;
        private int nrAfisat;
        private bool verificareStartInCurs;
        /// <summary>
        /// Non-null only while the activation dialog is open, so the startup check can refresh it
        /// when it finishes.
        /// </summary>
        private FereastraActivare dialogActivare;
        /// <summary>
        /// null while the server has not answered; DeschideActualizari then offers a retry.
        /// </summary>
        private RaspunsSemnal semnal;

        public FereastraPrincipala(Optiuni opt) {
            this.opt = opt;
            SuspendLayout();
            // Sizes are given at 96 DPI and scaled with the system DPI.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            Text = "Comprimă PDF " + Program.Versiune;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(760, 560);
            MinimumSize = new Size(560, 420);
            AllowDrop = true;

            var panou = new TableLayoutPanel { ColumnCount = 1, Dock = DockStyle.Fill, Padding = new Padding(10) };
            panou.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            var sus = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0) };
            var btnFisiere = new Button { Text = "Adaugă fișiere…", AutoSize = true };
            btnFisiere.Click += (s, e) => AlegeFisiere();
            var btnFolder = new Button { Text = "Adaugă folder…", AutoSize = true };
            btnFolder.Click += (s, e) => AlegeFolder();
            sus.Controls.Add(btnFisiere);
            sus.Controls.Add(btnFolder);
            panou.Controls.Add(sus);

            if (Program.Ridicat)
                panou.Controls.Add(new Label {
                    AutoSize = true,
                    Text = "Programul rulează ca administrator: Windows nu lasă fișierele să fie trase din Explorer în această fereastră. Folosiți butoanele „Adaugă…”.",
                    MaximumSize = new Size(720, 0),
                    ForeColor = Color.FromArgb(150, 40, 20)
                });

            lista = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HideSelection = false };
            lista.Columns.Add("Fișier", 300);
            lista.Columns.Add("Mărime", 80, HorizontalAlignment.Right);
            lista.Columns.Add("Rezultat", 340);
            panou.Controls.Add(lista);
            // Row styles are added in the same order as the controls. The warning row gets its own
            // style only when Program.Ridicat, which keeps the two lists aligned.
            panou.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            if (Program.Ridicat) panou.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panou.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var calitate = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Margin = new Padding(0, 6, 0, 0) };
            rbNormala = new RadioButton { AutoSize = true, Text = "Calitate " + Compresor.DescriereCalitate(Calitate.Normala), Checked = !opt.Puternic };
            rbPuternica = new RadioButton { AutoSize = true, Text = "Calitate " + Compresor.DescriereCalitate(Calitate.Puternica), Checked = opt.Puternic };
            calitate.Controls.Add(rbNormala);
            calitate.Controls.Add(rbPuternica);
            panou.Controls.Add(calitate);
            panou.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var actiuni = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 4, 0, 4) };
            // Starts disabled; DetecteazaGs enables it once a Ghostscript is found.
            btnComprima = new Button { Text = "Comprimă", AutoSize = true, MinimumSize = new Size(100, 0), Enabled = false };
            btnComprima.Click += (s, e) => Comprima();
            btnOpreste = new Button { Text = "Oprește", AutoSize = true, MinimumSize = new Size(100, 0), Enabled = false };
            // Only raises the flag: the file in progress finishes, and the remaining pending files
            // become Neprocesat with "anulat".
            btnOpreste.Click += (s, e) => { opreste = true; btnOpreste.Enabled = false; };
            bara = new ProgressBar { Size = new Size(300, 23), Margin = new Padding(10, 4, 0, 0) };
            actiuni.Controls.Add(btnComprima);
            actiuni.Controls.Add(btnOpreste);
            actiuni.Controls.Add(bara);
            panou.Controls.Add(actiuni);
            panou.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            txtRaport = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Height = 100 };
            panou.Controls.Add(txtRaport);
            panou.RowStyles.Add(new RowStyle(SizeType.Absolute, 106F));

            lblGs = new Label { AutoSize = true, Margin = new Padding(0, 6, 0, 2) };
            panou.Controls.Add(lblGs);
            panou.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var rndLicenta = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            lblLicenta = new Label { AutoSize = true, Margin = new Padding(0, 7, 8, 0) };
            btnLicenta = new Button { AutoSize = true, Text = "Activează" };
            btnLicenta.Click += (s, e) => DeschideActivarea();
            rndLicenta.Controls.Add(lblLicenta);
            rndLicenta.Controls.Add(btnLicenta);
            panou.Controls.Add(rndLicenta);
            panou.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            lnkVersiune = new LinkLabel { AutoSize = true, Visible = false, Margin = new Padding(0, 4, 0, 0) };
            lnkVersiune.LinkClicked += (s, e) => DeschideActualizari();
            panou.Controls.Add(lnkVersiune);
            panou.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Controls.Add(panou);
            // Only file drops are accepted; dropped paths are queued without starting, unlike
            // paths from the command line.
            DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            DragDrop += (s, e) => { var cai = e.Data.GetData(DataFormats.FileDrop) as string[]; if (cai != null) Adauga(cai, false); };
            ResumeLayout(false);
            PerformLayout();

            // Runs in the constructor, so the label and the button state are right before the
            // window first appears.
            DetecteazaGs();
            Shown += LaAfisare;
            // Closing only raises the stop flag; later updates from the worker are dropped inside
            // PeUI.
            FormClosing += (s, e) => opreste = true;
        }

        /// <summary>
        /// Startup work waits for Shown, so the window is already visible when licence checks,
        /// queued paths and the Ghostscript offer begin.
        /// </summary>
        private void LaAfisare(object sender, EventArgs e) {
            VerificaLicentaLaPornire();
            TrimiteSemnalPornire();
            // Căile date pe linia de comandă pornesc direct.
            Adauga(opt.Cai, true);
            // Paths from InstantaUnica go through PeUI and, like command-line paths, start at
            // once.
            InstantaUnica.Aboneaza(cai => PeUI(() => {
                // O cale goală doar aduce fereastra în față.
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                Adauga(cai, true);
            }));
            // Offered after the command-line paths are queued, so a successful install compresses
            // them straight away.
            if (gs.Ales == null) OferaGhostscript();
        }

        // Ce vine de pe alte fire se face pe firul ferestrei; după închidere nu mai contează.
        private void PeUI(Action a) {
            // BeginInvoke does not wait for the action. Once the window handle is gone it throws
            // InvalidOperationException, which is ignored.
            try { BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }

        private void DetecteazaGs() {
            gs = Ghostscript.Detecteaza(opt.DoarGsPortabil);
            lblGs.Text = gs.Ales != null
                ? "Ghostscript " + Ghostscript.Formateaza(gs.Ales.Versiune) + " (" + Path.GetDirectoryName(gs.Ales.CaleExe) + ")"
                : "Ghostscript lipsește sau e prea vechi (minim " + Ghostscript.Formateaza(Ghostscript.VersiuneMinima) + "): comprimarea nu poate porni.";
            btnComprima.Enabled = gs.Ales != null && !ruleaza;
        }

        private void OferaGhostscript() {
            // The returned index follows the order of the button labels: 0 installs and 1 opens
            // the official page.
            int ales = FereastraIntrebare.Arata(this, "Ghostscript lipsește",
                "Comprimarea are nevoie de Ghostscript " + Ghostscript.Formateaza(Ghostscript.VersiuneMinima) +
                " sau mai nou, pe care nu l-am găsit pe acest calculator.\r\n\r\nÎl descarc de la sursa oficială (GitHub, Artifex Software) și îl instalez?",
                SystemIcons.Question, 0, 2, "Descarcă și instalează", "Pagina oficială", "Nu acum");
            if (ales == 0) {
                InstalareGs.Instaleaza(this, null);
                // Detection is rerun after installing; if it now succeeds, the waiting paths
                // start.
                DetecteazaGs();
                if (gs.Ales != null && deComprimat.Count > 0) Comprima();
            } else if (ales == 1) {
                FereastraMesaj.DeschideAdresa(Descarcare.PaginaOficiala);
            }
        }

        private void AlegeFisiere() {
            using (var d = new OpenFileDialog { Filter = "Fișiere PDF (*.pdf)|*.pdf", Multiselect = true, Title = "Alege fișierele PDF" }) {
                if (d.ShowDialog(this) == DialogResult.OK) Adauga(d.FileNames, false);
            }
        }

        private void AlegeFolder() {
            using (var d = new FolderBrowserDialog { Description = "Alege folderul cu fișiere PDF (se iau și subfolderele)" }) {
                if (d.ShowDialog(this) == DialogResult.OK) Adauga(new[] { d.SelectedPath }, false);
            }
        }

        /// <summary>
        /// Empty strings are skipped. Each row's Tag holds its path, which lets Comprima later find
        /// and replace these placeholder rows. The size column shows "folder", a size, or nothing
        /// for a missing path.
        /// </summary>
        private void Adauga(IEnumerable<string> cai, bool comprimaAcum) {
            foreach (string c in cai) {
                if (c.Length == 0) continue;
                deComprimat.Add(c);
                string marime = Directory.Exists(c) ? "folder" : (File.Exists(c) ? Compresor.Marime(new FileInfo(c).Length) : "");
                // Trailing separators are trimmed, so C:\Docs\ shows as Docs. A root such as C:\
                // gives an empty name, and the full text is shown instead.
                string nume = Path.GetFileName(c.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                lista.Items.Add(new ListViewItem(new[] { nume.Length > 0 ? nume : c, marime, "în așteptare" }) { Tag = c });
            }
            // Paths only start when asked. During a run they wait for the next batch; without
            // Ghostscript they stay queued until an install succeeds.
            if (!comprimaAcum || deComprimat.Count == 0) return;
            if (ruleaza) pornesteDupa = true;
            else if (gs.Ales != null) Comprima();
        }

        private async void Comprima() {
            // async void: the UI thread keeps handling events while the worker runs, so this guard
            // prevents a second run from overlapping.
            if (ruleaza || gs.Ales == null || deComprimat.Count == 0) return;
            // A snapshot is taken and the queue cleared, so paths added during the run form the
            // next batch.
            List<string> cai = new List<string>(deComprimat);
            deComprimat.Clear();
            // The rows are copied before removal because the live collection cannot change while
            // being enumerated. Rows from earlier runs carry no Tag and stay as history.
            foreach (ListViewItem it in new List<ListViewItem>(ListViewItemsCuCale())) lista.Items.Remove(it);

            List<FisierDeProcesat> fisiere = Compresor.Planifica(cai);
            var randuri = new Dictionary<FisierDeProcesat, ListViewItem>();
            // Only pending items are counted, since only they advance the bar, once each, when
            // they reach a final state.
            int total = 0;
            foreach (FisierDeProcesat f in fisiere) {
                string marime = File.Exists(f.Cale) ? Compresor.Marime(new FileInfo(f.Cale).Length) : "";
                var it = new ListViewItem(new[] { f.Nume, marime, f.Stare == StareFisier.InAsteptare ? "în așteptare" : f.Rezultat });
                randuri[f] = it;
                lista.Items.Add(it);
                if (f.Stare == StareFisier.InAsteptare) total++;
            }

            SetariCompresie setari = new SetariCompresie();
            setari.Calitate = rbPuternica.Checked ? Calitate.Puternica : Calitate.Normala;
            setari.CaleGs = gs.Ales.CaleExe;
            setari.VersiuneGs = Ghostscript.Formateaza(gs.Ales.Versiune);

            ruleaza = true;
            opreste = false;
            btnComprima.Enabled = false;
            btnOpreste.Enabled = true;
            // Keeps the maximum at 1 when every item was already skipped or failed in planning.
            bara.Maximum = Math.Max(1, total);
            bara.Value = 0;
            txtRaport.Text = "";
            // Reserved before the worker starts, so licence results from this run outrank earlier
            // requests but not later ones.
            int nr = ++nrCerut;
            PoartaLicenta poarta = null;
            RezultatRulare rez = null;
            try {
                rez = await Task.Run(() => {
                    // Ca în consolă: verificarea online doar dacă licența oprește comprimarea.
                    poarta = new PoartaLicenta(Licenta.Verifica(ModVerificare.DacaOprita, Licenta.TermenCerereMs), Licenta.TermenCerereMs);
                    return Compresor.Proceseaza(fisiere, setari,
                        f => {
                            // State and message are copied on the worker before BeginInvoke
                            // because the item keeps changing. If InLucru were read later as
                            // Comprimat, the bar would advance twice for one file.
                            StareFisier stare = f.Stare;
                            string rezultat = f.Rezultat;
                            PeUI(() => {
                                randuri[f].SubItems[2].Text = rezultat;
                                // An InLucru update only changes the text; a final state advances
                                // the bar, capped at Maximum.
                                if (stare != StareFisier.InLucru) bara.Value = Math.Min(bara.Maximum, bara.Value + 1);
                            });
                        },
                        () => opreste,
                        anunta => poarta.Permite(anunta),
                        comprimat => poarta.DupaFisier(comprimat));
                });
            } catch (Exception e) {
                // An exception that escapes Proceseaza surfaces here through await. rez stays
                // null, so this message remains in the report box.
                txtRaport.Text = "Eroare neașteptată: " + e.Message;
            }
            ruleaza = false;
            btnOpreste.Enabled = false;
            btnComprima.Enabled = gs.Ales != null;
            if (poarta != null)
                AfiseazaLicenta(poarta.AVerificatOnline ? poarta.Ultima : Licenta.Reevalueaza(licenta), nr);
            if (rez != null) {
                txtRaport.Text = rez.Text;
                if (rez.OpritLicenta) ArataOprirea(poarta);
            }
            // Paths that arrived mid-run start now; Comprima returns at once if nothing is queued.
            if (pornesteDupa) {
                pornesteDupa = false;
                Comprima();
            }
        }

        /// <summary>
        /// Rows whose Tag is a string are those added by Adauga and not yet planned.
        /// </summary>
        private IEnumerable<ListViewItem> ListViewItemsCuCale() {
            foreach (ListViewItem it in lista.Items)
                if (it.Tag is string) yield return it;
        }

        // Aceleași cuvinte ca în consolă (Program.ScrieOprirea), cu rândul codului de instalare.
        private void ArataOprirea(PoartaLicenta poarta) {
            // MotivOprire, when set, replaces the licence message and its details; the button name
            // comes from the licence in either case.
            RezultatLicenta l = poarta.Ultima;
            string text;
            if (poarta.MotivOprire != null) {
                text = "Comprimarea s-a oprit: " + poarta.MotivOprire + ".";
            } else {
                text = "Comprimarea s-a oprit: " + l.Mesaj + ".";
                if (l.Detaliu != null) text += "\r\nDetalii: " + l.Detaliu + ".";
                if (l.Eroare != null) text += "\r\nDetalii: " + l.Eroare + ".";
            }
            text += "\r\n\r\nActivați aplicația cu butonul „" + l.TextButon + "” din fereastră.";
            // The code from Semnal.CodInstalare is passed on, or an empty string when it is null.
            FereastraMesaj.Arata(this, "Comprimă PDF", text, null, null, Semnal.CodInstalare() ?? "");
        }

        private async void VerificaLicentaLaPornire() {
            // Starea locală se vede imediat, până răspunde verificarea de la pornire.
            AfiseazaLicenta(Licenta.Verifica(ModVerificare.Locala, 0), ++nrCerut);
            int nr = ++nrCerut;
            verificareStartInCurs = true;
            RezultatLicenta r = await Task.Run(() => Licenta.Verifica(ModVerificare.Automat, Licenta.TermenCerereMs));
            verificareStartInCurs = false;
            AfiseazaLicenta(r, nr);
            // If the activation dialog was opened during the check, it is refreshed with whatever
            // licence is current now.
            if (dialogActivare != null) dialogActivare.Afiseaza(licenta, false);
        }

        private void AfiseazaLicenta(RezultatLicenta r, int nr) {
            // The answer can arrive after the window has closed; the IsDisposed check drops it.
            if (nr < nrAfisat || IsDisposed) return;
            nrAfisat = nr;
            licenta = r;
            lblLicenta.Text = "Licență: " + r.Mesaj + ".";
            btnLicenta.Text = r.TextButon;
        }

        private void DeschideActivarea() {
            // The dialog receives a callback for a forced check with TermenActivareMs; its result
            // goes through the same numbering as the other checks.
            using (var d = new FereastraActivare(licenta, verificareStartInCurs, async () => {
                int nr = ++nrCerut;
                RezultatLicenta r = await Task.Run(() => Licenta.Verifica(ModVerificare.Fortata, Licenta.TermenActivareMs));
                AfiseazaLicenta(r, nr);
                return r;
            })) {
                dialogActivare = d;
                d.ShowDialog(this);
                dialogActivare = null;
            }
        }

        /// <summary>
        /// Empty when no usable Ghostscript was found.
        /// </summary>
        private string VersiuneGs() {
            return gs.Ales != null ? Ghostscript.Formateaza(gs.Ales.Versiune) : "";
        }

        private async void TrimiteSemnalPornire() {
            string vGs = VersiuneGs();
            // The version is read on the UI thread before the task starts; only the network call
            // runs in the background.
            RaspunsSemnal rs = await Task.Run(() => Semnal.TrimitePornire(vGs, Semnal.TermenSemnalMs));
            AfiseazaSemnal(rs);
            // A null answer only changes the link; an unsupported version also shows a message
            // with the download address.
            if (rs != null && rs.Nesuportata)
                FereastraMesaj.Arata(this, "Versiune nesuportată",
                    "Această versiune a programului (" + Program.Versiune + ") nu mai e suportată. Instalați versiunea nouă.",
                    "Descarcă versiunea nouă", rs.UrlPermis);
        }

        /// <summary>
        /// The link shows when the server did not answer or a newer version exists; otherwise it is
        /// hidden and its text is left unchanged.
        /// </summary>
        private void AfiseazaSemnal(RaspunsSemnal rs) {
            semnal = rs;
            if (rs == null) lnkVersiune.Text = "Nu am putut afla dacă există o versiune nouă (serverul nu a răspuns). Actualizări…";
            else if (rs.VersiuneNoua) lnkVersiune.Text = "Versiune nouă: " + rs.UltimaVersiune;
            lnkVersiune.Visible = rs == null || rs.VersiuneNoua;
        }

        // Fereastra de actualizări; fără răspuns de la server oferă „Reîncearcă".
        private async void DeschideActualizari() {
            // Repeats while there is still no answer: each retry replaces semnal through
            // AfiseazaSemnal, and choosing Închide ends without a message. After a successful
            // retry, the normal messages follow.
            while (semnal == null) {
                int ales = FereastraIntrebare.Arata(this, "Actualizări",
                    "Nu am putut afla dacă există o versiune nouă: serverul nu a răspuns.",
                    SystemIcons.Information, 0, 1, "Reîncearcă", "Închide");
                if (ales != 0) return;
                string vGs = VersiuneGs();
                AfiseazaSemnal(await Task.Run(() => Semnal.TrimiteReincercarePornire(vGs, Semnal.TermenSemnalMs)));
            }
            if (semnal.VersiuneNoua)
                FereastraMesaj.Arata(this, "Actualizări",
                    "Versiune nouă: " + semnal.UltimaVersiune + " (aveți " + Program.Versiune + ")." +
                    (String.IsNullOrEmpty(semnal.Note) ? "" : "\r\n\r\n" + semnal.Note),
                    "Descarcă versiunea " + semnal.UltimaVersiune, semnal.UrlPermis);
            else
                FereastraMesaj.Arata(this, "Actualizări", "Aveți ultima versiune (" + Program.Versiune + ").", null, null);
        }
    }
}
