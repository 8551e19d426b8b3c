#!/usr/bin/env python3
"""fota: stand-in for the update server, HTTP on 127.0.0.1, answering every question from the files in its folder.

    python3 fota.py [--port 8081] [--root FOLDER]      (FOLDER defaults to files/ beside this file)

The folder holds one folder per program or lamp model, named as the program asks for it:
    <root>/MelneNo/MelneNo_<version>.exe                          the program's builds
    <root>/<Model_Name>/CB_<version>.bin, DB_<version>.bin        a model's controller and driver firmware
The newest version is the highest by its file name; its date is the file's modification date (YYYY-MM-DD).

Queries (Global.ServerAction and Global.ServerFileName, infor.xml's ServerAction and ServerFileName; '+' in those
stands for '&'):
    GET /fota?action=sw&name=<program>            -> "<version>:<date>" of the newest build, NA when there is none
    GET /fota?action=fw&model=<Model_Name>         -> "<CB version>:<date>,<DB version>:<date>" (a missing board's
                                                      part is empty), NA for an unknown model
    GET /fota?action=file&model=<folder>&file=<name>  -> the bytes of <root>/<folder>/<name>.<ext>, 404 if none
"""
import argparse
import datetime
import os
import re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse


def newest(folder, prefix):
    """(version, date) of the highest <prefix><version>.<ext> in folder, or None."""
    best = None
    for name in os.listdir(folder) if os.path.isdir(folder) else []:
        m = re.fullmatch(re.escape(prefix) + r'(\d+(?:\.\d+)*)\.\w+', name)
        if m:
            key = tuple(int(p) for p in m.group(1).split('.'))
            if best is None or key > best[0]:
                best = (key, m.group(1), os.path.join(folder, name))
    if best is None:
        return None
    date = datetime.date.fromtimestamp(os.path.getmtime(best[2])).strftime('%Y-%m-%d')
    return best[1], date


class Handler(BaseHTTPRequestHandler):
    root = ''

    def answer(self, status, body, kind='text/plain'):
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        action = q.get('action', '')
        if url.path != '/fota':
            return self.answer(404, b'not found')
        if action == 'sw':
            name = os.path.basename(q.get('name', ''))
            found = newest(os.path.join(self.root, name), name + '_') if name else None
            return self.answer(200, ('"%s:%s"' % found if found else 'NA').encode())
        if action == 'fw':
            folder = os.path.join(self.root, os.path.basename(q.get('model', '')))
            if not q.get('model') or not os.path.isdir(folder):
                return self.answer(200, b'NA')
            parts = []
            for board in ('CB_', 'DB_'):
                found = newest(folder, board)
                parts.append('%s:%s' % found if found else '')
            return self.answer(200, ('"%s"' % ','.join(parts)).encode())
        if action == 'file':
            folder = os.path.join(self.root, os.path.basename(q.get('model', '')))
            name = os.path.basename(q.get('file', ''))
            for entry in sorted(os.listdir(folder)) if name and os.path.isdir(folder) else []:
                if os.path.splitext(entry)[0] == name:
                    with open(os.path.join(folder, entry), 'rb') as f:
                        return self.answer(200, f.read(), 'application/octet-stream')
            return self.answer(404, b'not found')
        return self.answer(400, b'unknown action')

    def log_message(self, fmt, *args):
        print('fota: ' + fmt % args, flush=True)


def main():
    parser = argparse.ArgumentParser(description='update server stand-in')
    parser.add_argument('--port', type=int, default=8081)
    parser.add_argument('--root', default=os.path.join(os.path.dirname(os.path.abspath(__file__)), 'files'))
    args = parser.parse_args()
    Handler.root = args.root
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    print('fota on http://127.0.0.1:%d/ from %s' % (args.port, args.root), flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
