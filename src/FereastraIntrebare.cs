/*
 * Shows a modal question with an icon, a wrapping message and a row of buttons, and returns the
 * index of the button chosen. Arata builds the form, shows it and then reads the recorded index.
 * The dialog records a choice only through a button click. Closing it any other way makes Arata
 * return the cancel index.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ComprimaPDF {
    // Dialog de întrebare: iconiță + mesaj + butoane aliniate la dreapta.
    internal sealed class FereastraIntrebare : Form {
        /// <summary>
        /// -1 means no button was clicked.
        /// </summary>
        private int ales = -1;

        /// <summary>
        /// butonImplicit and anulare must be valid indices into butoane, and icon must be non-null.
        /// </summary>
        private FereastraIntrebare(string titlu, string mesaj, Icon icon,
            int butonImplicit, int anulare, string[] butoane) {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            Text = titlu;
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
                ColumnCount = 2,
                RowCount = 2,
                Padding = new Padding(14, 14, 14, 10),
                Dock = DockStyle.Fill
            };
            var pb = new PictureBox {
                Image = icon.ToBitmap(),
                SizeMode = PictureBoxSizeMode.AutoSize,
                Margin = new Padding(0, 0, 12, 12)
            };
            panou.Controls.Add(pb, 0, 0);
            var l = new Label {
                AutoSize = true,
                MaximumSize = new Size(500, 0),
                Text = mesaj,
                Margin = new Padding(0, 4, 0, 14)
            };
            panou.Controls.Add(l, 1, 0);

            var flow = new FlowLayoutPanel {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Fill,
                WrapContents = false,
                Margin = new Padding(0)
            };
            var b = new Button[butoane.Length];
            // The flow panel places the first added control at the right, so adding the buttons
            // from last to first shows them left to right in array order.
            for (int i = butoane.Length - 1; i >= 0; i--) {
                int idx = i;
                b[i] = new Button {
                    Text = butoane[i],
                    AutoSize = true,
                    MinimumSize = new Size(88, 26),
                    Padding = new Padding(6, 0, 6, 0),
                    Margin = new Padding(6, 0, 0, 0)
                };
                // idx is a copy made for each iteration, so each handler records its own button's
                // index.
                b[i].Click += (s, e) => { ales = idx; DialogResult = DialogResult.OK; };
                flow.Controls.Add(b[i]);
            }
            panou.Controls.Add(flow, 0, 1);
            panou.SetColumnSpan(flow, 2);
            AcceptButton = b[butonImplicit];
            CancelButton = b[anulare];
            // Esc clicks the cancel button, so this handler records its index. With buttons Da, Nu
            // and Anulează and anulare set to 2, Esc returns 2.
            b[anulare].DialogResult = DialogResult.None; // Esc prin Click, alegerea e tratată
            Controls.Add(panou);
            // Focus is set on Shown, when the button can receive it, so the default button starts
            // with keyboard focus.
            Shown += (s, e) => b[butonImplicit].Focus();
            ResumeLayout(false);
            PerformLayout();
        }

        // Indicele butonului ales; anulare dacă dialogul a fost închis fără alegere.
        public static int Arata(IWin32Window parinte, string titlu, string mesaj, Icon icon,
            int butonImplicit, int anulare, params string[] butoane) {
            using (var f = new FereastraIntrebare(titlu, mesaj, icon, butonImplicit, anulare, butoane)) {
                f.ShowDialog(parinte);
                // Closing from the title bar leaves ales at -1, and that is mapped to the cancel
                // index. In the same example, the result is still 2.
                return f.ales < 0 ? anulare : f.ales;
            }
        }
    }
}
