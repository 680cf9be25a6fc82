# Stand-in for the program's own ticket web service (api.php), which is not available here.
# Same protocol, SQLite storage, bound to 127.0.0.1; the access key is given on the command line.
# python3 server.py --port 8765 --key SECRET --db tickets.db
import argparse, json, sqlite3, threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

SCHEMA = """
CREATE TABLE IF NOT EXISTS machine (nom_pc TEXT PRIMARY KEY, pseudo TEXT, modele TEXT, os TEXT,
    peripheriques TEXT, vu_le TEXT);
CREATE TABLE IF NOT EXISTS ticket (id INTEGER PRIMARY KEY AUTOINCREMENT, titre TEXT, statut TEXT,
    nom_pc TEXT, peripherique TEXT, description TEXT, cree_le TEXT, maj_le TEXT);
CREATE TABLE IF NOT EXISTS note (id INTEGER PRIMARY KEY AUTOINCREMENT, ticket_id INTEGER,
    nom_pc TEXT, texte TEXT, cree_le TEXT);
"""
STATUTS = ("ouvert", "en_cours", "resolu")


class Fail(Exception):
    def __init__(self, code, msg):
        super().__init__(msg)
        self.code = code


def now():
    return datetime.now(timezone.utc).strftime("%Y-%m-%d %H:%M:%S")


def text(body, key, need=True):
    v = body.get(key, "")
    if not isinstance(v, str) or (need and not v.strip()):
        raise Fail(400, "champ manquant : " + key)
    return v.strip()


def number(v, key):
    try:
        return int(v)
    except (TypeError, ValueError):
        raise Fail(400, "champ invalide : " + key)


def rows(db, sql, args=()):
    cur = db.execute(sql, args)
    names = [c[0] for c in cur.description]
    return [dict(zip(names, r)) for r in cur.fetchall()]


def find(db, tid):
    if not db.execute("SELECT 1 FROM ticket WHERE id = ?", (tid,)).fetchone():
        raise Fail(404, "ticket introuvable")


def act_machine(db, q, b):
    devs = b.get("peripheriques") or []
    if not isinstance(devs, list):
        raise Fail(400, "champ invalide : peripheriques")
    db.execute("INSERT OR REPLACE INTO machine VALUES (?, ?, ?, ?, ?, ?)",
               (text(b, "nom_pc"), text(b, "pseudo", False), text(b, "modele", False),
                text(b, "os", False), "\n".join(map(str, devs)), now()))
    return {"ok": True}


def act_tickets(db, q, b):
    where = "" if q.get("tous") == "1" else "WHERE t.statut <> 'resolu'"
    return {"tickets": rows(db, "SELECT t.id, t.titre, t.statut, m.pseudo, t.nom_pc, t.maj_le,"
                            " (SELECT COUNT(*) FROM note n WHERE n.ticket_id = t.id) AS notes"
                            " FROM ticket t LEFT JOIN machine m ON m.nom_pc = t.nom_pc "
                            + where + " ORDER BY t.maj_le DESC, t.id DESC")}


def act_ticket(db, q, b):
    tid = number(q.get("id"), "id")
    r = rows(db, "SELECT t.id, t.titre, t.statut, m.pseudo, t.nom_pc, m.modele, t.peripherique,"
             " t.description, t.cree_le FROM ticket t LEFT JOIN machine m ON m.nom_pc = t.nom_pc"
             " WHERE t.id = ?", (tid,))
    if not r:
        raise Fail(404, "ticket introuvable")
    r[0]["notes_liste"] = rows(db, "SELECT m.pseudo, n.nom_pc, n.texte, n.cree_le FROM note n"
                               " LEFT JOIN machine m ON m.nom_pc = n.nom_pc"
                               " WHERE n.ticket_id = ? ORDER BY n.id", (tid,))
    return {"ticket": r[0]}


def act_ticket_new(db, q, b):
    t = now()
    cur = db.execute("INSERT INTO ticket (titre, statut, nom_pc, peripherique, description, cree_le,"
                     " maj_le) VALUES (?, 'ouvert', ?, ?, ?, ?, ?)",
                     (text(b, "titre"), text(b, "nom_pc"), text(b, "peripherique", False),
                      text(b, "description"), t, t))
    return {"id": cur.lastrowid}


def act_note_new(db, q, b):
    tid = number(b.get("ticket_id"), "ticket_id")
    args = (tid, text(b, "nom_pc", False), text(b, "texte"), now())
    find(db, tid)
    cur = db.execute("INSERT INTO note (ticket_id, nom_pc, texte, cree_le) VALUES (?, ?, ?, ?)", args)
    db.execute("UPDATE ticket SET maj_le = ? WHERE id = ?", (args[3], tid))
    return {"id": cur.lastrowid}


def act_ticket_statut(db, q, b):
    tid = number(b.get("id"), "id")
    if b.get("statut") not in STATUTS:
        raise Fail(400, "statut invalide")
    find(db, tid)
    db.execute("UPDATE ticket SET statut = ?, maj_le = ? WHERE id = ?", (b["statut"], now(), tid))
    return {"ok": True}


GETS = {"tickets": act_tickets, "ticket": act_ticket}
POSTS = {"machine": act_machine, "ticket_new": act_ticket_new, "note_new": act_note_new,
         "ticket_statut": act_ticket_statut}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, code, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def handle_any(self, table):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            url = urlsplit(self.path)
            q = {k: v[0] for k, v in parse_qs(url.query).items()}
            if self.headers.get("X-Cle") != self.server.key:
                raise Fail(403, "clé refusée")
            if url.path != "/api.php" or q.get("action") not in table:
                raise Fail(400, "action inconnue")
            try:
                b = json.loads(body or b"{}")
            except ValueError:
                raise Fail(400, "JSON invalide")
            if not isinstance(b, dict):
                raise Fail(400, "JSON invalide")
            with self.server.lock, self.server.db as db:
                res = table[q["action"]](db, q, b)
            self.reply(200, res)
        except Fail as e:
            self.reply(e.code, {"erreur": str(e)})

    def do_GET(self):
        self.handle_any(GETS)

    def do_POST(self):
        self.handle_any(POSTS)


def main():
    p = argparse.ArgumentParser(description="Stand-in ticket server")
    p.add_argument("--port", type=int, default=8765)
    p.add_argument("--key", required=True)
    p.add_argument("--db", default="tickets.db")
    a = p.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    srv.key, srv.lock = a.key, threading.Lock()
    srv.db = sqlite3.connect(a.db, check_same_thread=False)
    srv.db.executescript(SCHEMA)
    srv.serve_forever()


if __name__ == "__main__":
    main()
