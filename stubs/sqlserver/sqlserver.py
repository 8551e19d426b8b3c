#!/usr/bin/env python3
"""sqlserver: stand-in for the SQL Server of engineer mode, speaking enough TDS 7.4 on 127.0.0.1 for
System.Data.SqlClient under Mono, and storing rows for real in SQLite (one file per database).

    python3 sqlserver.py [--settings sqlserver.ini] [--port N] [--folder DIR]     serve
    python3 sqlserver.py [--settings ...] [--folder DIR] --list Database.Table   print a table's rows

Settings (sqlserver.ini beside this file): the port, the SQL login it accepts (user, password), its databases, the
folder of their SQLite files, and the schema files run into a database at start (CREATE TABLE ... if not there).
What it speaks: pre-login without encryption; LOGIN7 checked against the settings (error 18456 otherwise); SQL
batches; RPC sp_executesql with NVARCHAR/VARCHAR/INT parameters; transaction manager requests (begin, commit,
rollback). T-SQL is turned into SQLite: [Db].[dbo].[Table] -> Db.Table (each database is attached under its name),
brackets dropped, GETDATE() -> the server's local time, @name -> :name.
"""
import argparse
import configparser
import os
import re
import socketserver
import sqlite3
import struct
import sys

HERE = os.path.dirname(os.path.abspath(__file__))
SETTINGS = None


# --- T-SQL to SQLite ---

def to_sqlite(sql):
    sql = re.sub(r'\[(\w+)\]\.\[dbo\]\.\[(\w+)\]', r'\1.\2', sql)
    sql = re.sub(r'(?i)\b(\w+)\.dbo\.(\w+)', r'\1.\2', sql)
    sql = re.sub(r'(?i)\[dbo\]\.|\bdbo\.', '', sql)
    sql = re.sub(r'\[(\w+)\]', r'\1', sql)
    sql = re.sub(r'(?i)GETDATE\(\)', "datetime('now','localtime')", sql)
    sql = re.sub(r'(?i)CREATE TABLE (?!IF NOT EXISTS)', 'CREATE TABLE IF NOT EXISTS ', sql)
    return re.sub(r'@(\w+)', r':\1', sql)


def open_database(database):
    folder = SETTINGS['folder']
    os.makedirs(folder, exist_ok=True)
    db = sqlite3.connect(os.path.join(folder, database + '.db'), isolation_level=None, check_same_thread=False)
    for other in SETTINGS['databases']:
        if other != database:
            db.execute('ATTACH DATABASE ? AS %s' % other, (os.path.join(folder, other + '.db'),))
    return db


# --- TDS encoding ---

def b_varchar(text):
    data = text.encode('utf-16-le')
    return bytes([len(text)]) + data


