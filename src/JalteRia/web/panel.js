// jalteRia Call web panel: plain script, no framework (the panel's CSP forbids inline script).
// Texts: elements with data-t="key" and the T('key') calls below, from GET /api/dil.
// State: the /api/ws socket's "durum" and "sev" messages; actions: the /api/... routes.
'use strict';
const $ = (s, k = document) => k.querySelector(s);
const $$ = (s, k = document) => [...k.querySelectorAll(s)];
const wsK = location.protocol === 'https:' ? 'wss:' : 'ws:';
let sozluk = {}, D = null, ws = null, kartlar = [];
const webKonus = new Set(), webDinle = new Set(), video = {};
let pgmDinle = false, herkes = false;

/** Text of a key with its {0}.. arguments; an unknown key shows itself, as Dil.T does. */
function T(k, ...a) {
    return (sozluk[k] ?? k).replace(/\{(\d+)(:[^}]*)?\}/g, (m, i) => a[i] ?? m);
}
function metinleriUygula(kok = document) {
    $$('[data-t]', kok).forEach(e => { e.textContent = T(e.dataset.t); });
}

function bildir(m, hata = true) {
    const b = $('#bildirim');
    b.textContent = m;
    b.style.background = hata ? '#8a2630' : '#2f6b3a';
    b.hidden = false;
    clearTimeout(bildir.z);
    bildir.z = setTimeout(() => { b.hidden = true; }, 5000);
}

/** Calls an API route; a 401 returns to the login, an error answer ({hata}) is shown and gives null. */
async function api(yol, govde, yontem) {
    const r = await fetch('/api/' + yol, {
        method: yontem || (govde === undefined ? 'GET' : 'POST'),
        headers: govde === undefined ? {} : { 'Content-Type': 'application/json' },
        body: govde === undefined ? undefined : JSON.stringify(govde)
    });
    if (r.status === 401) { girisGoster(); return null; }
    const j = (r.headers.get('content-type') || '').includes('json') ? await r.json() : {};
    if (!r.ok || j.hata) { bildir(j.hata || String(r.status)); return null; }
    return j;
}
const kapi = (no, alt, govde, yontem) => api(`konuk/${no}/${alt}`, govde, yontem);

// ---------- language and login ----------

async function dilYukle(d) {
    const j = await (await fetch('/api/dil?d=' + encodeURIComponent(d || ''))).json();
    sozluk = j.sozluk;
    localStorage.setItem('dil', j.dil);
    document.documentElement.lang = $('#dilSec').value = j.dil;
    $('#parolaYok').hidden = j.parolaVar;
    metinleriUygula();
    kartlar.forEach(c => metinleriUygula(c));
    if (D) goster(D);
}

function girisGoster() {
    $('#ana').hidden = true;
    $('#cikisYap').hidden = true;
    $('#giris').hidden = false;
    if (ws) { ws.onclose = null; ws.close(); ws = null; }
    Object.keys(video).forEach(videoKapat);
    $$('[data-c="video"]').forEach(e => { e.checked = false; });
    sesDurdur();
    $('#parola').focus();
}

function anaGoster() {
    $('#giris').hidden = true;
    $('#ana').hidden = false;
    $('#cikisYap').hidden = false;
    soketAc();
}

$('#girisForm').addEventListener('submit', async e => {
    e.preventDefault();
    const r = await fetch('/api/oturum', {
        method: 'POST', headers: { 'Content-Type': 'application/json' },
        body: JSON.stringify({ parola: $('#parola').value, hatirla: $('#hatirla').checked })
    });
    $('#parola').value = '';
    $('#girisHata').textContent = r.ok ? '' : T(r.status === 429 ? 'p_cok_deneme' : 'p_parola_yanlis');
    if (r.ok) anaGoster();
});

// ---------- state socket ----------

function soketAc() {
    ws = new WebSocket(`${wsK}//${location.host}/api/ws`);
    ws.binaryType = 'arraybuffer';
    ws.onmessage = e => {
        if (typeof e.data !== 'string') { sesCal(e.data); return; }
        const m = JSON.parse(e.data);
        if (m.t === 'durum') goster(D = m.d);
        else if (m.t === 'sev') seviye(m);
    };
    ws.onclose = () => {
        // The server forgets this socket's talk and listen; a new socket starts clean.
        ws = null;
        webKonus.clear(); webDinle.clear(); pgmDinle = herkes = false;
        sesDurdur();
        setTimeout(async () => {
            if ($('#ana').hidden) return;
            const r = await fetch('/api/oturum');
            if (r.ok) soketAc(); else girisGoster();
        }, 1500);
    };
}
const soket = m => { if (ws?.readyState === 1) ws.send(JSON.stringify(m)); };

