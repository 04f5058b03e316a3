#!/usr/bin/env python3
"""Stand-in for the patch and news server that the launcher reaches at its built-in address.

    python3 stubs/server.py [port] [game folder] [news file]

GET /manifest.json   the manifest, computed from the game folder at each request
                     (Version from the folder's .version file; dotfiles are not served)
GET /files/<path>    a game file, with Range support
GET /feed.json       the launcher feed, built from the news file at each request
GET /thumbs/<name>   a thumbnail PNG of stubs/thumbs
It builds the stand-in game client, game/metin2client.exe, from metin2client.cs when it is missing.
"""
import hashlib, json, os, subprocess, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

HERE = os.path.dirname(os.path.abspath(__file__))
PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
GAME = os.path.realpath(sys.argv[2] if len(sys.argv) > 2 else os.path.join(HERE, 'game'))
NEWS = sys.argv[3] if len(sys.argv) > 3 else os.path.join(HERE, 'news.json')
THUMBS = os.path.join(HERE, 'thumbs')


def manifest():
    files = []
    for root, dirs, names in os.walk(GAME):
        dirs[:] = sorted(d for d in dirs if not d.startswith('.'))
        for name in sorted(n for n in names if not n.startswith('.')):
            full = os.path.join(root, name)
            with open(full, 'rb') as f:
                data = f.read()
            files.append({'Path': os.path.relpath(full, GAME).replace(os.sep, '/'),
                          'Size': len(data), 'Hash': hashlib.sha256(data).hexdigest()})
    version = os.path.join(GAME, '.version')
    return {'Version': int(open(version).read()) if os.path.exists(version) else 1, 'Files': files}


def feed(host):
    with open(NEWS, encoding='utf-8') as f:
        data = json.load(f)
    news = sorted(data.pop('News'), key=lambda n: n['Date'], reverse=True)[:3]  # newest first
    for n in news:
        n['Thumb'] = 'http://%s/thumbs/%s' % (host, n['Thumb'])
    data['Cards'] = news
    return data


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = unquote(self.path.split('?')[0])
        if path == '/manifest.json':
            return self.send(200, json.dumps(manifest()).encode(), 'application/json')
        if path == '/feed.json':
            return self.send(200, json.dumps(feed(self.headers['Host'])).encode(), 'application/json')
        for prefix, folder in (('/files/', GAME), ('/thumbs/', THUMBS)):
            full = os.path.realpath(os.path.join(folder, path[len(prefix):]))
            if path.startswith(prefix) and full.startswith(folder + os.sep) and os.path.isfile(full):
                return self.send_file(full)
        self.send(404, b'not found', 'text/plain')

    def send_file(self, full):
        with open(full, 'rb') as f:
            data = f.read()
        ranged = self.headers.get('Range', '')
        if not ranged.startswith('bytes='):
            return self.send(200, data, 'application/octet-stream')
        self.log_message('Range %s', ranged)
        first, _, last = ranged[6:].partition('-')
        start, end = int(first), int(last) if last else len(data) - 1
        if start >= len(data):
            return self.send(416, b'', 'text/plain', {'Content-Range': 'bytes */%d' % len(data)})
        self.send(206, data[start:end + 1], 'application/octet-stream',
                  {'Content-Range': 'bytes %d-%d/%d' % (start, end, len(data))})

    def send(self, code, body, kind, headers={}):
        self.send_response(code)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        for name, value in headers.items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)


if __name__ == '__main__':
    client = os.path.join(HERE, 'game', 'metin2client.exe')
    if not os.path.exists(client):
        subprocess.run(['mcs', '-out:' + client, os.path.join(HERE, 'metin2client.cs')], check=True)
    server = ThreadingHTTPServer(('127.0.0.1', PORT), Handler)
    print('stub server on http://127.0.0.1:%d serving %s' % (PORT, GAME), flush=True)
    server.serve_forever()