def us_varchar(text):
    return struct.pack('<H', len(text)) + text.encode('utf-16-le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def envchange(kind, new, old):
    return token(0xE3, bytes([kind]) + new + old)


def done(status=0, curcmd=0, rows=0, kind=0xFD):
    return bytes([kind]) + struct.pack('<HHQ', status, curcmd, rows)


def error(number, message, state=1, severity=14):
    body = struct.pack('<iBB', number, state, severity) + us_varchar(message) + b_varchar('sqlserver') + b_varchar('') + struct.pack('<i', 1)
    return token(0xAA, body)


class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def u8(self):
        return self.take(1)[0]

    def u16(self):
        return struct.unpack('<H', self.take(2))[0]

    def u32(self):
        return struct.unpack('<I', self.take(4))[0]

    def b_varchar(self):
        return self.take(self.u8() * 2).decode('utf-16-le')

    def skip_all_headers(self):
        total = struct.unpack('<I', self.data[self.pos:self.pos + 4])[0]
        self.pos += total

    def value(self):
        """One TYPE_INFO and its value (the types SqlClient sends for strings and integers)."""
        kind = self.u8()
        if kind in (0xE7, 0xEF, 0xA7, 0xAF):
            maxlen = self.u16()
            self.take(5)
            wide = kind in (0xE7, 0xEF)
            if maxlen == 0xFFFF:
                total = struct.unpack('<Q', self.take(8))[0]
                if total == 0xFFFFFFFFFFFFFFFF:
                    return None
                data = b''
                while True:
                    size = self.u32()
                    if size == 0:
                        break
                    data += self.take(size)
            else:
                size = self.u16()
                if size == 0xFFFF:
                    return None
                data = self.take(size)
            return data.decode('utf-16-le' if wide else 'latin-1')
        if kind == 0x26:
            self.u8()
            size = self.u8()
            return int.from_bytes(self.take(size), 'little', signed=True) if size else None
        if kind in (0x38, 0x34, 0x30, 0x7F):
            size = {0x30: 1, 0x34: 2, 0x38: 4, 0x7F: 8}[kind]
            return int.from_bytes(self.take(size), 'little', signed=True)
        raise ValueError('parameter type 0x%02X not spoken here' % kind)


class Connection(socketserver.BaseRequestHandler):
    def send(self, kind, payload):
        size = 4096
        chunks = [payload[i:i + size - 8] for i in range(0, len(payload), size - 8)] or [b'']
        for i, chunk in enumerate(chunks):
            status = 0x01 if i == len(chunks) - 1 else 0x00
            self.request.sendall(struct.pack('>BBHHBB', kind, status, len(chunk) + 8, 0, i + 1, 0) + chunk)

    def receive(self):
        message, kind = b'', None
        while True:
            header = self.read(8)
            if header is None:
                return None, None
            kind, status, length = header[0], header[1], struct.unpack('>H', header[2:4])[0]
            message += self.read(length - 8) or b''
            if status & 0x01:
                return kind, message

    def read(self, n):
        data = b''
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def handle(self):
        self.db = None
        self.transaction = 0
        while True:
            kind, message = self.receive()
            if kind is None:
                break
            if kind == 0x12:
                self.send(0x04, self.prelogin())
            elif kind == 0x10:
                reply, ok = self.login(message)
                self.send(0x04, reply)
                if not ok:
                    break
            elif self.db is None:
                break
            elif kind == 0x01:
                r = Reader(message)
                r.skip_all_headers()
                self.send(0x04, self.run(r.data[r.pos:].decode('utf-16-le'), {}, 0xFD))
            elif kind == 0x03:
                self.send(0x04, self.rpc(message))
            elif kind == 0x0E:
                self.send(0x04, self.transaction_request(message))
            elif kind == 0x06:
                self.send(0x04, done(0x0020))
        if self.db is not None:
            self.db.close()

    def prelogin(self):
        options = [(0x00, bytes([11, 0, 0x0B, 0xB8, 0, 0])), (0x01, bytes([0x02])), (0x02, b'\0'),
                   (0x03, b''), (0x04, b'\0')]
        offset = len(options) * 5 + 1
        head, body = b'', b''
        for kind, data in options:
            head += struct.pack('>BHH', kind, offset + len(body), len(data))
            body += data
        return head + b'\xff' + body

    def login(self, message):
        r = Reader(message)
        fields = []
        r.pos = 36
        for _ in range(9):
            fields.append((r.u16(), r.u16()))
        packet_size = struct.unpack('<I', message[8:12])[0]

        def text(index):
            offset, length = fields[index]
            return message[offset:offset + length * 2]

        user = text(1).decode('utf-16-le')
        password = bytes((((b ^ 0xA5) & 0x0F) << 4) | ((b ^ 0xA5) >> 4) for b in text(2)).decode('utf-16-le')
        database = text(8).decode('utf-16-le') or SETTINGS['databases'][0]
        if user != SETTINGS['user'] or password != SETTINGS['password']:
            return error(18456, "Login failed for user '%s'." % user) + done(0x0002), False
        if database not in SETTINGS['databases']:
            return error(4060, 'Cannot open database "%s" requested by the login. The login failed.' % database) + done(0x0002), False
        self.db = open_database(database)
        reply = envchange(1, b_varchar(database), b_varchar('master'))
        reply += envchange(7, bytes([5, 0x09, 0x04, 0xD0, 0x00, 0x34]), b'\0')
        reply += envchange(4, b_varchar(str(packet_size)), b_varchar('4096'))
        reply += token(0xAD, bytes([1]) + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar('sqlserver stand-in') + bytes([11, 0, 0, 0]))
        return reply + done(), True

    def run(self, sql, params, kind):
        try:
            cursor = self.db.execute(to_sqlite(sql), params)
            rows = cursor.rowcount if cursor.rowcount > 0 else 0
            return done(0x0010 if rows else 0, 0xC3 if rows else 0xC1, rows, kind)
        except sqlite3.Error as e:
            return error(208 if 'no such table' in str(e) else 102, str(e), severity=16) + done(0x0002, 0, 0, kind)

    def rpc(self, message):
        r = Reader(message)
        r.skip_all_headers()
        name_length = r.u16()
        procedure = r.u16() if name_length == 0xFFFF else r.take(name_length * 2).decode('utf-16-le')
        r.u16()
        params = []
        while r.pos < len(r.data):
            name = r.b_varchar()
            r.u8()
            params.append((name.lstrip('@'), r.value()))
        if procedure not in (10, 'sp_executesql') or not params:
            return error(2812, 'Could not find stored procedure.', severity=16) + done(0x0002, 0, 0, 0xFE)
        values = {name: value for name, value in params[2:]}
        reply = self.run(params[0][1], values, 0xFF)
        status = 1 if reply[0] == 0xAA else 0
        return reply + bytes([0x79]) + struct.pack('<i', status) + done(0, 0xE0, 0, 0xFE)

    def transaction_request(self, message):
        r = Reader(message)
        r.skip_all_headers()
        request = r.u16()
        old = struct.pack('<Q', self.transaction)
        if request == 5:
            self.db.execute('BEGIN')
            self.transaction += 1
            return envchange(8, bytes([8]) + struct.pack('<Q', self.transaction), b'\0') + done()
        if request == 7:
            self.db.execute('COMMIT')
            return envchange(9, b'\0', bytes([8]) + old) + done()
        if request == 8:
            self.db.execute('ROLLBACK')
            return envchange(10, b'\0', bytes([8]) + old) + done()
        return error(3906, 'Transaction request %d not spoken here.' % request, severity=16) + done(0x0002)


class Server(socketserver.ThreadingMixIn, socketserver.TCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    global SETTINGS
    parser = argparse.ArgumentParser(description='SQL Server stand-in')
    parser.add_argument('--settings', default=os.path.join(HERE, 'sqlserver.ini'))
    parser.add_argument('--port', type=int)
    parser.add_argument('--folder')
    parser.add_argument('--list')
    args = parser.parse_args()

    ini = configparser.ConfigParser()
    ini.optionxform = str
    ini.read(args.settings)
    base = os.path.dirname(os.path.abspath(args.settings))
    server = ini['server']
    SETTINGS = {'user': server['user'], 'password': server['password'],
                'databases': [d.strip() for d in server['databases'].split(',')],
                'folder': args.folder or os.path.join(base, server.get('folder', 'data'))}

    for database, schema in (ini['schema'].items() if 'schema' in ini else []):
        db = open_database(database)
        with open(os.path.join(base, schema)) as f:
            db.executescript(to_sqlite(re.sub(r'--[^\n]*', '', f.read())))
        db.close()

    if args.list:
        database, table = args.list.split('.')
        db = open_database(database)
        cursor = db.execute('SELECT * FROM %s' % table)
        print('\t'.join(c[0] for c in cursor.description))
        for row in cursor:
            print('\t'.join('' if v is None else str(v) for v in row))
        return

    port = args.port or server.getint('port', 14330)
    print('sqlserver on 127.0.0.1:%d, files in %s' % (port, SETTINGS['folder']), flush=True)
    Server(('127.0.0.1', port), Connection).serve_forever()


if __name__ == '__main__':
    sys.exit(main())