/** Linear peak 0..1 on a 60 dB meter. */
const olc = p => p > 0.001 ? 1 + Math.log10(p) / 3 : 0;
function seviye(m) {
    $('#pgmL').value = olc(m.program[0]); $('#pgmR').value = olc(m.program[1]);
    m.konuklar.forEach((s, i) => { const c = kartlar[i]; if (c) { c.f.sevL.value = olc(s[0]); c.f.sevR.value = olc(s[1]); } });
}

// ---------- audio (web/ses.js) ----------

function sesCal(veri) { window.SesPaneli?.cal(veri); }
function sesDurdur() { window.SesPaneli?.durdur(); }
/** The microphone runs while this browser talks to anyone; its frames go out on the socket. */
function sesGuncelle() {
    window.SesPaneli?.mikrofon(webKonus.size > 0 && ws ? ws : null);
}

// ---------- live video (/api/video: one flag byte + an H.264 Annex-B access unit) ----------

/** "avc1." + the three SPS bytes after the NAL header 0x67 (profile, constraints, level). */
function kodek(v) {
    for (let i = 0; i + 6 < v.length; i++)
        if (v[i] === 0 && v[i + 1] === 0 && v[i + 2] === 1 && (v[i + 3] & 0x1f) === 7)
            return 'avc1.' + [...v.subarray(i + 4, i + 7)].map(x => x.toString(16).padStart(2, '0')).join('');
    return '';
}

function videoAc(tur) {
    if (typeof VideoDecoder === 'undefined') { bildir(T('p_video_yok')); return; }
    const tuval = $(tur === 'donus' ? '#vDonus' : '#vIzgara'), ctx = tuval.getContext('2d');
    const s = new WebSocket(`${wsK}//${location.host}/api/video${tur === 'donus' ? '?k=donus' : ''}`);
    const v = video[tur] = { s, dec: null, codec: '', n: 0, bekle: false };
    s.binaryType = 'arraybuffer';
    s.onmessage = e => {
        const b = new Uint8Array(e.data), bas = b[0] === 1, veri = b.subarray(1);
        if (bas) {
            const c = kodek(veri);
            if (!v.dec || v.dec.state !== 'configured' || c !== v.codec) {
                if (v.dec && v.dec.state !== 'closed') v.dec.close();
                v.dec = new VideoDecoder({
                    output: f => {
                        if (tuval.width !== f.displayWidth) { tuval.width = f.displayWidth; tuval.height = f.displayHeight; }
                        ctx.drawImage(f, 0, 0);
                        f.close();
                    },
                    error: () => { v.dec = null; }
                });
                v.dec.configure({ codec: v.codec = c, optimizeForLatency: true });
            }
        } else if (!v.dec || v.dec.state !== 'configured' || v.bekle || v.dec.decodeQueueSize > 30) {
            // A lagging decoder skips to the next key unit.
            v.bekle = !!v.dec;
            return;
        }
        v.bekle = false;
        v.dec.decode(new EncodedVideoChunk({ type: bas ? 'key' : 'delta', timestamp: v.n++ * 40000, data: veri }));
    };
    s.onclose = () => { if (video[tur] === v) videoKapat(tur); };
}
function videoKapat(tur) {
    const v = video[tur];
    if (!v) return;
    delete video[tur];
    v.s.onclose = null;
    v.s.close();
    if (v.dec && v.dec.state !== 'closed') v.dec.close();
    const e = $(`[data-c="video"][value="${tur}"]`);
    if (e) e.checked = false;
}

// ---------- drawing the state ----------

/** Refills a select only when its options changed; leaves a focused control alone. */
function doldur(sel, ops, secili) {
    const imza = JSON.stringify(ops);
    if (sel.dataset.imza !== imza) {
        sel.replaceChildren(...ops.map(([v, t]) => new Option(t, v)));
        sel.dataset.imza = imza;
    }
    if (document.activeElement !== sel) sel.value = String(secili);
}
function koy(e, v) {
    if (document.activeElement === e) return;
    if (e.type === 'checkbox') e.checked = !!v; else e.value = v;
}
const sinif = (e, ad, acik) => e.classList.toggle(ad, !!acik);
const durumRenk = d => d === 'acik' ? '#3fb950' : d === 'hata' ? '#f85149' : '';
const ekle = (liste, v, t) => liste.some(([x]) => String(x) === String(v)) ? liste : [...liste, [v, t]];

