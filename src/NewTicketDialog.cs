/*
 * Builds a modal, dark-themed form where the user picks or types a device and enters a short title
 * and a description. The caller supplies the device list and can prefill the device and the
 * description. After the form closes with OK, the caller reads the public Periph, Titre and Desc
 * controls. The confirm button closes the form only when both the title and the description hold
 * non-blank text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CrazySound {
    // Saisie d'un retour de l'utilisateur (périphérique, titre, description).
    internal class NewTicketDialog : Form {
        public ComboBox Periph;
        public TextBox Titre, Desc;
        /// <summary>
        /// Shared factory for the title and description boxes: a multi-line box gets a vertical
        /// scroll bar, a single-line box gets none.
        /// </summary>
        private static TextBox Box(bool multi) { return new TextBox { Multiline = multi, ScrollBars = multi ? ScrollBars.Vertical : ScrollBars.None,
            BackColor = Color.FromArgb(30, 32, 42), ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10) }; }
        public NewTicketDialog(IEnumerable<string> devices, string periph, string desc) {
            Text = "Nouveau ticket"; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(640, 560);
            BackColor = Theme.Bar; ForeColor = Theme.Text; Font = Theme.FUi;
            // The dark title bar needs a window handle, so it is applied when the handle is
            // created.
            HandleCreated += (s, e) => Native.DarkTitle(Handle);
            // Shows the pseudonym with the PC name in parentheses when a pseudonym is set,
            // otherwise only the PC name.
            string who = CsServer.Pseudo != "" ? CsServer.Pseudo + " (" + CsServer.PcName + ")" : CsServer.PcName;
            Controls.Add(new Label { Text = "Machine : " + who + "   ·   " + CsServer.Model, ForeColor = Theme.Dim, AutoSize = false, AutoEllipsis = true, Location = new Point(20, 16), Size = new Size(600, 18) });
            Controls.Add(new Label { Text = "Périphérique concerné", ForeColor = Theme.Dim, AutoSize = true, Location = new Point(20, 46) });
            // DropDown style lets the user type a device that is not in the list as well as pick
            // one.
            Periph = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, BackColor = Color.FromArgb(30, 32, 42), ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat,
                Location = new Point(20, 66), Width = 600, Font = new Font("Segoe UI", 10) };
            Periph.Items.Add("Général / plusieurs périphériques");
            foreach (string d in devices) Periph.Items.Add(d);
            // A null periph leaves the box empty.
            Periph.Text = periph ?? "";
            Controls.Add(Periph);
            Controls.Add(new Label { Text = "Titre (court)", ForeColor = Theme.Dim, AutoSize = true, Location = new Point(20, 104) });
            Titre = Box(false); Titre.SetBounds(20, 124, 600, 26); Titre.MaxLength = 200; Controls.Add(Titre);
            Controls.Add(new Label { Text = "Description (ce qui se passe, ce qui a été essayé)", ForeColor = Theme.Dim, AutoSize = true, Location = new Point(20, 162) });
            Desc = Box(true); Desc.SetBounds(20, 182, 600, 310); Desc.Text = desc ?? ""; Controls.Add(Desc);
            var ok = new PillButton("Créer le ticket", true, -1); var no = new PillButton("Annuler", false, -1);
            ok.Location = new Point(620 - ok.Width, 508); no.Location = new Point(ok.Left - 10 - no.Width, 508);
            // Whitespace-only text counts as empty, so the form stays open with a notice instead
            // of returning OK.
            ok.Click += (s, e) => { if (Titre.Text.Trim() == "" || Desc.Text.Trim() == "") { MessageBox.Show(this, "Titre et description sont obligatoires.", "Ticket", MessageBoxButtons.OK, MessageBoxIcon.Information); return; } DialogResult = DialogResult.OK; };
            no.Click += (s, e) => DialogResult = DialogResult.Cancel;
            Controls.Add(ok); Controls.Add(no);
            // Puts focus on the title and moves the caret to the end of any prefilled description.
            Shown += (s, e) => { Titre.Focus(); Desc.SelectionStart = Desc.TextLength; };
        }
    }
}
