using System;
using System.Drawing;
using System.Windows.Forms;

namespace CrazySound
{
    /* Rename a device: new name, optionally in Windows too, or back to the original name. */
    class RenameDialog : Form
    {
        public TextBox Box;
        public Toggle Win;
        public bool Restore;

        public RenameDialog(DeviceInfo d)
        {
            Text = "Renommer"; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(480, 200);
            BackColor = Theme.Bar; ForeColor = Theme.Text; Font = Theme.FUi;
            HandleCreated += (s, e) => Native.DarkTitle(Handle);
            string orig = d.OrigDesc ?? d.Desc;
            Controls.Add(new Label { Text = "Nom affiché (d'origine : " + orig + ")", ForeColor = Theme.Dim, AutoSize = false, AutoEllipsis = true, Location = new Point(20, 16), Size = new Size(440, 18) });
            Box = new TextBox { Text = d.Display, BackColor = Color.FromArgb(30, 32, 42), ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10) };
            Box.SetBounds(20, 38, 440, 26);
            Win = new Toggle("Renommer aussi dans Windows", false) { Location = new Point(18, 78) };
            var ok = new PillButton("Renommer", true, -1);
            var no = new PillButton("Annuler", false, -1);
            ok.Location = new Point(460 - ok.Width, 146); no.Location = new Point(ok.Left - 10 - no.Width, 146);
            ok.Click += (s, e) => DialogResult = DialogResult.OK;
            no.Click += (s, e) => DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { Box, Win, ok, no });
            if (!string.IsNullOrEmpty(d.Alias) || orig != d.Desc)
            {
                var back = new PillButton("Nom d'origine", false, -1) { Location = new Point(20, 146) };
                back.Click += (s, e) => { Restore = true; DialogResult = DialogResult.OK; };
                Controls.Add(back);
            }
            Shown += (s, e) => { Box.Focus(); Box.SelectAll(); };
        }

        // Enter confirms and Escape cancels, as the dialog's buttons are not Buttons.
        protected override bool ProcessDialogKey(Keys k)
        {
            if (k == Keys.Enter) { DialogResult = DialogResult.OK; return true; }
            if (k == Keys.Escape) { DialogResult = DialogResult.Cancel; return true; }
            return base.ProcessDialogKey(k);
        }
    }
}
