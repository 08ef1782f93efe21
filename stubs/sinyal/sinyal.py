#!/usr/bin/env python3
"""Stand-in for the jalteRia Call signalling server (the server's api.php, Core/SinyalServisi.cs).

Start:  python3 stubs/sinyal/sinyal.py [--port N] [--ice URL ...]
        (0 or none = a free port; the first stdout line is "port N")
Point the program at it:  JALTERIA_SINYAL_URL=http://127.0.0.1:N/
Listens on 127.0.0.1 only; ends when the process that started it ends. Python 3 standard library only.

POST <any path>/api.php with a JSON body {"islem": ...}:
  oda-ac, port-dene          need the licence token ("belirtec": payload.signature, base64url), checked
                             with ECDSA P-256/SHA-256 against the public key of Core/Lisans.cs
  studyo-al, studyo-gonder, studyo-ice, studyo-turn, oda-kapat   the studio side, by the studio secret
Stand-in only (for tries and tests; the real server opens rooms only through oda-ac):
  oda-kur {konuk?, studyo?, saat?}      opens a room without a token, with the given or random secrets
  konuk-gonder {oda, konuk, tur, veri}  puts a guest message (teklif, ice, kapat ...) into the room
  konuk-al {oda, konuk, son}            what the studio sent to the guest after cursor son
"""
import argparse, base64, hashlib, json, os, secrets, socket, sys, threading, time
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))   # stubs/ortak.py
from ortak import JsonIstek, calistir, govde

# Public key of the licence server (Core/Lisans.cs, AcikAnahtar).
ACIK_ANAHTAR = """MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdj4WOBfb+BRIU4lffRBJMpch8Vwb
6rTB6bxa6yP3YD5AAdWToAxiN5YGy5YTj7LVGdHqeSY12mGIP+FyhW75QA=="""
DENEME_GUN, DENEME_KONUK = 30, 4

# --- ECDSA P-256 verification with plain integer math ---
P = 2**256 - 2**224 + 2**192 + 2**96 - 1
N = 0xFFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551
B = 0x5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B
G = (0x6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296,
     0x4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5)


def egride(q):
    return q is not None and (q[1] * q[1] - q[0] ** 3 + 3 * q[0] - B) % P == 0


def topla(a, b):
    # Affine point addition on y^2 = x^3 - 3x + b; None is the point at infinity.
    if a is None: return b
    if b is None: return a
    if a[0] == b[0] and (a[1] + b[1]) % P == 0: return None
    if a == b: e = (3 * a[0] * a[0] - 3) * pow(2 * a[1], -1, P) % P
    else: e = (b[1] - a[1]) * pow(b[0] - a[0], -1, P) % P
    x = (e * e - a[0] - b[0]) % P
    return x, (e * (a[0] - x) - a[1]) % P


def carp(k, q):
    r = None
    while k:
        if k & 1: r = topla(r, q)
        q, k = topla(q, q), k >> 1
    return r


def acik_nokta(b64):
    # SubjectPublicKeyInfo of an id-ecPublicKey/prime256v1 key ends with the 65-byte point 04|X|Y.
    der = base64.b64decode(b64)
    if b"\x2a\x86\x48\xce\x3d\x03\x01\x07" not in der or der[-65] != 4: raise ValueError("P-256 anahtarı değil")
    q = int.from_bytes(der[-64:-32], "big"), int.from_bytes(der[-32:], "big")
    if not egride(q): raise ValueError("nokta eğride değil")
    return q


def der_imza(s):
    # SEQUENCE { INTEGER r, INTEGER s } with short lengths (a P-256 signature is at most 72 bytes).
    if len(s) < 8 or s[0] != 0x30 or s[1] != len(s) - 2: raise ValueError("imza")
    i, sayilar = 2, []
    for _ in range(2):
        if s[i] != 2: raise ValueError("imza")
        n = s[i + 1]
        sayilar.append(int.from_bytes(s[i + 2:i + 2 + n], "big"))
        i += 2 + n
    if i != len(s): raise ValueError("imza")
    return sayilar


def dogrula(veri, imza, q):
    r, s = der_imza(imza)
    if not (0 < r < N and 0 < s < N): return False
    e = int.from_bytes(hashlib.sha256(veri).digest(), "big")
    w = pow(s, -1, N)
    x = topla(carp(e * w % N, G), carp(r * w % N, q))
    return x is not None and x[0] % N == r


def b64u(s):
    return base64.urlsafe_b64decode(s + "=" * (-len(s) % 4))


ANAHTAR = acik_nokta(ACIK_ANAHTAR)


def yetki(belirtec, makine):
    """Checks a licence token or trial record. Returns (guest limit, None) or (None, error)."""
    try:
        v, i = (belirtec or "").split(".")
        veri = b64u(v)
        if not dogrula(veri, b64u(i), ANAHTAR): return None, "lisans"
        b = json.loads(veri)
    except Exception:
        return None, "lisans"
    if b.get("m") != makine: return None, "lisans"
    simdi = time.time()
    if "i" in b:   # signed trial record: start i, DENEME_GUN days
        return (DENEME_KONUK, None) if simdi - b["i"] < DENEME_GUN * 86400 else (None, "deneme-bitti")
    return (int(b.get("n", 0)), None) if b.get("b", 0) > simdi else (None, "lisans")


# --- rooms ---
odalar, kilit = {}, threading.Lock()
denemeler = {}   # port-dene times per caller address


def oda_yap(konuk, studyo, saat):
    oda = secrets.token_urlsafe(9)
    odalar[oda] = {"konuk": konuk, "studyo": studyo, "bitis": int(time.time() + saat * 3600), "kapali": False,
                   "kuyruk": {"studyo": [], "konuk": []}, "sira": 0, "turn": None}
    return {"oda": oda, "konuk": konuk, "studyo": studyo, "bitis": odalar[oda]["bitis"]}


