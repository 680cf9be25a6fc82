/*
 * Shows a Windows Forms window that lists support tickets from a server, displays the selected
 * ticket's details and notes, and lets the user add notes, change a ticket's status or create
 * tickets. Every server request goes through Async, which runs the call on a thread-pool thread
 * and posts either the result or the error message back to the UI thread. Reload fetches the list
 * and reselects the ticket in curId, and that selection makes Show fetch its details. AddNote,
 * SetStatut and NewTicket send changes and then reload. curId is the shared state that links
 * selection, detail fetches and the actions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CrazySound
{
    class TicketsForm : Form
    {
        ListBox list;
        Label head, meta, netInfo;
        TextBox desc, notes, note, pseudo, keyBox;
        PillButton bNew, bRefresh, bWeb, bNote, bOpen, bProgress, bDone, bKey;
        Toggle showAll;
        /// <summary>
        /// Last list returned by Reload; the ListBox items are these same dictionary objects, so a
        /// row can be reselected by reference.
        /// </summary>
        List<Dictionary<string, object>> tickets = new List<Dictionary<string, object>>();
        /// <summary>
        /// Id of the ticket shown on the right, or 0 when none; AddNote and SetStatut do nothing
        /// while it is 0 or less.
        /// </summary>
        int curId = 0;
        /// <summary>
        /// Called each time the new-ticket dialog opens, to supply its device names.
        /// </summary>
        readonly Func<List<string>> devices;

        /// <summary>
        /// Rows are drawn on one line, vertically centred and cut with an ellipsis; '&amp;' is
        /// shown literally instead of as a mnemonic.
        /// </summary>
        const TextFormatFlags DrawFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

        /// <summary>
        /// Read-only boxes take the card background and editable ones a darker fill; only
        /// multi-line boxes get a vertical scroll bar.
        /// </summary>
        static TextBox Box(bool multi, bool ro)
        {
            return new TextBox { Multiline = multi, ReadOnly = ro, ScrollBars = multi ? ScrollBars.Vertical : ScrollBars.None,
                BackColor = ro ? Theme.Card : Color.FromArgb(30, 32, 42), ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10) };
        }

        public TicketsForm(Func<List<string>> devs)
        {
            devices = devs;
            Text = "CrazySound - tickets";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1060, 680);
            MinimumSize = new Size(900, 560);
            BackColor = Theme.Bar; ForeColor = Theme.Text; Font = Theme.FUi;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            HandleCreated += (s, e) => Native.DarkTitle(Handle);

            // machine identity
            Controls.Add(new Label { Text = "Cette machine :", ForeColor = Theme.Dim, AutoSize = true,
                Location = new Point(20, 22) });
            pseudo = Box(false, false); pseudo.SetBounds(120, 18, 170, 26);
            pseudo.Text = CsServer.Pseudo;
            Controls.Add(pseudo);
            // The nickname is saved only when its trimmed text differs from the stored setting,
            // and only then is CsServer.Wake signalled.
            pseudo.Leave += (s, e) => {
                if (pseudo.Text.Trim() != Settings.Get("pseudo", "")) {
                    Settings.Set("pseudo", pseudo.Text.Trim());
                    CsServer.Wake.Set();
                }
            };
            Controls.Add(new Label { Text = "(" + CsServer.PcName + ")", ForeColor = Theme.Faint, AutoSize = true,
                Location = new Point(296, 22) });
            showAll = new Toggle("Résolus aussi", false) { Location = new Point(420, 17), BackColor = Theme.Bar };
            showAll.CheckedChanged += (s, e) => Reload();
            bRefresh = new PillButton("Actualiser", false, 7) { BackColor = Theme.Bar };
            bWeb = new PillButton("Sur le web", false, 8) { BackColor = Theme.Bar };
            bNew = new PillButton("Nouveau ticket", true, -1) { BackColor = Theme.Bar };
            bRefresh.Click += (s, e) => { CsServer.Wake.Set(); Reload(); };
            // The id query is appended only while a ticket is shown; failure to start the browser
            // is ignored.
            bWeb.Click += (s, e) => { try { Process.Start("https://tickets.example/tickets.php" + (curId > 0 ? "?id=" + curId : "")); } catch { } };
            bNew.Click += (s, e) => NewTicket(null, null);
            Controls.Add(showAll); Controls.Add(bRefresh); Controls.Add(bWeb); Controls.Add(bNew);

            netInfo = new Label { AutoSize = false, Location = new Point(20, 54), Size = new Size(700, 20),
                ForeColor = Theme.Dim };
            Controls.Add(netInfo);
            // The key box and its button stay hidden until ShowNet sees key state -2 or -3.
            keyBox = Box(false, false); keyBox.UseSystemPasswordChar = true; keyBox.Visible = false;
            Controls.Add(keyBox);
            bKey = new PillButton("Enregistrer la clé", false, -1) { BackColor = Theme.Bar, Visible = false };
            // A blank key is ignored. After saving, the box is emptied, State is reset to 0 and
            // Wake is signalled; the reload then reruns ShowNet, which hides these controls unless
            // the state is again -2 or -3.
            bKey.Click += (s, e) => {
                if (keyBox.Text.Trim() != "") {
                    Settings.Set("cle", keyBox.Text.Trim());
                    keyBox.Text = ""; CsServer.State = 0; CsServer.Wake.Set(); Reload();
                }
            };
            Controls.Add(bKey);

            // left: ticket list
            list = new ListBox { DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 50, BackColor = Theme.Card,
                ForeColor = Theme.Text, BorderStyle = BorderStyle.None, IntegralHeight = false };
            list.DrawItem += DrawItem;
            // Also fires when Reload sets the selection, which is how the detail pane is refreshed
            // after every reload.
            list.SelectedIndexChanged += (s, e) => {
                var t = list.SelectedItem as Dictionary<string, object>;
                if (t != null) Show(int.Parse(CsServer.Str(t, "id")));
            };
            Controls.Add(list);

            // right: detail
            head = new Label { Font = Theme.FName, AutoSize = false, AutoEllipsis = true };
            meta = new Label { ForeColor = Theme.Dim, AutoSize = false, AutoEllipsis = true };
            desc = Box(true, true);
            notes = Box(true, true);
            note = Box(true, false);
            bNote = new PillButton("Ajouter la note", false, -1) { BackColor = Theme.Bar };
            bOpen = new PillButton("Ouvert", false, -1) { BackColor = Theme.Bar };
            bProgress = new PillButton("En cours", false, -1) { BackColor = Theme.Bar };
            bDone = new PillButton("Résolu", false, -1) { BackColor = Theme.Bar };
            bNote.Click += (s, e) => AddNote();
            bOpen.Click += (s, e) => SetStatut("ouvert");
            bProgress.Click += (s, e) => SetStatut("en_cours");
            bDone.Click += (s, e) => SetStatut("resolu");
            foreach (Control c in new Control[] { head, meta, desc, notes, note, bNote, bOpen, bProgress, bDone })
                Controls.Add(c);
            Resize += (s, e) => DoLayout();
            // Layout and the first load wait for Shown, so sizes are final and the window handle
            // that BeginInvoke needs exists.
            Shown += (s, e) => { DoLayout(); Reload(); };
        }

        void DoLayout()
        {
            int w = ClientSize.Width, h = ClientSize.Height;
            bNew.Location = new Point(w - 20 - bNew.Width, 14);
            bWeb.Location = new Point(bNew.Left - 8 - bWeb.Width, 14);
            bRefresh.Location = new Point(bWeb.Left - 8 - bRefresh.Width, 14);
            keyBox.SetBounds(360, 52, 260, 24);
            bKey.Location = new Point(630, 48);

            list.SetBounds(20, 84, 380, h - 104);
            int rx = 418, rw = w - rx - 20;
            head.SetBounds(rx, 84, rw, 24);
            meta.SetBounds(rx, 110, rw, 20);
            // 290 px go to the header rows and the note editor, and the rest is split between
            // description and notes; at 1060x680, mid = (680-290)/2 = 195, giving desc 136-331,
            // notes 339-534, note 540-606 and buttons at 618.
            int mid = (h - 140 - 150) / 2;
            desc.SetBounds(rx, 136, rw, mid);
            notes.SetBounds(rx, 144 + mid, rw, mid);
            note.SetBounds(rx, h - 140, rw, 66);
            bNote.Location = new Point(rx, h - 62);
            bDone.Location = new Point(w - 20 - bDone.Width, h - 62);
            bProgress.Location = new Point(bDone.Left - 8 - bProgress.Width, h - 62);
            bOpen.Location = new Point(bProgress.Left - 8 - bOpen.Width, h - 62);
        }

        /// <summary>
        /// Any unknown or empty status falls back to "ouvert" and red.
        /// </summary>
        static string StatutLabel(string s) { switch (s) { case "en_cours": return "en cours"; case "resolu": return "résolu"; default: return "ouvert"; } }
        static Color StatutColor(string s) { switch (s) { case "en_cours": return Theme.Orange; case "resolu": return Theme.Green; default: return Theme.Red; } }

        void DrawItem(object sender, DrawItemEventArgs e)
        {
            // Index is -1 when the list has no items, so there is nothing to draw.
            if (e.Index < 0) return;
            var t = (Dictionary<string, object>)list.Items[e.Index];
            bool sel = (e.State & DrawItemState.Selected) != 0;
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(sel ? Color.FromArgb(44, 40, 78) : Theme.Card))
                g.FillRectangle(b, e.Bounds);
            string statut = CsServer.Str(t, "statut");
            using (var b = new SolidBrush(StatutColor(statut)))
                g.FillEllipse(b, e.Bounds.X + 10, e.Bounds.Y + 12, 8, 8);
            Theme.Draw(g, "#" + CsServer.Str(t, "id") + "  " + CsServer.Str(t, "titre"), Theme.FBtn,
                new Rectangle(e.Bounds.X + 26, e.Bounds.Y + 5, e.Bounds.Width - 32, 20), Theme.Text, DrawFlags);
            // The author falls back to the PC name when the nickname is empty.
            string who = CsServer.Str(t, "pseudo"); if (who == "") who = CsServer.Str(t, "nom_pc");
            string notes = CsServer.Str(t, "notes");
            // The note count is left out when it is "" or "0"; "1" gives "1 note" and "3" gives "3
            // notes".
            Theme.Draw(g, StatutLabel(statut) + "  ·  " + who + (notes != "" && notes != "0" ? "  ·  " + notes + " note" + (notes == "1" ? "" : "s") : "") + "  ·  " + CsServer.Local(CsServer.Str(t, "maj_le")),
                Theme.FSub, new Rectangle(e.Bounds.X + 26, e.Bounds.Y + 26, e.Bounds.Width - 32, 18), Theme.Dim, DrawFlags);
            using (var pen = new Pen(Theme.Border))
                g.DrawLine(pen, e.Bounds.X, e.Bounds.Bottom - 1, e.Bounds.Right, e.Bounds.Bottom - 1);
        }

        // ---- network, off the UI thread ----
        void Async(Func<object> work, Action<object> done)
        {
            // Exceptions from work become their message. On error, done is not called and ShowNet
            // shows the message instead. If posting back fails, for example after the form is
            // closed, the result is dropped.
            ThreadPool.QueueUserWorkItem(delegate {
                object r = null; string err = null;
                try { r = work(); } catch (Exception ex) { err = ex.Message; }
                try {
                    this.BeginInvoke((Action)delegate {
                        if (err != null) { ShowNet(err); return; }
                        done(r);
                    });
                } catch { }
            });
        }

        void ShowNet(string err)
        {
            int st = CsServer.State, p = CsServer.Pending();
            // -3 means no key on this machine and -2 a refused key; both show the key entry
            // controls.
            bool needKey = st == -2 || st == -3;
            netInfo.ForeColor = st == 1 && err == null ? Theme.Green : Theme.Orange;
            // Green "connected" only when State is 1 and this call had no error; otherwise it is
            // orange, with the error text in the offline case and any count of queued unsent
            // tickets appended.
            netInfo.Text = (st == 1 && err == null ? "Connecté au serveur CrazySound" :
                            st == -3 ? "Clé d'accès absente sur cette machine :" :
                            st == -2 ? "Clé d'accès refusée :" :
                            "Hors ligne" + (err != null ? " (" + err + ")" : ""))
                + (p > 0 ? "   ·   " + p + " ticket(s) en attente d'envoi" : "");
            // The label is narrowed to 330 px so it ends before the key box at x=360.
            netInfo.Width = needKey ? 330 : 700;
            keyBox.Visible = bKey.Visible = needKey;
        }

        void Reload()
        {
            // The toggle is read on the UI thread before queuing, because the work delegate runs
            // on another thread.
            bool all = showAll.Checked;
            Async(delegate { return CsServer.Call("tickets", null, all ? "&tous=1" : ""); }, delegate(object r) {
                ShowNet(null);
                // A reply without a "tickets" array yields an empty list.
                var arr = ((Dictionary<string, object>)r)["tickets"] as ArrayList;
                tickets = arr == null ? new List<Dictionary<string, object>>() : arr.Cast<Dictionary<string, object>>().ToList();
                // curId is captured here because setting the selection below calls Show, which
                // changes it.
                int keep = curId;
                list.BeginUpdate();
                list.Items.Clear();
                foreach (var t in tickets) list.Items.Add(t);
                list.EndUpdate();
                // The previous ticket is matched by its id as a string. Otherwise the first row is
                // selected, or the pane is cleared when the list is empty.
                var found = tickets.FirstOrDefault(t => CsServer.Str(t, "id") == keep.ToString());
                if (found != null) list.SelectedItem = found;
                else if (list.Items.Count > 0) list.SelectedIndex = 0;
                else Clear();
            });
        }

        void Clear() { curId = 0; head.Text = "Aucun ticket"; meta.Text = ""; desc.Text = ""; notes.Text = ""; }

        void Show(int id)
        {
            // curId is set before the request, so a late reply for an earlier selection fails the
            // curId != id check below and is dropped.
            curId = id;
            Async(delegate { return CsServer.Call("ticket", null, "&id=" + id); }, delegate(object r) {
                var t = ((Dictionary<string, object>)r)["ticket"] as Dictionary<string, object>;
                if (t == null || curId != id) return;
                string who = CsServer.Str(t, "pseudo"), pc = CsServer.Str(t, "nom_pc");
                head.Text = "#" + id + "  " + CsServer.Str(t, "titre");
                meta.Text = StatutLabel(CsServer.Str(t, "statut")) + "  ·  " + (who != "" ? who + " (" + pc + ")" : pc) + "  ·  "
                    + CsServer.Str(t, "modele") + (CsServer.Str(t, "peripherique") != "" ? "  ·  " + CsServer.Str(t, "peripherique") : "")
                    + "  ·  créé le " + CsServer.Local(CsServer.Str(t, "cree_le"));
                meta.ForeColor = StatutColor(CsServer.Str(t, "statut"));
                // CRLF is first turned into LF so existing pairs are not doubled, then every LF
                // becomes CRLF, which a multi-line TextBox needs to break lines.
                desc.Text = CsServer.Str(t, "description").Replace("\r\n", "\n").Replace("\n", "\r\n");
                var sb = new StringBuilder();
                var nl = t["notes_liste"] as ArrayList;
                if (nl != null) foreach (var n in nl) {
                    Dictionary<string, object> nd = (Dictionary<string, object>)n;
                    // The note author falls back from nickname to PC name, then to "web".
                    string by = CsServer.Str(nd, "pseudo"); if (by == "") by = CsServer.Str(nd, "nom_pc"); if (by == "") by = "web";
                    sb.Append("--- " + by + ", " + CsServer.Local(CsServer.Str(nd, "cree_le"))
                          + "\r\n" + CsServer.Str(nd, "texte").Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n\r\n");
                }
                notes.Text = sb.Length > 0 ? sb.ToString() : "(pas encore de note)";
            });
        }

        void AddNote()
        {
            if (curId <= 0 || note.Text.Trim() == "") return;
            // Text and id are captured, so a selection change while the request runs still posts
            // to the right ticket; the note box is cleared only on success.
            string txt = note.Text.Trim(); int id = curId;
            Async(delegate { return CsServer.Call("note_new", new Dictionary<string, object> {
                    { "ticket_id", id }, { "nom_pc", CsServer.PcName }, { "texte", txt } }, null); },
                  delegate(object r) { note.Text = ""; Show(id); Reload(); });
        }

        void SetStatut(string s)
        {
            if (curId <= 0) return;
            int id = curId;
            // Reload afterwards refreshes the list, reselects curId and so refetches the details
            // with the new status.
            Async(delegate { return CsServer.Call("ticket_statut", new Dictionary<string, object> {
                    { "id", id }, { "statut", s } }, null); },
                  delegate(object r) { Reload(); });
        }

        // opens the new ticket dialog, optionally pre-filled
        public void NewTicket(string periph, string text)
        {
            // The dialog is modal; the device list is fetched on the UI thread before it opens.
            using (var dlg = new NewTicketDialog(devices(), periph, text))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var body = new Dictionary<string, object> {
                    { "nom_pc", CsServer.PcName }, { "titre", dlg.Titre.Text.Trim() },
                    { "peripherique", dlg.Periph.Text.Trim() }, { "description", dlg.Desc.Text.Trim() } };
                // If sending fails, the ticket is queued with CsServer.Enqueue and the exception
                // is rethrown, so Async reports it through ShowNet, whose pending count then
                // includes it.
                Func<object> work = delegate {
                    try { return CsServer.Call("ticket_new", body, null); }
                    catch { CsServer.Enqueue(body); throw; }   // offline: saved for later
                };
                // On success, curId takes the returned id, so Reload selects the new ticket.
                Async(work, delegate(object r) { curId = int.Parse(CsServer.Str((Dictionary<string, object>)r, "id")); Reload(); });
            }
        }
    }
}
