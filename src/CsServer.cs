using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CrazySound
{
    /* Client of the ticket server: one JSON request per call, a heartbeat thread, and a queue of
       tickets written while offline. */
    static class CsServer
    {
        // 0 connecting, 1 online, -1 offline, -2 key refused, -3 no key
        public static volatile int State = 0;
        public static string[] Devices = new string[0];
        public static readonly AutoResetEvent Wake = new AutoResetEvent(false);

        public static string Pseudo { get { return Settings.Get("pseudo", ""); } }
        public static readonly string PcName = Environment.MachineName;
        public static readonly string Model = ReadModel();
        public static readonly string Os = ReadOs();

        static readonly object pendingLock = new object();
        static readonly string PendingFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CrazySound", "tickets_en_attente.txt");

        static string Reg(string path, string a, string b)
        {
            using (var k = Registry.LocalMachine.OpenSubKey(path))
                return (k.GetValue(a) + " " + k.GetValue(b)).Trim();
        }

        static string ReadModel()
        {
            try
            {
                const string dmi = "/sys/class/dmi/id/";
                if (File.Exists(dmi + "sys_vendor"))
                    return (File.ReadAllText(dmi + "sys_vendor").Trim() + " " + File.ReadAllText(dmi + "product_name").Trim()).Trim();
                return Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer", "SystemProductName");
            }
            catch { return ""; }
        }

        static string ReadOs()
        {
            try
            {
                if (File.Exists("/etc/os-release"))
                    return File.ReadAllLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME=")).Substring(12).Trim('"');
                return Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "CurrentBuild");
            }
            catch { return Environment.OSVersion.ToString(); }
        }

        public static void StartHeartbeat()
        {
            new Thread(() =>
            {
                while (true)
                {
                    // No Settings.Load here: it empties the shared map while the UI thread reads
                    // it (Rebuild wakes this loop, then reads settings). Call sets State on each
                    // outcome, "no key" included.
                    try
                    {
                        SendPending();
                        Call("machine", new Dictionary<string, object> { { "nom_pc", PcName }, { "pseudo", Pseudo },
                            { "modele", Model }, { "os", Os }, { "peripheriques", Devices ?? new string[0] } }, "");
                    }
                    catch { }
                    Wake.WaitOne(60000);
                }
            }) { IsBackground = true, Name = "CsServer" }.Start();
        }

        public static Dictionary<string, object> Call(string action, Dictionary<string, object> body, string query)
        {
            string key = Settings.Get("cle", "");
            if (key == "") { State = -3; throw new Exception("clé absente"); }
            var req = (HttpWebRequest)WebRequest.Create(Settings.Get("serveur", "https://tickets.example").TrimEnd('/') + "/api.php?action=" + action + query);
            req.Timeout = req.ReadWriteTimeout = 10000;
            req.Headers["X-Cle"] = key;
            var js = new JavaScriptSerializer();
            string text;
            int code = 200;
            try
            {
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(js.Serialize(body));
                    req.Method = "POST";
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = data.Length;
                    using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                using (var resp = req.GetResponse()) text = Read(resp);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                var resp = (HttpWebResponse)ex.Response;
                if (resp.StatusCode == HttpStatusCode.Forbidden) { resp.Close(); State = -2; throw new Exception("clé refusée"); }
                code = (int)resp.StatusCode;
                using (resp) text = Read(resp);
            }
            catch (Exception ex) { State = -1; throw new Exception("serveur injoignable : " + ex.Message); }
            // The server answered, so it is online even when it reports an error.
            State = 1;
            Dictionary<string, object> d = null;
            try { d = js.Deserialize<Dictionary<string, object>>(text); } catch { }
            if (d != null && Str(d, "erreur") != "") throw new Exception(Str(d, "erreur"));
            if (code != 200 || d == null) throw new Exception("erreur du serveur (" + code + ")");
            return d;
        }

        static string Read(WebResponse r)
        {
            using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        public static string Local(string utc)
        {
            DateTime t;
            return DateTime.TryParseExact(utc, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out t)
                ? t.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) : utc;
        }

        static string[] PendingLines()
        {
            lock (pendingLock) return File.Exists(PendingFile) ? File.ReadAllLines(PendingFile, Encoding.UTF8) : new string[0];
        }

        public static int Pending() { return PendingLines().Length; }

        public static void Enqueue(Dictionary<string, object> body)
        {
            lock (pendingLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PendingFile));
                File.AppendAllText(PendingFile, new JavaScriptSerializer().Serialize(body) + "\n", new UTF8Encoding(false));
            }
        }

        // Sends queued tickets oldest first, outside the lock; only this thread removes lines.
        // A ticket the server refuses (it answered, State 1) is dropped, so it cannot block the
        // queue; any other failure stops here and keeps it.
        static void SendPending()
        {
            string ln;
            while ((ln = PendingLines().FirstOrDefault()) != null)
            {
                try { Call("ticket_new", new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(ln), ""); }
                catch { if (State != 1) throw; }
                lock (pendingLock) File.WriteAllLines(PendingFile, PendingLines().Skip(1).ToArray(), new UTF8Encoding(false));
            }
        }
    }
}