function bicimAdi(b) {
    const m = /^(\d+)([pi])(\d{2})(\d{2})$/.exec(b);
    return m ? `${m[1]}${m[2]} ${+m[3]}${m[4] !== '00' ? '.' + m[4] : ''}` : b;
}
const sure = sn => sn < 3600 ? `${Math.floor(sn / 60)}:${String(sn % 60).padStart(2, '0')}`
    : `${Math.floor(sn / 3600)}:${String(Math.floor(sn / 60) % 60).padStart(2, '0')}:${String(sn % 60).padStart(2, '0')}`;
const boy = b => b < 1 << 30 ? (b / 1048576).toFixed(1) + ' MB' : (b / 1073741824).toFixed(1) + ' GB';

function goster(d) {
    $('#durumYazi').textContent = !d.hazir ? T('motor_kapali') : !d.panel ? T('internet_yok')
        : d.beklenen > 0 ? T('bekleyen_kapatma', d.beklenen) : T('hazir');
    $('#lisansYazi').textContent = (d.lisans.tur === 'Lisansli' ? T('ls_ozet_lisansli', d.lisans.alan, d.konuk)
        : T('ls_deneme_kisa', d.lisans.gun)) + ' · ' + d.surum;
    programGirisi(d);
    sinif($('#herkes'), 'turuncu', herkes);
    sinif($('#pgmDinle'), 'acik', pgmDinle);

    while (kartlar.length < d.konuklar.length) kartYap();
    while (kartlar.length > d.konuklar.length) kartlar.pop().remove();
    d.konuklar.forEach((k, i) => konukGoster(kartlar[i], k, d));
    ayarlarGoster(d);
}

function girisKaynaklari(d, tur) {
    const a = d.aygitlar;
    if (tur === 'decklink') return a.decklink.filter(x => x.giris).map(x => [x.no, x.etiket]);
    if (tur === 'ndi' || tur === 'omt') return [['', T('kaynak_sec')], ...a[tur].map(x => [x, x])];
    return [];
}
function programGirisi(d) {
    const g = d.giris, tur = document.activeElement === $('#gTur') ? $('#gTur').value : g.tur;
    doldur($('#gTur'), [['yok', T('giris_yok')], ['decklink', 'DeckLink'], ['ndi', 'NDI'], ['omt', 'OMT']], g.tur);
    let ks = girisKaynaklari(d, tur);
    if (tur === 'decklink' && g.decklink > 0) ks = ekle(ks, g.decklink, `${g.decklink}: ${T('aygit_yok')}`);
    if (tur !== 'decklink' && g.kaynak) ks = ekle(ks, g.kaynak, g.kaynak);
    doldur($('#gKaynak'), ks, tur === 'decklink' ? g.decklink : g.kaynak);
    $('#gKaynak').hidden = tur === 'yok';
    doldur($('#gBicim'), [['', T('bicim_oto')], ...d.aygitlar.bicimler.map(b => [b, bicimAdi(b)])], g.bicim);
    $('#gBicim').hidden = tur !== 'decklink';
    const gd = $('#gDurum');
    gd.textContent = g.durum ? T('giris_' + g.durum) : '';
    gd.hidden = !g.durum;
    gd.style.background = g.durum === 'acik' ? '#2f6b3a' : '#8a2630';
}

function kartYap() {
    const c = $('#konukSablon').content.firstElementChild.cloneNode(true);
    c.f = {};
    $$('[data-f]', c).forEach(e => { c.f[e.dataset.f] = e; });
    metinleriUygula(c);
    c.f.sohbetKutu.addEventListener('toggle', () => okundu(c));
    c.f.renkKutu.addEventListener('toggle', () => onizle(c));
    $('#konuklar').append(c);
    kartlar.push(c);
}

function okundu(c) {
    if (c.f.sohbetKutu.open && c.k?.okunmamis > 0 && !c.okunuyor) {
        c.okunuyor = true;
        kapi(c.k.no, 'sohbet-okundu', {}).finally(() => { c.okunuyor = false; });
    }
}
function onizle(c) {
    if (c.f.renkKutu.open && c.k)
        c.f.onizleme.src = `/api/konuk/${c.k.no}/renk/onizleme?lut=${encodeURIComponent(c.k.renk.lut)}&z=${Date.now()}`;
}

function olcumMetni(k) {
    const o = k.olcum || {}, G = a => +o[a] || 0;
    let s = G('yuk') > 0 ? `${G('gen')}×${G('yuk')} ${Math.round(G('fps'))} fps · ${(G('kbps') / 1000).toFixed(1)} Mbit/s · ${Math.round(G('rtt'))} ms` : '';
    if (G('kayip') > 0) s += ' · ' + T('kayip', G('kayip'));
    if ('role' in o) s += (s ? ' · ' : '') + T(String(o.role) === 'true' ? 'yol_aktarma' : 'yol_dogrudan');
    if (k.kip !== 'video') s = T(k.kip === 'foto' ? 'kip_foto' : 'kip_ses') + ' · ' + s;
    if (String(o.mik) === 'false') s = T('mik_kapali') + ' · ' + s;
    if (String(o.kam) === 'false') s = T('kam_kapali') + ' · ' + s;
    return s + (k.cihaz ? ' · ' + k.cihaz : '');
}

