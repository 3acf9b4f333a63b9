#!/usr/bin/env python3
# Stand-in for SQL Server and its SQL Browser, on 127.0.0.1: loads each T-SQL script named on the
# command line into SQLite (a database named after its file; CREATE PROCEDURE batches are kept as
# procedures) and speaks the part of TDS that SqlClient uses. Logins are accepted unchecked.
import os, re, socketserver, sqlite3, struct, sys, threading

DBS, LOCK, COLL = {}, threading.Lock(), b'\x09\x04\xd0\x00\x34'

def bvar(s): return bytes([len(s)]) + s.encode('utf-16le')
def nvar(v): b = str(v).encode('utf-16le'); return struct.pack('<H', len(b)) + b
def token(t, body): return struct.pack('<BH', t, len(body)) + body
def done(status, rows=0): return struct.pack('<BHHQ', 0xFD, status, 0, rows)

def load(path):
    conn, procs = sqlite3.connect(':memory:', check_same_thread=False), {}
    for batch in re.split(r'(?im)^\s*GO\s*$', open(path).read()):
        m = re.match(r'\s*CREATE\s+PROC(?:EDURE)?\s+(\w+).*?\bAS\b(.*)', batch, re.I | re.S)
        if m: procs[m.group(1).lower()] = m.group(2)
        else: conn.executescript(batch)
    DBS[os.path.splitext(os.path.basename(path))[0]] = conn, procs

def query(db, sql, params):
    name = sql.strip().lower()
    if name == 'sp_databases':
        return ['DATABASE_NAME'], [(n,) for n in DBS]
    conn, procs = DBS[db]
    with LOCK:
        cur = conn.execute(procs.get(name, sql), params)
        return [d[0] for d in cur.description or ()], cur.fetchall()

def result(cols, rows):
    out = b''
    if cols:
        out = struct.pack('<BH', 0x81, len(cols)) + b''.join(
            struct.pack('<IHBH', 0, 1, 0xE7, 8000) + COLL + bvar(c) for c in cols)
        for row in rows:
            out += b'\xd1' + b''.join(b'\xff\xff' if v is None else nvar(v) for v in row)
    return out + done(0x10, len(rows))

def error(msg):
    m = msg.encode('utf-16le')
    body = struct.pack('<iBBH', 50000, 1, 16, len(m) // 2) + m + bvar('sqlserver') + bvar('') + struct.pack('<i', 1)
    return token(0xAA, body) + done(2)

def call(kind, body):
    if kind == 1:
        return body.decode('utf-16le'), {}
    n = struct.unpack_from('<H', body)[0]
    sql, params, i = body[2:2 + 2 * n].decode('utf-16le'), {}, 4 + 2 * n
    while i < len(body):  # NVARCHAR parameters: name, status, type, max length, collation, value
        k = body[i]
        name, i = body[i + 1:i + 1 + 2 * k].decode('utf-16le'), i + 2 * k + 10
        ln = struct.unpack_from('<H', body, i)[0]
        params[name.lstrip('@')], i = body[i + 2:i + 2 + ln].decode('utf-16le'), i + 2 + ln
    return sql, params

class TDS(socketserver.StreamRequestHandler):
    def handle(self):
        db = None
        while True:
            msg, last = b'', 0
            while not last:
                head = self.rfile.read(8)
                if len(head) < 8: return
                kind, last, size = head[0], head[1] & 1, struct.unpack('>H', head[2:4])[0]
                msg += self.rfile.read(size - 8)
            if kind == 0x12:  # pre-login: version, encryption not supported
                out = b'\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff\x0f\x00\x00\x00\x00\x00\x02'
            elif kind == 0x10:  # login: the database from the initial catalog
                o, n = struct.unpack_from('<HH', msg, 68)
                db = msg[o:o + 2 * n].decode('utf-16le')
                out = (token(0xE3, b'\x07\x05' + COLL + b'\x00') +
                       token(0xAD, b'\x01\x74\x00\x00\x04' + bvar('sqlserver') + b'\x0f\x00\x00\x00') + done(0))
            else:
                try: out = result(*query(db, *call(kind, msg[struct.unpack_from('<I', msg)[0]:])))
                except Exception as e: out = error(str(e))
            for i in range(0, len(out), 4088):
                part = out[i:i + 4088]
                self.wfile.write(struct.pack('>BBHHBB', 4, i + 4088 >= len(out), len(part) + 8, 0, 1, 0) + part)

class Browser(socketserver.BaseRequestHandler):
    def handle(self):
        data, sock = self.request
        if data[:1] == b'\x04':
            s = ('ServerName;%s;InstanceName;%s;IsClustered;No;Version;15.0.2000.5;tcp;%d;;'
                 % (os.uname().nodename, data[1:].rstrip(b'\0').decode(), tcp.server_address[1])).encode()
            sock.sendto(b'\x05' + struct.pack('<H', len(s)) + s, self.client_address)

for path in sys.argv[1:]: load(path)
socketserver.ThreadingTCPServer.daemon_threads = True
tcp = socketserver.ThreadingTCPServer(('127.0.0.1', 0), TDS)
threading.Thread(target=socketserver.UDPServer(('127.0.0.1', 1434), Browser).serve_forever, daemon=True).start()
tcp.serve_forever()
