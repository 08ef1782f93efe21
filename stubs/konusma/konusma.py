#!/usr/bin/env python3
"""Stand-in for the speech service SelvabexKonusma (Selvabex/Konusma/KonusmaIstemcisi.cs): subtitles and
dubbing for CallMotoru.

Started by the program: SELVABEX_KONUSMA_EXE=<repo>/stubs/konusma/konusma.py (this file is executable;
KonusmaIstemcisi starts it as "<file> --port N", N = Ayarlar.KonusmaServisPortu).
By hand:  python3 stubs/konusma/konusma.py [--port N]
          (0 or none = a free port; the first stdout line is "port N"; WAV files go to <temp>/selvabex-konusma)
Listens on 127.0.0.1 only; ends when the process that started it ends. Python 3 standard library; /seslendir needs Debian's espeak-ng.

GET  /saglik                      {"durum": "hazir", "oturum": n, "pid": ...}
POST /basla {oturum, sesPortu, dil, ceviriler, altyaziDili}
                                  listens on 127.0.0.1:sesPortu for the engine's 16 kHz mono s16le audio
GET  /altyazi?oturum=..&son=N     {"son", "satirlar": [{id, metin, ceviri}], "taslak": {no, metin, ceviri}|null,
                                  "sessizMs"}. Speech recognition is beyond a stand-in: each line reports what
                                  it measured of one stretch of sound (start, length, level, pitch by zero crossings).
POST /dur {oturum}                closes the session and its audio port
POST /sesler/hazirla              checks espeak-ng and its voices
POST /seslendir {metin, dil, ses} espeak-ng speaks the text to a WAV: {"wav": path, "sure": seconds}
"""
import argparse, array, json, math, os, shutil, socket, subprocess, sys, tempfile, threading, time, wave
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))   # stubs/ortak.py
from ortak import JsonIstek, calistir, govde
from urllib.parse import urlparse, parse_qs

ORNEK = 16000                  # samples per second of the engine's audio
KARE = ORNEK // 50             # 20 ms frames
ESIK_DB = -50                  # a frame above this level counts as sound
SESSIZ_KAPAT = 25              # 500 ms of quiet ends a stretch
EN_UZUN = 150                  # a stretch is cut after 3 s of sound
KALIP = {                      # a measured stretch of sound, in the languages the line is asked in
    "tr": "{t} anında ses: {s} sn, ortalama {d} dBFS, yaklaşık {h} Hz",
    "en": "Sound at {t}: {s} s, average {d} dBFS, about {h} Hz",
    "de": "Ton bei {t}: {s} s, im Mittel {d} dBFS, etwa {h} Hz",
    "ar": "صوت عند {t}: {s} ث، متوسط {d} dBFS، حوالي {h} Hz",
}


def metin(dil, bas, sure, db, hz):
    s = f"{sure:.1f}"
    return KALIP[dil].format(t=f"{int(bas) // 60}:{int(bas) % 60:02}", s=s.replace(".", ",") if dil in ("tr", "de") else s,
                             d=round(db), h=round(hz))


class Oturum:
    def __init__(self, port, dil, ceviriler):
        self.dil = dil if dil in KALIP else "tr"
        self.ceviriler = [c for c in ceviriler if c in KALIP and c != self.dil]
        self.kilit = threading.Lock()
        self.satirlar, self.no, self.parca, self.onceki, self.kareler = [], 0, None, 0, 0
        self.son_ses = time.monotonic()
        self.dinleyici = socket.create_server(("127.0.0.1", port))
        self.baglantilar = []
        threading.Thread(target=self.kabul, daemon=True).start()

    def kabul(self):
        while True:
            try:
                b, _ = self.dinleyici.accept()
            except OSError:
                return
            self.baglantilar.append(b)
            threading.Thread(target=self.oku, args=(b,), daemon=True).start()

    def oku(self, b):
        artik = b""
        with b:
            while True:
                try:
                    v = b.recv(65536)
                except OSError:
                    v = b""
                if not v:
                    with self.kilit:   # the stream ended: what was still sounding is a line too
                        if self.parca: self.bitir()
                    return
                artik += v
                n = len(artik) // (2 * KARE) * 2 * KARE
                for i in range(0, n, 2 * KARE):
                    self.kare(array.array("h", artik[i:i + 2 * KARE]))
                artik = artik[n:]

    def kare(self, a):
        if sys.byteorder == "big": a.byteswap()
        kare_top = sum(x * x for x in a)
        db = 10 * math.log10(kare_top / len(a) / 32768 ** 2) if kare_top else -120
        with self.kilit:
            p = self.parca
            if db > ESIK_DB:
                if p is None:
                    p = self.parca = {"bas": self.kareler, "kare": 0, "ses": 0, "top": 0, "gecis": 0, "sessiz": 0}
                p["kare"] += 1 + p["sessiz"]
                p["ses"] += 1
                p["sessiz"] = 0
                p["top"] += kare_top
                d = [self.onceki, *a]   # crossings include the one from the previous frame
                p["gecis"] += sum(1 for x, y in zip(d, d[1:]) if (x < 0) != (y < 0))
                self.son_ses = time.monotonic()
                if p["kare"] >= EN_UZUN: self.bitir()
            elif p is not None:
                p["sessiz"] += 1
                if p["sessiz"] >= SESSIZ_KAPAT: self.bitir()
            self.onceki = a[-1]
            self.kareler += 1

    def olcum(self, p, dil):
        # Where the stretch starts in the received audio and how long it is; level and
        # zero-crossing pitch over its sounding frames only.
        db = 10 * math.log10(max(p["top"], 1) / (p["ses"] * KARE) / 32768 ** 2)
        return metin(dil, p["bas"] / 50, p["kare"] / 50, db, p["gecis"] / 2 / (p["ses"] / 50))

    def satir(self, p, ad, no):
        return {ad: no, "metin": self.olcum(p, self.dil), "ceviri": {c: self.olcum(p, c) for c in self.ceviriler}}

    def bitir(self):
        self.no += 1
        self.satirlar.append(self.satir(self.parca, "id", self.no))
        del self.satirlar[:-200]
        self.parca = None

    def okuma(self, son):
        with self.kilit:
            return {"son": self.no, "satirlar": [s for s in self.satirlar if s["id"] > son],
                    "taslak": self.satir(self.parca, "no", self.no + 1) if self.parca else None,
                    "sessizMs": int((time.monotonic() - self.son_ses) * 1000)}

    def kapat(self):
        try: self.dinleyici.shutdown(socket.SHUT_RDWR)   # wakes accept(); close alone leaves it listening
        except OSError: pass
        self.dinleyici.close()
        for b in self.baglantilar:
            try: b.shutdown(socket.SHUT_RDWR)
            except OSError: pass