function konukGoster(c, k, d) {
    const f = c.f, no = k.no;
    c.k = k;
    c.dataset.no = no;
    f.ad.textContent = `${no} · ${k.gorunenAd || T('konuk_no', no)}`;
    const [dk, renk] = k.yayinda ? ['yayinda', 'yayinda'] : ({
        connected: ['durum_bagli', 'bagli'], connecting: ['durum_baglaniyor', 'sari'], new: ['durum_baglaniyor', 'sari'],
        disconnected: ['durum_zayif', 'sari'], failed: ['durum_koptu', '']
    })[k.kod] || (k.link ? ['durum_bekliyor', 'sari'] : ['durum_bos', '']);
    f.durum.textContent = T(dk);
    f.durum.className = 'rozet ' + renk;
    f.olcum.textContent = olcumMetni(k);
    sinif(f.yayinda, 'kirmizi', k.yayinda);
    f.bekleme.hidden = !k.bekliyor;
    f.bekleMetin.textContent = T('bekleme_konuk', k.ad || T('konuk_no', no), k.beklemeSn);
    sinif(f.konus, 'turuncu', webKonus.has(no));
    sinif(f.dinle, 'acik', webDinle.has(no));
    sinif(f.sKonus, 'turuncu', k.yerelKonusuyor);
    sinif(f.sDinle, 'acik', k.yerelDinliyor);
    f.link.value = k.link || T('link_yok');
    f.link.title = k.linkBitis ? T('link_bitis', new Date(k.linkBitis).toLocaleString()) : '';
    $('[data-a="linkOldur"]', c).disabled = $('[data-a="karekod"]', c).disabled = !k.link;
    if (!k.link) f.qr.hidden = true;

    // outputs
    const ck = k.cikis;
    let dl = [[0, T('yok')], ...d.aygitlar.decklink.filter(x => x.cikis).map(x => [x.no, x.etiket])];
    if (ck.decklink > 0) dl = ekle(dl, ck.decklink, `${ck.decklink}: ${T('aygit_yok')}`);
    doldur(f.dl, dl, ck.decklink);
    f.dl.style.borderColor = durumRenk(ck.decklinkDurum);
    koy(f.ndi, ck.ndi); koy(f.ndiAd, ck.ndiAd); f.ndi.parentElement.style.color = durumRenk(ck.ndiDurum);
    koy(f.omt, ck.omt); koy(f.omtAd, ck.omtAd); f.omt.parentElement.style.color = durumRenk(ck.omtDurum);
    koy(f.ses, ck.ses); koy(f.db, ck.db);

    // return
    doldur(f.cift, [[0, T('donus_kapali')], ...[1, 2, 3, 4, 5, 6, 7, 8].map(i => [i, T('kanal_cifti', i * 2 - 1, i * 2)])], k.donus.cift);
    koy(f.donusDb, k.donus.db); koy(f.diger, k.donus.diger); koy(f.goruntu, k.donus.goruntu);
    doldur(f.kalite, [['oto', T('y_oto')], ['720', '720p'], ['540', '540p'], ['360', '360p']], k.donus.kalite);

    // label, fit, limits
    koy(f.etiket, k.etiket);
    doldur(f.uyum, [['sigdir', T('uyum_sigdir')], ['doldur', T('uyum_doldur')]], k.uyum);
    doldur(f.enYuk, [0, 1080, 720, 480, 360, -1].map(y => [y, y === 0 ? T('y_oto') : y < 0 ? T('y_yalniz_ses') : y + 'p']), k.sinir.enYuk);
    const bant = v => v === 0 ? T('y_sinirsiz') : v >= 1000 ? `${v / 1000} Mbit/s` : v + ' kbit/s';
    doldur(f.enKbps, ekle([0, 8000, 4000, 2500, 1500, 1000, 600, 300].map(v => [v, bant(v)]), k.sinir.enKbps, bant(k.sinir.enKbps)), k.sinir.enKbps);

    // guest device control
    const a = k.aygit;
    f.yonetim.hidden = !(k.hareketli && a);
    f.yonetimYok.hidden = !f.yonetim.hidden;
    if (a) {
        for (const t of ['kam', 'mik', 'hop'])
            doldur(f[t], ekle(a[t].map(x => [x.id, x.ad]), a[t + 'Secili'], a[t + 'Secili']), a[t + 'Secili']);
        doldur(f.sesKipi, [['konusma', T('y_ses_konusma')], ['muzik', T('y_ses_muzik')]], a.sesKipi);
        f.zoomSatir.hidden = !a.zoom;
        if (a.zoom) { Object.assign(f.zoom, { min: a.zoom.en, max: a.zoom.cok, step: a.zoom.adim }); koy(f.zoom, a.zoom.deger); }
        f.mikD.textContent = T(a.mikAcik ? 'y_mik_kapat' : 'y_mik_ac');
        f.kamD.textContent = T(a.kamAcik ? 'y_kam_kapat' : 'y_kam_ac');
        sinif(f.mikD, 'kirmizi', !a.mikAcik); sinif(f.kamD, 'kirmizi', !a.kamAcik);
        f.odak.hidden = !a.odak; f.fener.hidden = !a.fener;
        sinif(f.fener, 'turuncu', a.fenerAcik);
    }

    // chat
    f.okunmamis.textContent = k.okunmamis || '';
    const imza = k.sohbet.length + (k.sohbet.at(-1)?.zaman || '');
    if (f.sohbet.dataset.imza !== imza) {
        f.sohbet.dataset.imza = imza;
        f.sohbet.replaceChildren(...k.sohbet.map(s => {
            const e = document.createElement('div');
            e.className = s.studyo ? 'studyo' : '';
            e.textContent = `${new Date(s.zaman).toLocaleTimeString().slice(0, 5)} ${s.metin}`;
            return e;
        }));
        f.sohbet.scrollTop = f.sohbet.scrollHeight;
    }
    okundu(c);

    // framing and colour
    koy(f.yakinlik, k.kadraj.yakinlik); koy(f.x, k.kadraj.x); koy(f.y, k.kadraj.y);
    const r = k.renk;
    $$('[data-r]', c).forEach(e => {
        const ad = e.dataset.r;
        if (ad === 'lut') doldur(e, ekle([['', T('lut_yok_sec')], ...d.lutlar.map(l => [l.kimlik, l.ad])], r.lut, r.lut), r.lut);
        else koy(e, e.dataset.i ? r[ad][e.dataset.i] : r[ad]);
    });

    // subtitles and dubbing
    const ay = k.altyazi, g = d.altyaziGenel;
    doldur(f.konusmaDili, g.diller.map(x => [x, T('dil_' + x)]), ay.konusmaDili);
    koy(f.aAcik, ay.acik); koy(f.dAcik, ay.dublaj);
    doldur(f.aDil, (g.altyaziDilleri[ay.konusmaDili] || []).map(x => [x, T('dil_' + x)]), ay.dil);
    doldur(f.dDil, (g.dublajDilleri[ay.konusmaDili] || []).map(x => [x, T('dil_' + x)]), ay.dublajDili);
    doldur(f.dSes, g.sesler.map(s => [s.id, T(s.cinsiyet === 'erkek' ? 'ses_erkek' : 'ses_kadin') + ': ' + s.ad]), ay.ses);
    const acik = ay.acik || ay.dublaj;
    f.aDurum.textContent = ay.hata && acik ? ay.hata : !acik ? T('altyazi_kapali') : !ay.calisiyor ? T('altyazi_bekliyor')
        : T('altyazi_calisiyor') + (ay.kisik ? ' · ' + T('dublaj_kisik') : '') + (ay.metin ? ' · ' + ay.metin : '');
}