def oda_bul(g, taraf):
    """The room for a request signed with the given side's secret: (room, None) or (None, (status, error))."""
    o = odalar.get(str(g.get("oda", "")))
    if o is None or o["kapali"] or o["bitis"] <= time.time(): return None, (410, "oda-yok")
    if not secrets.compare_digest(str(g.get(taraf, "")), o[taraf]): return None, (403, "yetki")
    return o, None


def ekle(o, hedef, tur, veri):
    # One sequence per room; each side reads its own queue after its cursor.
    o["sira"] += 1
    o["kuyruk"][hedef].append({"sira": o["sira"], "tur": tur, "veri": veri})
    del o["kuyruk"][hedef][:-500]


def okunacak(o, hedef, son):
    k = o["kuyruk"][hedef]
    return (k[-1]["sira"] if k else 0), [{"tur": m["tur"], "veri": m["veri"]} for m in k if m["sira"] > son]


def port_dene(ip, port):
    try:
        with socket.create_connection((ip, port), 3): tcp = True
    except OSError:
        tcp = False
    # UDP: a STUN Binding request; the program's TURN server answers it with the same transaction id.
    kimlik = secrets.token_bytes(12)
    udp = False
    with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as s:
        s.settimeout(3)
        try:
            s.sendto(b"\x00\x01\x00\x00\x21\x12\xa4\x42" + kimlik, (ip, port))
            udp = s.recv(2048)[8:20] == kimlik
        except OSError:
            pass
    return tcp, udp


def islem(g, istemci):
    """One api.php request: (status, JSON answer)."""
    i = g.get("islem")
    if i in ("oda-ac", "port-dene"):
        sinir, hata = yetki(g.get("belirtec"), g.get("makine"))
        if hata: return 403, {"hata": hata}
        if i == "port-dene":
            with kilit:
                l = denemeler[istemci] = [t for t in denemeler.get(istemci, []) if t > time.time() - 60] + [time.time()]
            if len(l) > 6: return 429, {"hata": "cok-deneme"}
            port = int(g.get("port", 0))
            if not 0 < port < 65536: return 400, {"hata": "port"}
            tcp, udp = port_dene(istemci, port)
            return 200, {"ip": istemci, "tcp": tcp, "udp": udp}
        konuk = int(g.get("konuk", 0))
        if not 1 <= konuk <= sinir: return 403, {"hata": "konuk-siniri"}
        with kilit:
            return 200, oda_yap(secrets.token_urlsafe(16), secrets.token_urlsafe(16), min(max(int(g.get("saat", 24)), 1), 168))
    with kilit:
        if i == "oda-kur":
            return 200, oda_yap(str(g.get("konuk", secrets.token_urlsafe(16))), str(g.get("studyo", secrets.token_urlsafe(16))),
                                min(max(float(g.get("saat", 24)), 0.01), 168))
        if i == "studyo-al":
            cevap = []
            for s in g.get("odalar") or []:
                o, hata = oda_bul(s, "studyo")
                if hata and hata[0] == 410: cevap.append({"oda": s.get("oda"), "kapali": True})
                elif o:
                    son, mesajlar = okunacak(o, "studyo", int(s.get("son", 0)))
                    cevap.append({"oda": s.get("oda"), "son": son, "mesajlar": mesajlar})
            return 200, {"odalar": cevap}
        if i in ("studyo-gonder", "studyo-ice", "studyo-turn", "oda-kapat"):
            o, hata = oda_bul(g, "studyo")
            if hata: return hata[0], {"hata": hata[1]}
            if i == "studyo-gonder":
                if not g.get("tur"): return 400, {"hata": "tur"}
                ekle(o, "konuk", g["tur"], g.get("veri"))
            elif i == "studyo-ice":
                return 200, {"iceServers": [{"urls": u} for u in ICE], "role": False}
            elif i == "studyo-turn":
                if g.get("gonder") is not None and not isinstance(g.get("gonder"), list): return 400, {"hata": "gonder"}
                o["turn"] = g.get("gonder")
            else:
                o["kapali"] = True
            return 200, {"tamam": True}
        if i in ("konuk-gonder", "konuk-al"):
            o, hata = oda_bul(g, "konuk")
            if hata: return hata[0], {"hata": hata[1], "kapali": hata[0] == 410}
            if i == "konuk-al":
                son, mesajlar = okunacak(o, "konuk", int(g.get("son", 0)))
                return 200, {"son": son, "mesajlar": mesajlar, "turn": o["turn"]}
            if not g.get("tur"): return 400, {"hata": "tur"}
            ekle(o, "studyo", g["tur"], g.get("veri"))
            return 200, {"tamam": True}
    return 400, {"hata": "islem"}


class Istek(JsonIstek):
    def do_POST(self):
        if not self.path.split("?")[0].endswith("/api.php"): return self.yanit(404, {"hata": "yol"})
        try:
            g = json.loads(govde(self) or b"{}")
            kod, v = islem(g, self.client_address[0]) if isinstance(g, dict) else (400, {"hata": "istek"})
        except (ValueError, TypeError):
            kod, v = 400, {"hata": "istek"}
        self.yanit(kod, v)


if __name__ == "__main__":
    a = argparse.ArgumentParser()
    a.add_argument("--port", type=int, default=0)
    a.add_argument("--ice", action="append", default=[], help="ICE server URL given to the studio (stun:/turn:)")
    s = a.parse_args()
    ICE = s.ice
    calistir(Istek, s.port)
