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
import argparse, json, os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))   # stubs/ortak.py
from ortak import JsonIstek, calistir, govde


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


class Istek(JsonIstek):
    def do_POST(self):
        try:
            g = json.loads(govde(self) or b"{}")
            kod, v = karar(g) if isinstance(g, dict) else (400, {"durum": "hata", "mesaj": "JSON nesnesi değil."})
        except ValueError:
            g, kod, v = {}, 400, {"durum": "hata", "mesaj": "JSON okunamadı."}
        print(g.get("islem"), g.get("urun"), str(g.get("makine"))[:16], "->", v["durum"], flush=True)
        self.yanit(kod, v)


if __name__ == "__main__":
    a = argparse.ArgumentParser()
    a.add_argument("--port", type=int, default=0)
    calistir(Istek, a.parse_args().port)