function ayarlarGoster(d) {
    // LUT library
    const lt = $('#lutTablo');
    const imza = JSON.stringify(d.lutlar) + sozluk.lut_sil;
    if (lt.dataset.imza !== imza) {
        lt.dataset.imza = imza;
        lt.replaceChildren(...d.lutlar.map(l => {
            const tr = document.createElement('tr');
            const ad = document.createElement('td'); ad.textContent = l.ad;
            const dugmeler = document.createElement('td');
            const indir = document.createElement('a');
            indir.href = '/api/lut/dosya?kimlik=' + encodeURIComponent(l.kimlik);
            indir.download = '';
            indir.textContent = T('lut_disa');
            dugmeler.append(indir);
            if (!l.hazir)
                for (const [a, t] of [['lutAd', 'lut_ad_degis'], ['lutSil', 'lut_sil']]) {
                    const b = document.createElement('button');
                    b.dataset.a = a; b.dataset.k = l.kimlik; b.dataset.ad = l.ad; b.textContent = T(t);
                    dugmeler.append(' ', b);
                }
            tr.append(ad, dugmeler);
            return tr;
        }));
    }
    doldur($('#lutTumSec'), d.lutlar.map(l => [l.kimlik, l.ad]), $('#lutTumSec').value || d.lutlar[0]?.kimlik || '');

    // call log, waiting room, subtitles
    koy($('#gkAcik'), d.gorusmeKaydi.acik);
    doldur($('#gkGun'), [...new Set([7, 30, 90, 180, 365, 730, d.gorusmeKaydi.gun])].sort((a, b) => a - b).map(g => [g, g]), d.gorusmeKaydi.gun);
    $('#gkCsv').href = '/api/gorusmeler.csv?gun=' + d.gorusmeKaydi.gun;
    koy($('#beklemeOdasi'), d.beklemeOdasi);
    const ag = d.altyaziGenel, liste = (l, v, s) => [...new Set([...l, v])].sort((a, b) => a - b).map(x => [x, x + s]);
    doldur($('#aKisma'), liste([-6, -10, -14, -20, -26, -32, -40], ag.kismaDb, ' dB'), ag.kismaDb);
    doldur($('#aBoyut'), liste([32, 38, 42, 46, 52, 58, 64, 72], ag.boyut, ' px'), ag.boyut);
    doldur($('#aAlt'), liste([3, 5, 8, 10, 12, 15, 20], ag.alt, ' %'), ag.alt);

    // disconnect picture and TURN
    const k = d.kopma, u = d.uzakErisim;
    doldur($('#kGoruntu'), ['foto', 'gorsel', 'siyah'].map(x => [x, T('kopma_' + x)]), k.goruntu);
    koy($('#kAd'), k.ad); koy($('#kZayif'), k.zayifKbps);
    $('#kGorselAd').textContent = k.gorsel || T('yok');
    koy($('#tAcik'), u.acik); koy($('#tPort'), u.port); koy($('#tDis'), u.istenenDis);
    const ulas = b => T(b ? 'ag_ulasildi' : 'ag_ulasilamadi');
    $('#tDurum').textContent = [
        u.acik ? (u.hata ? T('ag_hata', u.hata) : u.calisiyor ? T('ag_calisiyor', boy(u.bayt)) : '') : '',
        u.acik && !u.istenenDis ? T('ag_dis_bulunan', u.dis || '?') : '',
        u.son ? T('ag_deneme', u.son.ip, ulas(u.son.udp), ulas(u.son.tcp)) : ''
    ].filter(x => x).join(' · ');
}

