/*
 * Runs when the window is first shown and works through up to three stages. It first looks up the
 * latest release if no version info was supplied, then downloads the file on a worker thread, then
 * checks the SHA-256 hash (when one is known) and the signature. The only link between the UI
 * thread and that work is the volatile anulat flag. The download callback polls the flag, and
 * LaAfisare checks it after each stage. Any failure or cancellation goes through one cleanup path,
 * which deletes what was downloaded and closes the window with Cancel.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ComprimaPDF {
    // Fereastra de progres pentru descărcarea instalatorului Ghostscript:
    // rulează muncile de rețea într-un task, arată progresul descărcării și
    // permite anularea (butonul, Esc sau închiderea ferestrei). La anulare
    // sau eroare fișierul descărcat se șterge înainte să se închidă.
    internal sealed class FereastraDescarcare : Form {
        private readonly Label eticheta;
        private readonly ProgressBar bara;
        private readonly Button anuleaza;
        private InfoVersiuneGs info;
        /// <summary>
        /// This flag is volatile because the download runs on a pool thread and reads it through
        /// the () =&gt; anulat callback.
        /// </summary>
        private volatile bool anulat;
        /// <summary>
        /// This flag is set only by Incheie. Until then, FormClosing turns every close attempt into
        /// a cancellation request.
        /// </summary>
        private bool terminat;

        public string CaleInstalator;   // setat la DialogResult.OK
        public string Eroare;           // mesajul erorii; null la anulare

        public FereastraDescarcare(InfoVersiuneGs info) {
            this.info = info;
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            Text = "Descarc Ghostscript";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(480, 130);
            eticheta = new Label();
            eticheta.SetBounds(16, 14, 448, 40);
            eticheta.Text = "Caut ultima versiune pe GitHub (Artifex Software)…";
            bara = new ProgressBar();
            bara.SetBounds(16, 58, 448, 20);
            bara.Style = ProgressBarStyle.Marquee;
            anuleaza = new Button();
            anuleaza.Text = "Anulează";
            anuleaza.SetBounds(374, 92, 90, 28);
            anuleaza.Click += (s, e) => CereAnularea();
            Controls.Add(eticheta);
            Controls.Add(bara);
            Controls.Add(anuleaza);
            KeyPreview = true;
            KeyDown += (s, k) => { if (k.KeyCode == Keys.Escape) CereAnularea(); };
            FormClosing += (s, k) => { if (!terminat) { k.Cancel = true; CereAnularea(); } };
            ResumeLayout(false);
            Shown += LaAfisare;
        }

        /// <summary>
        /// Cancelling does not close the window. It only raises the flag, and the running stage has
        /// to notice it. Repeated requests, or requests after the work has finished, are ignored.
        /// </summary>
        private void CereAnularea() {
            if (anulat || terminat) return;
            anulat = true;
            anuleaza.Enabled = false;
            eticheta.Text = "Se anulează…";
        }

        /// <summary>
        /// terminat must be set before DialogResult, because assigning DialogResult closes the
        /// modal form and FormClosing would otherwise cancel that close.
        /// </summary>
        private void Incheie(DialogResult rezultat) {
            terminat = true;
            DialogResult = rezultat;
        }

        private async void LaAfisare(object sender, EventArgs e) {
            // This holds the downloaded file's path once DescarcaFisier returns, so the catch
            // blocks can delete it. It is still null if the failure comes earlier.
            string marturie = null;
            try {
                if (info == null)
                    info = await Task.Run(() => Descarcare.CitesteUltimaVersiune());
                if (anulat) throw new OperationCanceledException();
                eticheta.Text = "Descarc " + info.NumeFisier + " (" + Compresor.Marime(info.Marime)
                    + "), Ghostscript " + Ghostscript.Formateaza(info.Versiune) + ", de pe github.com…";
                bara.Style = ProgressBarStyle.Continuous;
                bara.Maximum = 1000;
                // Progress is created on the UI thread, so Report from the worker reaches the bar
                // on the UI thread. The value is clamped to the bar's 0–1000 range.
                var progres = new Progress<int>(p => bara.Value = Math.Max(0, Math.Min(1000, p)));
                string folder = Descarcare.FolderTemporar();
                InfoVersiuneGs vArtefact = info;
                // This keeps the last reported value so that only changes in steps of a thousandth
                // are posted. For example, 512 of 2048 bytes gives 250, and further chunks are
                // skipped until the value reaches 251. An unknown total of 0 or less leaves the
                // bar at zero.
                int ultima = -1;
                marturie = await Task.Run(() => Descarcare.DescarcaFisier(vArtefact, folder, (primit, total) => {
                    if (total <= 0) return;
                    int p = (int)(primit * 1000 / total);
                    if (p != ultima) { ultima = p; ((IProgress<int>)progres).Report(p); }
                }, () => anulat));
                if (anulat) throw new OperationCanceledException();
                eticheta.Text = "Verific suma SHA-256 și semnătura digitală (Artifex Software)…";
                bara.Style = ProgressBarStyle.Marquee;
                // The path and expected hash are copied into locals for the worker lambda. Without
                // an expected hash, only the signature is checked.
                string calePentruVerificare = marturie, shaAsteptat = vArtefact.Sha256;
                await Task.Run(() => {
                    if (shaAsteptat != null) Descarcare.VerificaSha256(calePentruVerificare, shaAsteptat);
                    Descarcare.VerificaSemnatura(calePentruVerificare);
                });
                // A cancellation that arrives during verification still discards the file, even if
                // the checks passed.
                if (anulat) throw new OperationCanceledException();
                CaleInstalator = marturie;
                Incheie(DialogResult.OK);
            }
            catch (OperationCanceledException) {
                Descarcare.StergeDescarcarea(marturie);
                Eroare = null;
                Incheie(DialogResult.Cancel);
            }
            catch (Exception ex) {
                Descarcare.StergeDescarcarea(marturie);
                Eroare = ex.Message;
                Incheie(DialogResult.Cancel);
            }
        }
    }
}
