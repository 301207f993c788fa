/*
 * Shows a modal, always-on-top dialog that names the document being signed and collects the card
 * PIN in a masked box. It returns the typed text when the user confirms and null otherwise.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VeltaNix
{
    // Boîte de dialogue de saisie du code PIN, avec nom du document pour que
    // l'utilisateur sache ce qu'il signe exactement.
    internal static class PinDialog
    {
        /// <summary>
        /// Returns the PIN, which may be an empty string, only when the dialog ends with OK.
        /// Annuler, Escape or closing the window gives Cancel and so null, which lets callers tell
        /// a cancellation from an empty entry.
        /// </summary>
        public static string Ask(string docTitle)
        {
            Form f = new Form();
            f.Text = "TelreVik Connect — signature par carte d'identité";
            f.ClientSize = new Size(420, 165);
            f.StartPosition = FormStartPosition.CenterScreen;
            f.TopMost = true;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false; f.MinimizeBox = false;

            Label lab = new Label();
            lab.Text = "Signature du document :\r\n" + docTitle + "\r\n\r\nCode PIN de votre carte d'identité :";
            lab.Location = new Point(15, 12); lab.Size = new Size(390, 70);
            f.Controls.Add(lab);

            TextBox tb = new TextBox();
            tb.UseSystemPasswordChar = true;
            // The box itself refuses input beyond 12 characters.
            tb.MaxLength = 12;
            tb.Location = new Point(15, 90); tb.Size = new Size(180, 24);
            f.Controls.Add(tb);

            Button ok = new Button();
            ok.Text = "Signer"; ok.DialogResult = DialogResult.OK;
            ok.Location = new Point(215, 88);
            f.Controls.Add(ok);
            // Enter triggers Signer and Escape triggers Annuler because they are set as the accept
            // and cancel buttons.
            f.AcceptButton = ok;

            Button ko = new Button();
            ko.Text = "Annuler"; ko.DialogResult = DialogResult.Cancel;
            ko.Location = new Point(305, 88);
            f.Controls.Add(ko);
            f.CancelButton = ko;

            // Once the form is on screen, it is brought forward and the caret is placed in the PIN
            // box so the user can type at once.
            f.Shown += delegate { f.Activate(); tb.Focus(); };

            DialogResult r = f.ShowDialog();
            // The PIN is read before the form is disposed, and the box is blanked first.
            string pin = tb.Text;
            tb.Text = "";
            f.Dispose();
            return r == DialogResult.OK ? pin : null;
        }
    }
}