// ---------- actions ----------

const okuDosya = async dosya => {
    const b = new Uint8Array(await dosya.arrayBuffer());
    let s = '';
    for (let i = 0; i < b.length; i += 0x8000) s += String.fromCharCode(...b.subarray(i, i + 0x8000));
    return btoa(s);
};

function konusAyarla(no, ac) {
    if (ac) webKonus.add(no); else webKonus.delete(no);
    soket({ t: 'konus', k: no, ac });
    sesGuncelle();
}

const eylemler = {
    cikisYap: async () => { await fetch('/api/oturum', { method: 'DELETE' }); girisGoster(); },
    aygitlar: async () => { const a = await api('aygitlar'); if (a && D) { D.aygitlar = a; goster(D); } },
    yayiniBitir: () => confirm(T('yayini_bitir_onay')) && api('yayini-bitir', { yeniLinkler: $('#yeniLinkler').checked }),
    herkeseKonus: () => {
        herkes = !herkes;
        (D?.konuklar || []).forEach(k => konusAyarla(k.no, herkes));
        if (D) goster(D);
    },
    programDinle: () => {
        pgmDinle = !pgmDinle;
        soket({ t: 'dinleProgram', ac: pgmDinle });
        if (D) goster(D);
    },
    lutTumune: () => api('lut/tumune', { lut: $('#lutTumSec').value, guc: +$('#lutTumGuc').value }),
    lutAd: async e => {
        const ad = prompt(T('lut_ad'), e.dataset.ad);
        if (ad) await api('lut/ad', { kimlik: e.dataset.k, ad });
    },
    lutSil: e => confirm(T('lut_sil_onay', e.dataset.ad)) && api('lut', { kimlik: e.dataset.k }, 'DELETE'),
    gorusmeler: async () => {
        const j = await api('gorusmeler?gun=' + $('#gkGun').value);
        if (!j) return;
        const satir = (hucre, l) => { const tr = document.createElement('tr'); tr.append(...l.map(x => { const e = document.createElement(hucre); e.textContent = x; return e; })); return tr; };
        const zaman = z => new Date(z).toLocaleString();
        $('#gkTablo').replaceChildren(
            satir('th', ['gk_baslangic', 'gk_bitis', 'gk_konuk', 'gk_ad', 'gk_cihaz', 'gk_sure', 'gk_yayin', 'gk_kopma', 'gk_foto',
                'gk_en_iyi', 'gk_en_kotu', 'gk_fps', 'gk_kbps', 'gk_rtt', 'gk_kayip', 'gk_yol'].map(x => T(x))),
            ...j.gorusmeler.map(g => satir('td', [zaman(g.baslangic), zaman(g.bitis), g.no, g.ad, g.cihaz, sure(g.bagliSn), sure(g.yayinSn),
                g.kopma, sure(g.fotoSn), g.enIyiYuk, g.enKotuYuk, g.ortFps, g.ortKbps, g.ortRtt, g.kayip,
                T(g.aktarma ? 'yol_aktarma' : 'yol_dogrudan')])));
    },
    gorusmeSil: async () => {
        if (confirm(T('p_hepsini_sil') + '?') && await api('gorusmeler', {}, 'DELETE')) $('#gkTablo').replaceChildren();
    },
    turnKaydet: () => api('turn', { acik: $('#tAcik').checked, port: +$('#tPort').value, disAdres: $('#tDis').value }),
    turnDene: () => api('turn/dene', {}),
    turnUpnp: async () => {
        if (!confirm(T('ag_upnp_onay', D?.uzakErisim.port))) return;
        const j = await api('turn/upnp', {});
        if (j) bildir(j.adres, false);
    },

    // per guest (e is inside the card; no its number)
    yayinda: (e, no, k) => kapi(no, 'ayar', { yayinda: !k.yayinda }),
    bekleAl: (e, no) => kapi(no, 'bekleme', { al: true }),
    bekleRed: (e, no) => kapi(no, 'bekleme', { al: false }),
    konus: (e, no) => { konusAyarla(no, !webKonus.has(no)); goster(D); },
    dinle: (e, no) => {
        const ac = !webDinle.has(no);
        if (ac) webDinle.add(no); else webDinle.delete(no);
        soket({ t: 'dinle', k: no, ac });
        goster(D);
    },
    sKonus: (e, no, k) => kapi(no, 'konus', { ac: !k.yerelKonusuyor }),
    sDinle: (e, no, k) => kapi(no, 'dinle', { ac: !k.yerelDinliyor }),
    linkYeni: async (e, no, k) => {
        if (k.link && !confirm(T('link_yeni_onay', no))) return;
        const j = await kapi(no, 'link', {});
        if (j) bildir(j.link, false);
    },
    linkOldur: (e, no) => confirm(T('link_oldur_onay', no)) && kapi(no, 'link', {}, 'DELETE'),
    karekod: (e, no) => {
        const q = e.closest('.kart').f.qr;
        q.hidden = !q.hidden;
        if (!q.hidden) q.src = `/api/konuk/${no}/karekod?z=${Date.now()}`;
    },
    mikKomut: (e, no, k) => kapi(no, 'komut', { ad: k.aygit?.mikAcik ? 'mikKapat' : 'mikAc' }),
    kamKomut: (e, no, k) => kapi(no, 'komut', { ad: k.aygit?.kamAcik ? 'kamKapat' : 'kamAc' }),
    fener: (e, no, k) => kapi(no, 'komut', { ad: 'fener', deger: !k.aygit?.fenerAcik }),
    komut: (e, no) => kapi(no, 'komut', { ad: e.dataset.k }),
    mesaj: async (e, no) => {
        const g = e.closest('.kart').f.mesaj;
        if (g.value.trim() && await kapi(no, 'mesaj', { metin: g.value })) g.value = '';
    },
    renkSifirla: (e, no) => renkGonder(e, no, { sifirla: true }),
    renkOto: (e, no) => renkGonder(e, no, null, 'renk/otomatik'),
    renkTumune: async (e, no) => {
        if (confirm(T('renk_tumune_onay', no)) && await kapi(no, 'renk/tumune', {})) bildir(T('renk_tumune_tamam'), false);
    },
    renkKaydet: async (e, no) => {
        const ad = e.closest('.kart').f.lutAd;
        const j = await kapi(no, 'renk/kaydet', { ad: ad.value });
        if (j) { bildir(T('lut_kaydedildi', ad.value), false); ad.value = ''; }
    }
};

