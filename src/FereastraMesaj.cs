/*
 * Builds and shows a fixed-size modal message dialog holding a wrapped message, an optional
 * clickable address, an optional row with an install code and a copy button, and an OK button. The
 * controls are stacked in a single-column, auto-sized table, so the window grows to fit whatever
 * rows are present. Arata builds the form, shows it over the given owner and disposes it once it
 * closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ComprimaPDF
{
    internal sealed class FereastraMesaj : Form
    {
        /// <summary>
        /// Passes null as the install code, so this overload never shows the code row.
        /// </summary>
        public FereastraMesaj(string titlu, string mesaj, string textLink, string adresa)
            : this(titlu, mesaj, textLink, adresa, null)
        {
        }

        // codInstalare != null afișează rândul cu codul de instalare + „Copiază".
        public FereastraMesaj(string titlu, string mesaj, string textLink, string adresa, string codInstalare)
        {
            // Layout stays suspended while the controls are added, then runs once through
            // ResumeLayout(false) and PerformLayout at the end.
            SuspendLayout();
            // Sizes are written for 96 dpi and scaled by the ratio of the screen's dpi to 96, so
            // on a 144 dpi screen the 520 px wrap width becomes about 780 px.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            Text = titlu;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // The form takes its size from its content, and GrowAndShrink together with
            // FixedDialog keeps the user from resizing it.
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;

            TableLayoutPanel tlp = new TableLayoutPanel();
            tlp.AutoSize = true; tlp.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlp.ColumnCount = 1;
            tlp.Padding = new Padding(16, 14, 16, 12);
            tlp.Dock = DockStyle.Fill;

            Label lblMesaj = new Label();
            lblMesaj.AutoSize = true;
            // A width of 520 with a height of 0 makes long text wrap at 520 px while the height
            // grows as needed.
            lblMesaj.MaximumSize = new Size(520, 0);
            lblMesaj.Text = mesaj;
            lblMesaj.Margin = new Padding(0, 0, 0, 10);
            tlp.Controls.Add(lblMesaj);

            // The link row appears only for a non-empty address, and its text falls back to the
            // address itself when textLink is empty.
            if (!String.IsNullOrEmpty(adresa)) {
                LinkLabel link = new LinkLabel();
                link.AutoSize = true;
                link.MaximumSize = new Size(520, 0);
                link.Text = String.IsNullOrEmpty(textLink) ? adresa : textLink;
                link.Margin = new Padding(0, 0, 0, 12);
                link.LinkClicked += delegate { DeschideAdresa(adresa); };
                tlp.Controls.Add(link);
            }

            // Rândul separat pentru codul de instalare + Copiază; doar dacă codInstalare != null.
            if (codInstalare != null) {
                FlowLayoutPanel rnd = new FlowLayoutPanel();
                rnd.AutoSize = true; rnd.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                rnd.WrapContents = false;
                rnd.Margin = new Padding(0, 0, 0, 12);
                Label lblCod = new Label();
                lblCod.AutoSize = true;
                // An empty code shows the placeholder word and adds no copy button, while a null
                // code skips this whole row.
                lblCod.Text = "Cod instalare: " + (codInstalare.Length > 0 ? codInstalare : "indisponibil");
                lblCod.Margin = new Padding(0, 6, 8, 0);
                rnd.Controls.Add(lblCod);
                if (codInstalare.Length > 0) {
                    Button copiaza = new Button();
                    copiaza.Text = "Copiază"; copiaza.AutoSize = true;
                    copiaza.Click += delegate {
                        // The button text changes to "Copiat" only if SetText succeeds. A busy
                        // clipboard (ExternalException) or a thread that is not STA
                        // (ThreadStateException) leaves the text unchanged and is swallowed.
                        try { Clipboard.SetText(codInstalare); copiaza.Text = "Copiat"; }
                        catch (System.Runtime.InteropServices.ExternalException) { }
                        catch (System.Threading.ThreadStateException) { }
                    };
                    rnd.Controls.Add(copiaza);
                }
                tlp.Controls.Add(rnd);
            }

            Button ok = new Button();
            ok.Text = "OK"; ok.DialogResult = DialogResult.OK;
            ok.AutoSize = true; ok.MinimumSize = new Size(88, 0);
            // In the single-column table, the right anchor pushes the button to the right edge of
            // its cell.
            ok.Anchor = AnchorStyles.Right;
            tlp.Controls.Add(ok);
            // Enter and Esc both close the dialog through the same button, so it always returns
            // DialogResult.OK.
            AcceptButton = ok; CancelButton = ok;

            Controls.Add(tlp);
            ResumeLayout(false);
            PerformLayout();
        }

        public static void Arata(IWin32Window parinte, string titlu, string mesaj, string textLink, string adresa)
        {
            Arata(parinte, titlu, mesaj, textLink, adresa, null);
        }

        public static void Arata(IWin32Window parinte, string titlu, string mesaj, string textLink, string adresa, string codInstalare)
        {
            // A form shown with ShowDialog is not disposed when it closes, so the using block
            // releases it once the modal loop returns.
            using (FereastraMesaj f = new FereastraMesaj(titlu, mesaj, textLink, adresa, codInstalare)) {
                f.ShowDialog(parinte);
            }
        }

        /// <summary>
        /// With UseShellExecute, the address opens in its default handler, such as the browser for
        /// a web address. A failure to start it is swallowed, so a click that fails leaves no
        /// trace.
        /// </summary>
        public static void DeschideAdresa(string adresa)
        {
            try {
                Process.Start(new ProcessStartInfo(adresa) { UseShellExecute = true });
            } catch (System.ComponentModel.Win32Exception) { }
            catch (InvalidOperationException) { }
        }
    }
}
