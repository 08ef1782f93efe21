#!/usr/bin/env python3
"""Stand-in for the licence server (Core/Lisans.cs, Selvabex/Lisanslama/LisansMotoru.cs). It always refuses:
no trial, no valid key, nothing to release. It signs nothing and holds no key.

Start:  python3 stubs/lisans/lisans.py [--port N]
        (0 or none = a free port; the first stdout line is "port N",
        then one line per request: "<islem> <urun> <makine> -> <durum>")
Point the program at it:  JALTERIA_LISANS_URL=http://127.0.0.1:N/api.php
Listens on 127.0.0.1 only; ends when the process that started it ends. Python 3 standard library only.

POST (any path) with the JSON LisansMotoru.GonderAsync sends; the answer carries durum and mesaj of
its Yanit record (and an empty makineler for a refused key), never belirtec, tasima or imza.
"""
import argparse, json, os, threading, time
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler


def karar(g):
    """The refusal for one request: (status, answer)."""
    i = g.get("islem")
    if not g.get("urun") or not g.get("makine"):
        return 400, {"durum": "hata", "mesaj": "Eksik istek: ürün ve makine gerekli."}
    if i == "deneme":
        # A virtual machine is told so (LisansMotoru shows SanalMakine); any other machine gets no trial.
        if g.get("sanal") == 1:
            return 200, {"durum": "sanal", "mesaj": "Sanal makinede deneme verilmiyor."}
        return 200, {"durum": "red", "mesaj": "Bu makineye deneme süresi verilemiyor."}
    if i in ("etkinlestir", "dogrula"):
        if not str(g.get("anahtar") or "").strip():
            return 200, {"durum": "hata", "mesaj": "Lisans anahtarı boş."}
        return 200, {"durum": "gecersiz", "mesaj": "Lisans anahtarı geçersiz.", "makineler": []}
    if i == "birak":
        return 200, {"durum": "yok", "mesaj": "Bu makinede bırakılacak etkinleştirme yok."}
    return 400, {"durum": "hata", "mesaj": "Bilinmeyen işlem."}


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


class Istek(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            g = json.loads(govde(self) or b"{}")
            kod, v = karar(g) if isinstance(g, dict) else (400, {"durum": "hata", "mesaj": "JSON nesnesi değil."})
        except ValueError:
            g, kod, v = {}, 400, {"durum": "hata", "mesaj": "JSON okunamadı."}
        print(g.get("islem"), g.get("urun"), str(g.get("makine"))[:16], "->", v["durum"], flush=True)
        b = json.dumps(v).encode()
        self.send_response(kod)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(b)))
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


if __name__ == "__main__":
    a = argparse.ArgumentParser()
    a.add_argument("--port", type=int, default=0)
    sunucu = ThreadingHTTPServer(("127.0.0.1", a.parse_args().port), Istek)
    print("port", sunucu.server_address[1], flush=True)
    threading.Thread(target=sahipsiz_kapan, daemon=True).start()
    sunucu.serve_forever()
