#!/usr/bin/env python3
# Stand-in for the game's content update server, which cannot be reached. It serves a content
# folder given on the command line: GET .../contentversion.ashx answers one byte, the Version in
# that folder's Content.xml, and GET .../Content<N>.zip answers the folder zipped, for N equal to
# that version. Both are worked out from the folder on every request.
#   python3 stubs/update_server.py <content folder> [port]     (port 8080 unless given)
# Point the game at it with UNDRIUM_UPDATE_SERVER=http://127.0.0.1:<port>
import http.server, io, os, re, sys, zipfile
import xml.etree.ElementTree as ET

folder = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8080


def version():
    return int(ET.parse(os.path.join(folder, 'Content.xml')).getroot().findtext('Version'))


def zipped():
    data = io.BytesIO()
    with zipfile.ZipFile(data, 'w', zipfile.ZIP_DEFLATED) as archive:
        for root, _, files in os.walk(folder):
            for name in files:
                path = os.path.join(root, name)
                archive.write(path, os.path.relpath(path, folder))
    return data.getvalue()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        match = re.search(r'/Content(\d+)\.zip$', self.path)
        if self.path.endswith('/contentversion.ashx'):
            self.answer(bytes([version()]))
        elif match and int(match.group(1)) == version():
            self.answer(zipped())
        else:
            self.send_error(404)

    def answer(self, body):
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.HTTPServer(('127.0.0.1', port), Handler).serve_forever()