oturumlar, kilit, sayac = {}, threading.Lock(), [0]


def seslendir(g):
    yazi, dil, ses = str(g.get("metin") or "").strip(), str(g.get("dil") or ""), str(g.get("ses") or "")
    if not yazi: return 400, {"hata": "Metin boş."}
    if not dil.isalpha(): return 400, {"hata": "Dil geçersiz."}
    if not shutil.which("espeak-ng"): return 503, {"hata": "espeak-ng kurulu değil."}
    # kadin-N / erkek-N map to espeak-ng's female/male variants fN / mN.
    cins, _, no = ses.partition("-")
    varyant = ("m" if cins == "erkek" else "f") + (no if no in ("1", "2", "3", "4", "5") else "1")
    with kilit:
        sayac[0] += 1
        yol = os.path.join(KLASOR, f"dublaj-{sayac[0] % 64}.wav")
    r = subprocess.run(["espeak-ng", "--stdin", "-v", f"{dil}+{varyant}", "-w", yol],
                       input=yazi.encode(), capture_output=True, timeout=60)
    if r.returncode != 0: return 500, {"hata": "espeak-ng: " + r.stderr.decode(errors="replace").strip()}
    with wave.open(yol) as w:
        return 200, {"wav": yol, "sure": round(w.getnframes() / w.getframerate(), 3)}


class Istek(JsonIstek):
    def do_GET(self):
        u = urlparse(self.path)
        if u.path == "/saglik":
            return self.yanit(200, {"durum": "hazir", "oturum": len(oturumlar), "pid": os.getpid()})
        if u.path == "/altyazi":
            q = parse_qs(u.query)
            o = oturumlar.get(q.get("oturum", [""])[0])
            if o is None: return self.yanit(404, {"hata": "Oturum yok."})
            return self.yanit(200, o.okuma(int(q.get("son", ["0"])[0])))
        self.yanit(404, {"hata": "Yol yok."})

    def do_POST(self):
        try:
            g = json.loads(govde(self) or b"{}")
            if not isinstance(g, dict): raise ValueError
        except ValueError:
            return self.yanit(400, {"hata": "JSON okunamadı."})
        yol = urlparse(self.path).path
        if yol == "/basla":
            ad, port = str(g.get("oturum") or ""), g.get("sesPortu")
            if not ad or not isinstance(port, int) or not 0 < port < 65536: return self.yanit(400, {"hata": "oturum ve sesPortu gerekli."})
            with kilit:
                if ad in oturumlar: oturumlar.pop(ad).kapat()
                try:
                    oturumlar[ad] = Oturum(port, str(g.get("dil") or "tr"), [str(c) for c in g.get("ceviriler") or []])
                except OSError as e:
                    return self.yanit(409, {"hata": f"Ses portu {port} açılamadı: {e.strerror}"})
            return self.yanit(200, {"tamam": True})
        if yol == "/dur":
            with kilit:
                o = oturumlar.pop(str(g.get("oturum") or ""), None)
            if o: o.kapat()
            return self.yanit(200, {"tamam": o is not None})
        if yol == "/sesler/hazirla":
            if not shutil.which("espeak-ng"): return self.yanit(503, {"hata": "espeak-ng kurulu değil."})
            liste = subprocess.run(["espeak-ng", "--voices"], capture_output=True, text=True).stdout.split()
            return self.yanit(200, {"hazir": True, "diller": [d for d in KALIP if any(t == d or t.startswith(d + "-") for t in liste)]})
        if yol == "/seslendir":
            return self.yanit(*seslendir(g))
        self.yanit(404, {"hata": "Yol yok."})


if __name__ == "__main__":
    a = argparse.ArgumentParser()
    a.add_argument("--port", type=int, default=0)
    KLASOR = os.path.join(tempfile.gettempdir(), "selvabex-konusma")
    os.makedirs(KLASOR, exist_ok=True)
    calistir(Istek, a.parse_args().port)