async function renkGonder(e, no, govde, yol = 'renk') {
    const c = e.closest('.kart');
    if (await kapi(no, yol, govde || {})) setTimeout(() => onizle(c), 300);
}

/** Change handlers by data-c; e is the control that changed. */
const degisimler = {
    giris: e => {
        const tur = $('#gTur').value;
        if (e.id === 'gTur' && D) doldur($('#gKaynak'), girisKaynaklari(D, tur), '');
        const ks = $('#gKaynak').value;
        return api('giris', { tur, kaynak: tur === 'decklink' ? '' : ks, decklink: tur === 'decklink' ? +ks || 0 : 0, bicim: $('#gBicim').value });
    },
    video: e => e.checked ? videoAc(e.value) : videoKapat(e.value),
    lutYukle: async e => {
        const d = e.files[0];
        e.value = '';
        if (d && await api('lut', { ad: d.name, veri: await okuDosya(d) })) bildir(T('lut_eklendi', 1), false);
    },
    gorusmeAyar: () => api('gorusmeler/ayar', { acik: $('#gkAcik').checked, gun: +$('#gkGun').value }),
    beklemeOdasi: e => api('bekleme', { acik: e.checked }),
    altyaziGenel: () => api('altyazi', { kismaDb: +$('#aKisma').value, boyut: +$('#aBoyut').value, alt: +$('#aAlt').value }),
    kopma: () => api('kopma', { goruntu: $('#kGoruntu').value, ad: $('#kAd').checked, zayifKbps: +$('#kZayif').value }),
    kopmaGorsel: async e => {
        const d = e.files[0];
        e.value = '';
        if (d) await api('kopma/gorsel', { ad: d.name, veri: await okuDosya(d) });
    },

    // per guest
    cikisDl: (e, no) => kapi(no, 'cikis', { decklink: +e.value }),
    cikis: (e, no) => {
        const f = e.closest('.kart').f;
        return kapi(no, 'cikis', { ndi: f.ndi.checked, ndiAd: f.ndiAd.value, omt: f.omt.checked, omtAd: f.omtAd.value, ses: f.ses.checked, db: +f.db.value });
    },
    donus: (e, no) => {
        const f = e.closest('.kart').f;
        return kapi(no, 'donus', { cift: +f.cift.value, db: +f.donusDb.value, diger: f.diger.checked, goruntu: f.goruntu.checked, kalite: f.kalite.value });
    },
    ayar: (e, no) => kapi(no, 'ayar', e.dataset.f === 'etiket' ? { etiket: e.value } : { uyum: e.value }),
    sinir: (e, no) => kapi(no, 'sinir', { [e.dataset.f]: +e.value }),
    aygit: (e, no) => kapi(no, 'komut', { ad: e.dataset.k, deger: e.value }),
    sesKipi: (e, no) => kapi(no, 'komut', { ad: 'sesKipi', deger: e.value }),
    zoom: (e, no) => kapi(no, 'komut', { ad: 'zoom', deger: +e.value }),
    kadraj: (e, no) => kapi(no, 'kadraj', { [e.dataset.f]: +e.value }),
    renk: (e, no) => {
        const ad = e.dataset.r;
        const deger = ad === 'acik' ? e.checked : ad === 'lut' ? e.value
            : e.dataset.i ? $$(`[data-r="${ad}"]`, e.closest('.kart')).map(x => +x.value) : +e.value;
        return renkGonder(e, no, { [ad]: deger });
    },
    altyazi: (e, no) => {
        const f = e.closest('.kart').f, g = D.altyaziGenel, konus = f.konusmaDili.value;
        const govde = { aAcik: { acik: f.aAcik.checked }, dAcik: { dublaj: f.dAcik.checked }, aDil: { dil: f.aDil.value },
            dDil: { dublajDili: f.dDil.value }, dSes: { ses: f.dSes.value } }[e.dataset.f];
        // A new spoken language also needs languages that exist for it.
        const sec = (l, v) => l.includes(v) ? v : l[0];
        return kapi(no, 'altyazi', govde || { konusmaDili: konus, dil: sec(g.altyaziDilleri[konus], f.aDil.value),
            dublajDili: sec(g.dublajDilleri[konus], f.dDil.value) });
    }
};

function kartBilgisi(e) {
    const c = e.closest('.kart');
    return c ? [+c.dataset.no, c.k] : [];
}
document.addEventListener('click', e => {
    const el = e.target.closest('[data-a]');
    if (el && eylemler[el.dataset.a]) { e.preventDefault(); eylemler[el.dataset.a](el, ...kartBilgisi(el)); }
});
document.addEventListener('change', e => {
    const el = e.target.closest('[data-c]');
    if (el && degisimler[el.dataset.c]) degisimler[el.dataset.c](el, ...kartBilgisi(el));
});
document.addEventListener('keydown', e => {
    if (e.key === 'Enter' && e.target.dataset.f === 'mesaj') eylemler.mesaj(e.target, ...kartBilgisi(e.target));
});
$('#dilSec').addEventListener('change', e => dilYukle(e.target.value));

(async () => {
    await dilYukle(localStorage.getItem('dil') || navigator.language.slice(0, 2));
    if ((await fetch('/api/oturum')).ok) anaGoster(); else girisGoster();
})();
