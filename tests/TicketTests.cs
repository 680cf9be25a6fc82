/*
 * Starts the Python ticket server from stubs/tickets on a free loopback port for each test, with
 * its own database, and points Settings at it. It then exercises CsServer calls, the error codes
 * it leaves in State, the offline queue, the heartbeat and TicketsForm. TicketsForm is driven
 * through its private fields and methods. Dispose kills the server and blanks the key. CsServer's
 * state and heartbeat are static, so the heartbeat is started once per process and only woken
 * after that.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace CrazySound.Tests
{
    // Runs against the ticket server stand-in (stubs/tickets/server.py), started per test.
    public class TicketTests : IDisposable
    {
        const string Key = "test-key";
        readonly Process srv;

        public TicketTests()
        {
            TestEnv.Init();
            string dir = AppDomain.CurrentDomain.BaseDirectory, py;
            while (!File.Exists(py = Path.Combine(dir, "stubs", "tickets", "server.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            // Binding port 0 lets the OS pick a free port, and the listener is stopped again so
            // the server can bind to it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // The database file is named after the port in TestEnv.Dir, so each test starts with
            // an empty ticket list.
            srv = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" --port {1} --key {2} --db \"{3}/t{1}.db\"", py, port, Key, TestEnv.Dir))
                { UseShellExecute = false, RedirectStandardError = true });
            // Standard error is redirected and drained with an empty handler, so the server is not
            // blocked by a full pipe.
            srv.ErrorDataReceived += (s, e) => { };
            srv.BeginErrorReadLine();
            // Until keeps retrying while the connection is refused, since a throwing condition
            // counts as not ready yet.
            Until(() => { using (new TcpClient("127.0.0.1", port)) return true; });
            // The server address and key live under the settings "serveur" and "cle".
            Settings.Set("serveur", "http://127.0.0.1:" + port + "/");
            Settings.Set("cle", Key);
        }

        public void Dispose()
        {
            if (!srv.HasExited) { srv.Kill(); srv.WaitForExit(); }
            Settings.Set("cle", "");
        }

        // Pumps the UI until cond holds (an exception counts as not yet).
        static void Until(Func<bool> cond)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 10000)
            {
                // Exceptions are swallowed while waiting. The final check after 10 s runs
                // unguarded, so its exception or false result fails the test.
                try { if (cond()) return; } catch { }
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(cond());
        }

        static int NewTicket(string titre, string pc = "PC-TEST", string desc = "rien")
        {
            // ticket_new returns the new id, which is read as a string and parsed.
            return int.Parse(CsServer.Str(CsServer.Call("ticket_new", new D {
                { "nom_pc", pc }, { "titre", titre }, { "peripherique", "Casque" }, { "description", desc } }, null), "id"));
        }

        /// <summary>
        /// The third argument of Call is added to the query string, and the reply holds the ticket
        /// under "ticket".
        /// </summary>
        static D Ticket(int id) { return (D)CsServer.Call("ticket", null, "&id=" + id)["ticket"]; }

        static T F<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        static void Run(object o, string name, params object[] a) { o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, a); }

        static TicketsForm Open()
        {
            // The form gets a function that returns an empty list.
            var f = new TicketsForm(() => new List<string>());
            f.Show();
            return f;
        }

        [Fact]
        public void ListHidesResolvedUnlessAsked()
        {
            NewTicket("Ouvert");
            int done = NewTicket("Fini");
            CsServer.Call("ticket_statut", new D { { "id", done }, { "statut", "resolu" } }, null);
            using (var f = Open())
            {
                var list = F<ListBox>(f, "list");
                // Only the open ticket is listed at first, and the header shows it.
                Until(() => list.Items.Count == 1 && F<Label>(f, "head").Text.EndsWith("Ouvert"));
                F<Toggle>(f, "showAll").Checked = true;
                Until(() => list.Items.Count == 2);
                // With every ticket shown, the resolved one comes first, and State is 1 after
                // successful calls.
                Assert.Equal(done.ToString(), CsServer.Str((D)list.Items[0], "id"));
                Assert.Equal(1, CsServer.State);
            }
        }

        [Fact]
        public void ShowsTicketWithNotesAndAddsNote()
        {
            // Registers the machine AUTRE with the nickname Bob, so a note from it gets the header
            // "--- Bob, ".
            CsServer.Call("machine", new D { { "nom_pc", "AUTRE" }, { "pseudo", "Bob" },
                { "modele", "M" }, { "os", "O" }, { "peripheriques", new string[0] } }, null);
            int id = NewTicket("Grésille", "PC-TEST", "ligne1\nligne2");
            CsServer.Call("note_new", new D { { "ticket_id", id }, { "nom_pc", "AUTRE" }, { "texte", "vu" } }, null);
            using (var f = Open())
            {
                var notes = F<TextBox>(f, "notes");
                Until(() => notes.Text.StartsWith("--- Bob, "));
                Assert.Equal("#" + id + "  Grésille", F<Label>(f, "head").Text);
                // The description's line feeds are shown as CRLF in the TextBox.
                Assert.Equal("ligne1\r\nligne2", F<TextBox>(f, "desc").Text);
                F<TextBox>(f, "note").Text = " essai note ";
                // AddNote trims the text, posts it and clears the input box.
                Run(f, "AddNote");
                Until(() => notes.Text.Contains("\r\nessai note\r\n"));
                Assert.Equal("", F<TextBox>(f, "note").Text);
            }
        }

        [Fact]
        public void SetsEachStatus()
        {
            NewTicket("Statuts");
            using (var f = Open())
            {
                var meta = F<Label>(f, "meta");
                Until(() => meta.Text.StartsWith("ouvert"));
                // The status en_cours shows as "en cours". Resolving the only ticket hides it,
                // leaving "Aucun ticket".
                Run(f, "SetStatut", "en_cours");
                Until(() => meta.Text.StartsWith("en cours"));
                Run(f, "SetStatut", "ouvert");
                Until(() => meta.Text.StartsWith("ouvert"));
                Run(f, "SetStatut", "resolu");
                Until(() => F<Label>(f, "head").Text == "Aucun ticket");
            }
        }

        /// <summary>
        /// The heartbeat must start only once in the process. Later tests only set Wake to trigger
        /// a beat right away.
        /// </summary>
        static bool beating;
        static void Beat()
        {
            if (!beating) CsServer.StartHeartbeat();
            beating = true;
            CsServer.Wake.Set();
        }

        [Fact]
        public void NicknameKeptAndSentByHeartbeat()
        {
            int id = NewTicket("Pseudo", CsServer.PcName);
            string nick = "Léo " + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (var f = Open())
            {
                var box = F<TextBox>(f, "pseudo");
                box.Text = " " + nick + " ";
                // Calls Control's protected OnLeave on the box. The form then saves the trimmed
                // nickname under "pseudo".
                typeof(Control).GetMethod("OnLeave", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty });
            }
            Assert.Equal(nick, Settings.Get("pseudo", ""));
            Beat();
            // The heartbeat sends the nickname, and the server stores it on this PC's ticket.
            Until(() => CsServer.Str(Ticket(id), "pseudo") == nick);
        }

        [Fact]
        public void QueuedTicketReachesServer()
        {
            // A unique nickname makes the match below specific to this run.
            Settings.Set("pseudo", "Q" + Guid.NewGuid().ToString("N"));
            CsServer.Enqueue(new D { { "nom_pc", CsServer.PcName }, { "titre", "En attente" },
                { "peripherique", "" }, { "description", "hors ligne" } });
            // The ticket waits in the local queue until a heartbeat sends it, and the count then
            // drops to 0.
            Assert.Equal(1, CsServer.Pending());
            Beat();
            Until(() => {
                var t = (D)((ArrayList)CsServer.Call("tickets", null, "")["tickets"])[0];
                return CsServer.Str(t, "titre") == "En attente" && CsServer.Str(t, "pseudo") == CsServer.Pseudo && CsServer.Pending() == 0;
            });
        }

        [Fact]
        public void CallErrorsSetState()
        {
            // An error from a reachable server leaves State at 1, a refused key -2, a missing key
            // -3 and an unreachable server -1.
            var e = Assert.Throws<Exception>(() => CsServer.Call("ticket", null, "&id=999"));
            Assert.Equal("ticket introuvable", e.Message);
            Assert.Equal(1, CsServer.State);
            Func<string> fail = () => Assert.Throws<Exception>(() => CsServer.Call("tickets", null, "")).Message;
            Settings.Set("cle", "mauvaise");
            Assert.Equal("clé refusée", fail());
            Assert.Equal(-2, CsServer.State);
            Settings.Set("cle", "");
            Assert.Equal("clé absente", fail());
            Assert.Equal(-3, CsServer.State);
            Settings.Set("cle", Key);
            srv.Kill();
            srv.WaitForExit();
            Assert.StartsWith("serveur injoignable", fail());
            Assert.Equal(-1, CsServer.State);
        }

        [Fact]
        public void LocalAndStr()
        {
            // A UTC "yyyy-MM-dd HH:mm:ss" text comes back as local time in the format dd/MM/yyyy
            // HH:mm.
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
                CsServer.Local("2024-01-02 03:04:05"));
            // Text that is not a date is returned unchanged.
            Assert.Equal("hier", CsServer.Local("hier"));
            var old = Thread.CurrentThread.CurrentCulture;
            // Even under fr-FR, Str writes 1.5 as "1.5". Null values and missing keys both give
            // "".
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            var d = new D { { "n", 1.5 }, { "z", null } };
            string n = CsServer.Str(d, "n");
            Thread.CurrentThread.CurrentCulture = old;
            Assert.Equal("1.5", n);
            Assert.Equal("", CsServer.Str(d, "z") + CsServer.Str(d, "absent"));
        }
    }
}
