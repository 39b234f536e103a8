#!/usr/bin/env python3
# Stand-in for SQL Server, not SQL Server: a small TDS listener on 127.0.0.1 that hands each
# statement to one in-memory sqlite3 database. Sign-in is not checked.
# Usage: python3 stubs/sqlserver.py PORT FILE.sql...  (runs each file once, then serves)
import socketserver, sqlite3, struct, sys, threading

db = sqlite3.connect(':memory:', check_same_thread=False, isolation_level=None)
lock = threading.Lock()
COLL = b'\x09\x04\xd0\x00\x34'


def bv(s):
    b = s.encode('utf-16-le')
    return bytes([len(b) // 2]) + b


def done(status, count=0):
    return struct.pack('<BHHQ', 0xFD, status, 0, count)


def nv(v):
    if v is None:
        return b'\xff\xff'
    b = str(v).encode('utf-16-le')
    return struct.pack('<H', len(b)) + b


def run(sql, params):
    try:
        with lock:
            c = db.execute(sql, params)
            rows = c.fetchall()
    except Exception as e:
        m = str(e).encode('utf-16-le')
        body = struct.pack('<iBBH', 50000, 1, 16, len(m) // 2) + m + bv('stand-in') + b'\x00' + struct.pack('<i', 1)
        return struct.pack('<BH', 0xAA, len(body)) + body + done(2)
    if c.description is None:
        return done(0x10, max(c.rowcount, 0))
    out = struct.pack('<BH', 0x81, len(c.description))
    for col in c.description:
        out += struct.pack('<IHBH', 0, 1, 0xE7, 8000) + COLL + bv(col[0])
    for r in rows:
        out += b'\xd1' + b''.join(map(nv, r))
    return out + done(0x10, len(rows))


class Handler(socketserver.StreamRequestHandler):
    def read(self):
        data = b''
        while True:
            h = self.rfile.read(8)
            if len(h) < 8:
                return None, None
            kind, status, size = struct.unpack('>BBH', h[:4])
            data += self.rfile.read(size - 8)
            if status & 1:
                return kind, data

    def send(self, data):
        for i in range(0, len(data), 4000):
            part = data[i:i + 4000]
            self.wfile.write(struct.pack('>BBHI', 4, i + 4000 >= len(data), len(part) + 8, 0) + part)

    def handle(self):
        while True:
            kind, d = self.read()
            if kind is None:
                return
            if kind == 0x12:
                self.send(b'\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff\x10\x00\x00\x00\x00\x00\x02')
            elif kind == 0x10:
                ack = b'\x01\x74\x00\x00\x04' + bv('stand-in') + b'\x10\x00\x00\x00'
                self.send(b'\xe3\x08\x00\x07\x05' + COLL + b'\x00' + struct.pack('<BH', 0xAD, len(ack)) + ack + done(0))
            elif kind == 0x01:
                self.send(run(d[struct.unpack('<I', d[:4])[0]:].decode('utf-16-le'), {}))
            elif kind == 0x03:
                p = struct.unpack('<I', d[:4])[0] + 6
                values = []
                while p < len(d):
                    n = d[p] * 2
                    name = d[p + 1:p + 1 + n].decode('utf-16-le')
                    p += n + 12
                    size, = struct.unpack('<H', d[p - 2:p])
                    values.append((name.lstrip('@'), None if size == 0xFFFF else d[p:p + size].decode('utf-16-le')))
                    p += size % 0xFFFF
                self.send(run(values[0][1], dict(values[2:])))
            elif kind == 0x0E:  # transaction manager: 5 begin, 7 commit, 8 rollback
                t = d[struct.unpack('<I', d[:4])[0]]
                with lock:
                    db.execute({5: 'BEGIN', 7: 'COMMIT', 8: 'ROLLBACK'}[t])
                env = b'\x08\x08' + bytes(7) + b'\x01\x00' if t == 5 else bytes([t + 2, 0, 8]) + bytes(7) + b'\x01'
                self.send(struct.pack('<BH', 0xE3, len(env)) + env + done(0))


for f in sys.argv[2:]:
    db.executescript(open(f).read())
socketserver.ThreadingTCPServer.allow_reuse_address = True
server = socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Handler)
server.daemon_threads = True
print('ready', flush=True)
server.serve_forever()
