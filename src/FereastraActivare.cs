/*
 * Shows a modal licence-status dialog and lets the user re-run the licence check from it. The
 * constructor builds a one-column auto-sized table of labels with a button row under it, then
 * fills the labels through Afiseaza. Afiseaza is public, so the owner can refresh an open window
 * with a newer result or a running check. The Verify button awaits the supplied delegate and
 * passes its result back into Afiseaza. Both the owner and the button therefore refresh the labels
 * in the same way.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ComprimaPDF {
    /// <summary>
    /// The constructor takes the result to show (null while the first check is pending), whether a
    /// check is already running, and the delegate that performs a new check.
    /// </summary>
    internal sealed class FereastraActivare : Form {
        private readonly Label lblStare;
        private readonly Label lblCod;
        private readonly Label lblValabil;
        private readonly Label lblVerificat;
        private readonly Label lblEroare;
        private readonly Button btnVerifica;
        private readonly Func<Task<RezultatLicenta>> verifica;

        public FereastraActivare(RezultatLicenta licenta, bool inCurs,
            Func<Task<RezultatLicenta>> verifica) {
            this.verifica = verifica;
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            Text = "Activare";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var panou = new TableLayoutPanel {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Padding = new Padding(16, 14, 16, 12),
                Dock = DockStyle.Fill,
            };
            // Eticheta appends each label to the single-column table, so the order of these calls
            // is the top-to-bottom order of the rows.
            lblStare = Eticheta(panou, new Padding(0, 0, 0, 8));
            lblCod = Eticheta(panou, new Padding(0, 0, 0, 4));
            lblValabil = Eticheta(panou, new Padding(0, 0, 0, 4));
            lblVerificat = Eticheta(panou, new Padding(0, 0, 0, 8));
            lblEroare = Eticheta(panou, new Padding(0, 0, 0, 8));
            lblEroare.ForeColor = Color.FromArgb(150, 40, 20);

            var butoane = new FlowLayoutPanel {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 4, 0, 0),
            };
            btnVerifica = new Button { AutoSize = true, MinimumSize = new Size(88, 0) };
            btnVerifica.Click += (s, e) => LaVerifica();
            // This button is both AcceptButton and CancelButton, and its DialogResult of OK closes
            // the modal dialog, so Enter and Esc both just close it.
            var btnInchide = new Button {
                Text = "Închide",
                AutoSize = true,
                MinimumSize = new Size(88, 0),
                DialogResult = DialogResult.OK
            };
            butoane.Controls.Add(btnVerifica);
            butoane.Controls.Add(btnInchide);
            panou.Controls.Add(butoane);
            AcceptButton = btnInchide;
            CancelButton = btnInchide;

            Controls.Add(panou);
            Afiseaza(licenta, inCurs);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// A MaximumSize of 520 wide and 0 high lets an auto-sized label wrap long text at 520
        /// pixels while its height grows freely.
        /// </summary>
        private static Label Eticheta(TableLayoutPanel t, Padding margine) {
            var l = new Label { AutoSize = true, MaximumSize = new Size(520, 0), Margin = margine };
            t.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// A null result shows placeholder text, and a code or type that is an empty string is
        /// shown as unavailable or left out. When inCurs is true, the button is disabled and shows
        /// the busy text.
        /// </summary>
        public void Afiseaza(RezultatLicenta l, bool inCurs) {
            // The await in LaVerifica can finish after the dialog has been closed and disposed, so
            // the update is skipped then.
            if (IsDisposed) return;
            lblStare.Text = "Stare: " + (l == null ? "se verifică…" : l.Mesaj);
            lblCod.Text = "Cod instalare: " +
                ((l != null && l.Cod.Length > 0) ? l.Cod : "indisponibil") +
                ((l != null && l.Tip.Length > 0) ? " (" + l.Tip + ")" : "");
            lblValabil.Text = "Valabilă până la: " +
                (l != null && l.ValabilPana.HasValue ? Licenta.DataLocala(l.ValabilPana.Value) : "—");
            lblVerificat.Text = "Verificată online la: " +
                (l != null && l.VerificatLa.HasValue ? Licenta.DataOraLocala(l.VerificatLa.Value) : "—");
            // An error takes precedence over a detail message, so only one of them is shown, on
            // the same label.
            if (l != null && l.Eroare != null)
                lblEroare.Text = "Ultima verificare: " + l.Eroare + ".";
            else if (l != null && l.Detaliu != null)
                lblEroare.Text = "Detalii: " + l.Detaliu + ".";
            else
                lblEroare.Text = "";
            // Hiding the empty label keeps it from taking space in the auto-sized layout.
            lblEroare.Visible = lblEroare.Text.Length > 0;
            btnVerifica.Text = inCurs ? "Se verifică…" : "Verifică activarea";
            btnVerifica.Enabled = !inCurs;
        }

        /// <summary>
        /// The button is disabled before the await so it cannot start a second check while one is
        /// running. Afiseaza with false re-enables it once the result arrives.
        /// </summary>
        private async void LaVerifica() {
            btnVerifica.Enabled = false;
            btnVerifica.Text = "Se verifică…";
            RezultatLicenta r = await verifica();
            Afiseaza(r, false);
        }
    }
}
