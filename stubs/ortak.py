"""Shared by the HTTP stand-ins in stubs/ (konusma, lisans, sinyal): the request body, the JSON answer,
and serving on 127.0.0.1 until the process that started the stand-in is gone. Python 3 standard library only."""
import json, os, threading, time
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler


def govde(istek):
    """The request body, sent with Content-Length or chunked (as .NET's PostAsJsonAsync sends it)."""
    if istek.headers.get("Transfer-Encoding", "").lower() != "chunked":
        return istek.rfile.read(int(istek.headers.get("Content-Length") or 0))
    b = b""
    while n := int(istek.rfile.readline().split(b";")[0], 16):
        b += istek.rfile.read(n)
        istek.rfile.readline()
    while istek.rfile.readline().strip():   # trailer lines up to the empty one
        pass
    return b



class JsonIstek(BaseHTTPRequestHandler):
    def yanit(self, kod, v):
        b = json.dumps(v, ensure_ascii=False).encode()
        self.send_response(kod)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(b)))
        self.send_header("Connection", "close")   # as HTTP/1.0 serves: else .NET may send the next request on it
        self.end_headers()
        self.wfile.write(b)

    def log_message(self, *a):
        pass


def sahipsiz_kapan():
    # Ends when the process that started it (the program, a test run, a shell) is gone, so no
    # stand-in is left behind holding its ports or inherited files.
    ata = os.getppid()
    while os.getppid() == ata:
        time.sleep(1)
    os._exit(0)


def calistir(istek, port):
    """Serves on 127.0.0.1:port (0 = a free one), its first stdout line "port N"."""
    sunucu = ThreadingHTTPServer(("127.0.0.1", port), istek)
    print("port", sunucu.server_address[1], flush=True)
    threading.Thread(target=sahipsiz_kapan, daemon=True).start()
    sunucu.serve_forever()
