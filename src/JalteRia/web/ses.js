// ses.js: the web panel's audio. The microphone goes out while this browser talks to a guest, and
// what it listens to (programme, guests) plays back.
// The one audio format is SesSantrali's (src/JalteRia/Core/SesSantrali.cs): binary /api/ws messages
// of 48 kHz, 2-channel interleaved (L, R), signed 16-bit little-endian PCM with no header. The
// server sends one 20 ms block (960 frames) per message; this page sends its mono microphone on
// both channels, 960 frames per message.
// panel.js drives it through window.SesPaneli: cal(ArrayBuffer), mikrofon(WebSocket | null), durdur().
'use strict';
(() => {
    const HIZ = 48000, BLOK = 960;
    // The capture worklet hands each 128-frame render quantum, mixed to mono, to the page.
    const ISLEMCI = `registerProcessor('mikrofon', class extends AudioWorkletProcessor {
  process(g) {
    const c = g[0];
    if (c && c.length) {
      const m = new Float32Array(c[0].length);
      for (const k of c) for (let i = 0; i < m.length; i++) m[i] += k[i] / c.length;
      this.port.postMessage(m, [m.buffer]);
    }
    return true;
  }
});`;

    let calar = null, sonraki = 0, mik = null, istenen = null;

    /** One block from the server, scheduled right after the previous one. */
    function cal(veri) {
        if (!calar) calar = new AudioContext();
        if (calar.state === 'suspended') calar.resume().catch(() => {});
        const s = new Int16Array(veri, 0, veri.byteLength >> 1), n = s.length >> 1;
        if (!n) return;
        const b = calar.createBuffer(2, n, HIZ), l = b.getChannelData(0), r = b.getChannelData(1);
        for (let i = 0; i < n; i++) { l[i] = s[2 * i] / 32768; r[i] = s[2 * i + 1] / 32768; }
        const simdi = calar.currentTime;
        // Playback runs 80 ms behind arrival; a queue that ran dry or grew past 400 ms restarts there.
        if (sonraki < simdi || sonraki > simdi + 0.4) sonraki = simdi + 0.08;
        const k = calar.createBufferSource();
        k.buffer = b;
        k.connect(calar.destination);
        k.start(sonraki);
        sonraki += n / HIZ;
    }

    function kapat(m) {
        m.akis?.getTracks().forEach(t => t.stop());
        m.ctx?.close().catch(() => {});
    }

    async function mikAc(m) {
        m.akis = await navigator.mediaDevices.getUserMedia({
            audio: { echoCancellation: true, noiseSuppression: true, autoGainControl: true }
        });
        if (mik !== m) return kapat(m);
        // The context runs at the device's own rate (some browsers refuse a microphone at another
        // rate); the page resamples to 48 kHz.
        const ctx = m.ctx = new AudioContext();
        await ctx.audioWorklet.addModule(URL.createObjectURL(new Blob([ISLEMCI], { type: 'text/javascript' })));
        if (mik !== m) return kapat(m);
        const kaynak = ctx.createMediaStreamSource(m.akis), dugum = new AudioWorkletNode(ctx, 'mikrofon');
        // A silent path to the output keeps the worklet pulled by the graph.
        const sessiz = ctx.createGain();
        sessiz.gain.value = 0;
        kaynak.connect(dugum); dugum.connect(sessiz); sessiz.connect(ctx.destination);
        const adim = ctx.sampleRate / HIZ, blok = new Int16Array(BLOK * 2);
        // poz: the next output sample's position in the current chunk; -1..0 reaches back to the
        // previous chunk's last sample (onceki), so the linear interpolation runs across chunks.
        let poz = 0, onceki = 0, dolu = 0;
        dugum.port.onmessage = e => {
            const x = e.data;
            for (; poz < x.length - 1; poz += adim) {
                const i = Math.floor(poz), a = i < 0 ? onceki : x[i];
                const v = Math.max(-1, Math.min(1, a + (x[i + 1] - a) * (poz - i))) * 32767;
                blok[dolu++] = v; blok[dolu++] = v;
                if (dolu === blok.length) {
                    if (m.ws.readyState === 1) m.ws.send(blok.slice().buffer);
                    dolu = 0;
                }
            }
            poz -= x.length;
            onceki = x[x.length - 1];
        };
    }

    /** A socket: the microphone runs and sends on it; null: the microphone stops. */
    function mikrofon(ws) {
        if (ws === istenen) return;
        istenen = ws;
        if (mik) { kapat(mik); mik = null; }
        if (!ws) return;
        const m = mik = { ws };
        mikAc(m).catch(h => { console.warn('mikrofon:', h); if (mik === m) { kapat(m); mik = null; istenen = null; } });
    }

    function durdur() {
        mikrofon(null);
        if (calar) { calar.close().catch(() => {}); calar = null; }
        sonraki = 0;
    }

    window.SesPaneli = { cal, mikrofon, durdur };
})();
