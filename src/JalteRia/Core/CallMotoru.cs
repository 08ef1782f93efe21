/*
 * Drives a playout engine over AMCP text commands so that each guest's source channel feeds an
 * output channel with DeckLink, NDI and OMT consumers, and runs per-guest automatic subtitle and
 * dubbing sessions against a local speech service. It also relays control, chat and TURN relay
 * data to each guest's studio page. BaslatAsync must run first: it starts the web, audio, relay
 * and signalling services, builds the engine under `_kilit`, then launches two background loops
 * that rebuild a crashed engine, refresh previews, resync subtitle sessions, recheck outputs and
 * refresh source lists. `_kilit` serializes channel reconfiguration; each subtitle session has its
 * own lock and a generation counter that lets loops and synthesis tasks drop stale work. Setting
 * changes are saved through Ayarlar.Kaydet or the debounced GecKaydet and announced to the UI
 * through Bildir.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Selvabex.Arayuz;
using Selvabex.Konusma;
using JalteRia.Core.Engine;
using JalteRia.Core.Renk;
using JalteRia.Core.Turn;

namespace JalteRia.Core;

/// <summary>Çağrı sisteminin çekirdeği: selvabex Engine'i denetler, konukları cihazlara bağlar,
/// NDI/SDI/OMT çıkışlarını yönetir, ayarları kaydeder ve arayüze olayları bildirir.</summary>
public sealed class CallMotoru : IAsyncDisposable
{
	/// <summary>Konuğun sesini konuşma servisine akıtan motor çıkışının port numarası.</summary>
	private const int PortKonusma = 1300;

	/// <summary>Çıkış kanalında dublaj sesinin ve altyazı şablonunun katmanları.</summary>
	private const int KatmanDublaj = 20;

	private const int KatmanAltyazi = 30;

	/// <summary>Altyazı şablonunun adı (template/&lt;ad&gt;.html). Metin değişince şablon
	/// yeniden yüklenmez, yalnız verisi güncellenir.</summary>
	private const string AltyaziSablonu = "jalteria-altyazi";

	/// <summary>Altyazı şablonunun içeriği; veri "selvabex64" alanında Base64 kodlu JSON olarak gelir.</summary>
	private const string AltyaziHtml = "<!doctype html>\n<html><head><meta charset=\"utf-8\"><title>jalteRia altyazı</title>\n<style>\nhtml,body{margin:0;padding:0;background:transparent;overflow:hidden;width:100%;height:100%}\n#k{position:absolute;left:5%;right:5%;bottom:8%;text-align:center;font:600 46px/1.32 \"Segoe UI\",Arial,sans-serif;color:#fff}\n#k span{background:rgba(0,0,0,.74);padding:.07em .4em;white-space:pre-line;border-radius:4px;-webkit-box-decoration-break:clone;box-decoration-break:clone}\n</style></head>\n<body><div id=\"k\"></div>\n<script>\nfunction coz(s){try{var d=JSON.parse(s);if(d&&d.selvabex64){return JSON.parse(decodeURIComponent(escape(atob(d.selvabex64))));}return d;}catch(e){return {metin:String(s||\"\")};}}\nfunction update(s){var d=coz(s),k=document.getElementById('k');if(d.boyut)k.style.fontSize=(d.boyut*(window.innerHeight||1080)/1080)+'px';if(d.alt!=null)k.style.bottom=d.alt+'%';k.innerHTML='';if(d.metin){var sp=document.createElement('span');sp.textContent=d.metin;k.appendChild(sp);}}\nfunction play(){} function next(){} function stop(){document.getElementById('k').innerHTML='';} function remove(){stop();}\n</script></body></html>";

	/// <summary>
	/// Consumer port indices on engine channels. CikisDenetleAsync matches the DeckLink, NDI and
	/// OMT ones against `port_N` element names in INFO replies, so these values must stay distinct
	/// from each other.
	/// </summary>
	private const int PortOnizleme = 700;
	private const int PortDonusKare = 770;
	private const int PortSes = 771;
	private const int PortDeckLink = 900;
	private const int PortNdi = 920;
	private const int PortOmt = 930;

	/// <summary>Sınama için sabit dış adres; boşsa aktarma sunucusunun bulduğu adres kullanılır.</summary>
	private const string SinamaDis = "";

	/// <summary>
	/// Created lazily by the Konusma property on first use.
	/// </summary>
	private KonusmaIstemcisi? _konusma;
	/// <summary>
	/// Set once the template file is known to match AltyaziHtml on disk, so SablonYaz touches the
	/// disk at most once per process.
	/// </summary>
	private bool _sablonYazildi;
	/// <summary>
	/// Volatile because the watchdog loops and AltyaziEsitleAsync read it from other threads; once
	/// true, every subtitle session counts as unwanted and is closed.
	/// </summary>
	private volatile bool _kapaniyor;
	/// <summary>
	/// The user's preview switch; previews are added only when this is on and the channel actually
	/// carries a picture.
	/// </summary>
	private bool _onizlemeIstenen;
	/// <summary>
	/// Whether the return-frame preview consumer is on channel 1; reset on each engine rebuild,
	/// since a fresh engine has no consumers.
	/// </summary>
	private bool _donusKareEkli;
	/// <summary>
	/// 0/1 flag swapped with Interlocked.Exchange so the firewall check runs only once per process.
	/// </summary>
	private int _gdDenetlendi;
	/// <summary>
	/// 0/1 debounce flag for GecKaydet; 1 while a delayed save is pending.
	/// </summary>
	private int _kaydetBekliyor;
	/// <summary>
	/// UTF-8 bytes of the relay key, cached on first use by TurnAnahtar.
	/// </summary>
	private byte[]? _turnAnahtar;
	/// <summary>
	/// 0/1 guard so only one TurnAdresBildir pass runs at a time.
	/// </summary>
	private int _turnBildiriliyor;

	/// <summary>
	/// Per-guest state of a subtitle/dubbing session. Most fields are changed under Kilit; Tutma
	/// and MotorKayip are volatile because they are read without it, and Sentezde is changed with
	/// Interlocked.
	/// </summary>
	private sealed class AltyaziOturumu
	{
		/// <summary>Oturumun okuma döngüsünü kapanışta ya da motor yeniden başlarken keser.</summary>
		public System.Threading.CancellationTokenSource? Iptal;

		/// <summary>
		/// Incremented on every open and close. Loops and synthesis tasks capture it at start and
		/// drop their result when it no longer matches.
		/// </summary>
		public int Nesil;
		/// <summary>
		/// True between a successful AltyaziAcAsync and the next AltyaziKapatAsync.
		/// </summary>
		public bool Acik;
		/// <summary>
		/// Set by AltyaziMotorSifirla when the engine is rebuilt; makes AltyaziEsitleAsync reopen
		/// the session and skip engine cleanup for the lost layers.
		/// </summary>
		public volatile bool MotorKayip;
		/// <summary>
		/// Environment.TickCount64 of the last open attempt; setting it to 0 lets the next sync
		/// retry at once despite the 20-second backoff.
		/// </summary>
		public long SonDeneme;
		/// <summary>
		/// Whether the CG template has been added on the subtitle layer; until then text goes
		/// through CG ADD instead of CG UPDATE.
		/// </summary>
		public bool SablonAcik;
		/// <summary>
		/// A non-empty subtitle is on screen and waiting for the clearing rule in AltyaziIsleAsync.
		/// </summary>
		public bool Gosteriliyor;
		/// <summary>
		/// Makes synthesis failures raise a UI warning at most once per session generation.
		/// </summary>
		public bool SentezHatasi;
		/// <summary>
		/// Earliest UTC time the current subtitle may be cleared, taken from the reading time of
		/// its text.
		/// </summary>
		public DateTime KalmaSonu;
		/// <summary>
		/// UTC time at which the currently playing dub clip is expected to end, with a small margin
		/// added.
		/// </summary>
		public DateTime CalmaSonu;
		/// <summary>
		/// Count of queued or running synthesis tasks; ducking is not lifted while it is above
		/// zero.
		/// </summary>
		public int Sentezde;
		/// <summary>Konuşma ya da dublaj sürüyor mu — sürerken konuk çıkış sesi kısılır.</summary>
		public volatile bool Tutma;
		/// <summary>
		/// Guards session state against the polling loop, settings changes and synthesis results.
		/// </summary>
		public readonly SemaphoreSlim Kilit = new(1, 1);
		/// <summary>
		/// Lets only one synthesis request run at a time, so clips are produced one after another.
		/// </summary>
		public readonly SemaphoreSlim SentezKilit = new(1, 1);
		/// <summary>
		/// Settings signature from AltyaziImza that the open session was built with; "" when
		/// closed.
		/// </summary>
		public string Imza = "";
		/// <summary>
		/// Last open error text, "" when none; also used to throttle retries.
		/// </summary>
		public string Hata = "";
		/// <summary>
		/// Text last sent to the subtitle template; "" when nothing is shown.
		/// </summary>
		public string Ekrandaki = "";
		/// <summary>
		/// UTC time speech was last detected; drives the ducking decisions in DublajTikAsync.
		/// </summary>
		public DateTime SonKonusma = DateTime.MinValue;
		/// <summary>
		/// Synthesized clips (file, duration in seconds) waiting to play on the dub layer.
		/// </summary>
		public readonly Queue<(string Dosya, double Sure)> Kuyruk = new();
	}

	/// <summary>
	/// What the engine has actually been given for one guest's output channel; CikisUygulaAsync
	/// compares it with the desired settings to add or remove consumers.
	/// </summary>
	private sealed class CikisDurumu
	{
		/// <summary>
		/// DeckLink device index currently added as a consumer, 0 for none.
		/// </summary>
		public int DeckLink;
		/// <summary>
		/// The DeckLink consumer was added but the engine log showed it never started after the
		/// retry; keeps CikisDenetleAsync from retrying it again and again.
		/// </summary>
		public bool Oynamiyor;
		/// <summary>
		/// Whether the route from the source channel to the output's layer 10 was set up
		/// successfully.
		/// </summary>
		public bool Rota;
		/// <summary>
		/// NDI name currently published, "" for none; the OMT field below follows the same rule.
		/// </summary>
		public string Ndi = "";
		public string Omt = "";
	}

	/// <summary>
	/// Result of a relay port test, kept in SonTurnDenemesi for display.
	/// </summary>
	public sealed record TurnDenemesi(string Ip, bool Tcp, bool Udp, DateTime Zaman);

	/// <summary>
	/// Concurrent because UI calls, the watchdog and each session's loop all look up sessions.
	/// </summary>
	private readonly ConcurrentDictionary<int, AltyaziOturumu> _altyazi = new();

	public sealed record AltyaziDurum(
		bool Calisiyor, bool Kisik, bool DublajCaliyor, string Metin, string Hata);

	public Ayarlar Ayarlar { get; }
	public MotorSunucusu Motor { get; }
	public AmcpIstemci? Amcp { get; private set; }
	public SesSantrali Ses { get; }
	public SinyalServisi Sinyal { get; }
	public WebSunucusu Web { get; }
	public GorusmeKaydi Gorusmeler { get; }
	public IReadOnlyList<Konuk> Konuklar { get; }
	public int KonukSayisi { get; }
	/// <summary>
	/// False while MotoruKurAsync runs; output, preview and subtitle work skip or treat sessions as
	/// unwanted until it is true.
	/// </summary>
	public bool MotorHazir { get; private set; }

	/// <summary>
	/// Raised by Bildir after any state change the UI should redraw.
	/// </summary>
	public event Action? Degisti;
	public event Action<string>? Uyari;
	public event Action? MotorBasladi;
	public event Action? GuvenlikDuvariGerekli;
	public event Action<int>? SohbetGeldi;

	public List<DeckLinkAygiti> DeckLinkler { get; private set; } = new();
	public List<string> NdiKaynaklari { get; private set; } = new();
	public List<string> OmtKaynaklari { get; private set; } = new();
	public string GirisDurum { get; private set; } = "";
	public string TurnHata { get; private set; } = "";
	public TurnSunucusu? Turn { get; private set; }
	public TurnDenemesi? SonTurnDenemesi { get; private set; }

	/// <summary>
	/// Serializes engine reconfiguration: engine rebuilds, input and output changes, output checks,
	/// previews and the DeckLink retry.
	/// </summary>
	private readonly SemaphoreSlim _kilit = new(1, 1);
	/// <summary>
	/// Cancelled on dispose; each subtitle session's token is linked to it, so cancelling it stops
	/// every loop.
	/// </summary>
	private readonly CancellationTokenSource _iptal = new();
	/// <summary>
	/// Keeps source list refreshes from running at the same time.
	/// </summary>
	private readonly SemaphoreSlim _listeKilit = new(1, 1);
	/// <summary>
	/// Output state per guest number, replaced with empty state on each engine rebuild.
	/// </summary>
	private readonly Dictionary<int, CikisDurumu> _cikis = new();
	/// <summary>
	/// Channels that currently have a preview consumer.
	/// </summary>
	private readonly HashSet<int> _onizlemeEkli = new();
	/// <summary>
	/// Last Environment.TickCount64 at which each channel needed a preview; accessed under lock.
	/// </summary>
	private readonly Dictionary<int, long> _onizlemeGerek = new();
	/// <summary>
	/// Per-guest 0/1/2 state of RenkIste, indexed by guest number minus one.
	/// </summary>
	private readonly int[] _renkBekleyen = new int[Ayarlar.EnCokKonuk];
	/// <summary>
	/// Fingerprint of the relay entry last sent successfully to each guest.
	/// </summary>
	private readonly Dictionary<int, string> _turnBildirilen = new();

	/// <summary>
	/// The only command names KonukKomut forwards to a guest's page.
	/// </summary>
	private static readonly HashSet<string> Komutlar = new()
	{
		"kamera", "mikrofon", "hoparlor", "mikAc", "mikKapat", "kamAc", "kamKapat",
		"sesKipi", "zoom", "odak", "fener", "cevir", "yenile",
	};

	/// <summary>
	/// KonukSayisi is clamped to 1–4 and each Konuk is bound to settings slot n−1, so
	/// ayarlar.Konuklar must hold at least that many entries. The services receive this instance
	/// and can call back into it.
	/// </summary>
	public CallMotoru(Ayarlar ayarlar, int konukSayisi)
	{
		Ayarlar = ayarlar;
		KonukSayisi = Math.Clamp(konukSayisi, 1, 4);
		Konuklar = Enumerable.Range(1, KonukSayisi)
			.Select(n => new Konuk { No = n, Ayar = ayarlar.Konuklar[n - 1] })
			.ToList();
		Motor = new MotorSunucusu(Ayarlar.VeriKoku)
		{
			KonukSayisi = KonukSayisi,
			VideoBicimi = ayarlar.VideoBicimi,
			DonanimCozucu = ayarlar.DonanimCozucu,
		};
		Ses = new SesSantrali(this);
		Sinyal = new SinyalServisi(this);
		Web = new WebSunucusu(this);
		Gorusmeler = new GorusmeKaydi(this);
	}

	/// <summary>
	/// Guest numbers are 1-based; an out-of-range number throws from the list indexer, so callers
	/// that take outside input should check KonukVar first.
	/// </summary>
	public Konuk K(int no) => Konuklar[no - 1];

	public bool KonukVar(int no) => no >= 1 && no <= KonukSayisi;

	public void Bildir() => Degisti?.Invoke();

	/// <summary>
	/// Logs the warning before raising the event, so it is recorded even when no UI is subscribed.
	/// </summary>
	public void Uyar(string m)
	{
		Gunluk.Yaz("UYARI " + m);
		Uyari?.Invoke(m);
	}

	/// <summary>
	/// Formats numbers the way the engine expects, through Engine.Amcp.Sayi.
	/// </summary>
	private static string S(double d) => Engine.Amcp.Sayi(d);

	/// <summary>
	/// Converts dB to linear gain, with −60 dB or lower treated as silence: 0 dB → 1, −6 dB → about
	/// 0.501, +12 dB → about 3.98.
	/// </summary>
	public static double Genlik(double db) => db <= -60 ? 0 : Math.Pow(10, db / 20);

	// ---- Altyazı ve dublaj ----

	public static string[] AltyaziDilleri(string kaynak) =>
		kaynak == "en" ? new[] { "en", "de", "ar" } : new[] { "tr", "en", "de", "ar" };

	/// <summary>
	/// The first entry is the default dub language in AltyaziDuzelt: "de" for English speakers,
	/// "en" otherwise. Each list also holds the speaking language itself.
	/// </summary>
	public static string[] DublajDilleri(string kaynak) =>
		kaynak == "en" ? new[] { "de", "ar", "en" } : new[] { "en", "de", "ar", "tr" };

	/// <summary>
	/// Repairs a guest's language settings in order: an unknown speaking language becomes "tr"
	/// first, because the subtitle and dub checks that follow depend on it.
	/// </summary>
	internal static void AltyaziDuzelt(KonukAyari a)
	{
		if (!KonusmaDilleri.Contains(a.KonusmaDili))
			a.KonusmaDili = "tr";
		// An unsupported subtitle language falls back to the speaking language, which means no
		// translation is needed.
		if (!AltyaziDilleri(a.KonusmaDili).Contains(a.AltyaziDili))
			a.AltyaziDili = a.KonusmaDili;
		if (!DublajDilleri(a.KonusmaDili).Contains(a.DublajDili))
			a.DublajDili = DublajDilleri(a.KonusmaDili)[0];
		// An unknown voice id is replaced with "kadin-1".
		if (DublajSesi.Hepsi.All(s => s.Id != a.DublajSesi))
			a.DublajSesi = "kadin-1";
	}

	/// <summary>
	/// Creates the session object on first access; only called once a session is wanted or already
	/// exists.
	/// </summary>
	private AltyaziOturumu AO(int no) => _altyazi.GetOrAdd(no, _ => new AltyaziOturumu());

	private KonusmaIstemcisi Konusma => _konusma ??= new KonusmaIstemcisi(Ayarlar.KonusmaServisPortu);

	private static string OturumAdi(int no) => "call-" + no;

	/// <summary>
	/// Each guest gets its own audio port above a configured base: with base 5000, guest 3 uses
	/// 5002.
	/// </summary>
	private int KonusmaSesPortu(int no) => Ayarlar.KonusmaSesPortuTaban + no - 1;

	/// <summary>
	/// True only while an existing session is ducking the guest; CikisSesiUygulaAsync uses it to
	/// apply the dub attenuation.
	/// </summary>
	private bool DublajTutuyor(int no) => _altyazi.TryGetValue(no, out var o) && o.Tutma;

	/// <summary>
	/// Returns the original text when the target language is the speaking language, else the
	/// translation or "" when the service has none; callers skip empty text.
	/// </summary>
	private static string Dilde(KonusmaSatiri s, string dil, string kaynak)
	{
		if (dil == kaynak)
			return s.Metin;
		return s.Ceviri.TryGetValue(dil, out var m) ? m : "";
	}

	/// <summary>Konuğun otomatik altyazı ve dublaj durumu.</summary>
	public AltyaziDurum AltyaziDurumu(int no)
	{
		// A session whose engine was lost is reported as not running even though Acik is still
		// true.
		return _altyazi.TryGetValue(no, out var o)
			? new AltyaziDurum(o.Acik && !o.MotorKayip, o.Tutma,
				DateTime.UtcNow < o.CalmaSonu, o.Ekrandaki, o.Hata)
			: new AltyaziDurum(false, false, false, "", "");
	}

	public static readonly string[] KonusmaDilleri = { "tr", "en" };

	/// <summary>Bir konuğa ayrı konuşma dili / altyazı dili / dublaj dili / dublaj sesi
	/// atanır, servis o konuk için oturumu yeniden kurar. Geçersiz değer ya da kurulum
	/// hatası mesajla döner.</summary>
	public async Task<string?> AltyaziAyarlaAsync(int konuk, bool? acik = null, string? dil = null,
		bool? dublaj = null, string? dublajDili = null, string? ses = null,
		string? konusmaDili = null)
	{
		// K throws for an invalid guest number before anything is checked or saved.
		var k = K(konuk);
		var a = k.Ayar;
		var konus = konusmaDili ?? a.KonusmaDili;
		// Each given value is checked against the lists for the new speaking language when one is
		// given; any invalid value rejects the whole call before anything is changed.
		if (konusmaDili is not null && !KonusmaDilleri.Contains(konusmaDili)
			|| dil is not null && !AltyaziDilleri(konus).Contains(dil)
			|| dublajDili is not null && !DublajDilleri(konus).Contains(dublajDili)
			|| ses is not null && DublajSesi.Hepsi.All(x => x.Id != ses))
			return Dil.T("hata_gecersiz");

		if (konusmaDili is not null)
			a.KonusmaDili = konusmaDili;
		if (dil is not null)
			a.AltyaziDili = dil;
		if (dublajDili is not null)
			a.DublajDili = dublajDili;
		if (ses is not null)
			a.DublajSesi = ses;
		if (acik is not null)
			a.Altyazi = acik.Value;
		if (dublaj is not null)
			a.Dublaj = dublaj.Value;

		// Fixes combinations made invalid by a speaking-language change: switching to "en" while
		// subtitles are set to "tr" resets the subtitle language to "en".
		AltyaziDuzelt(a);
		Ayarlar.Kaydet();
		Bildir();

		// Zeroing SonDeneme bypasses the 20-second retry backoff, so the user's change is applied
		// right away.
		_altyazi.GetOrAdd(konuk, _ => new AltyaziOturumu()).SonDeneme = 0; // istek gelince başlat
		var sonuc = await AltyaziEsitleAsync(k);
		Bildir();
		return sonuc;
	}

	/// <summary>Dublaj sırasında konuk sesinin kısılma miktarı (dB, -40…0), altyazı yazı
	/// boyutu ve alttan uzaklığı (%). Açık altyazılara hemen uygulanır.</summary>
	public void AltyaziGenelAyarla(double? kismaDb, int? boyut, int? alt)
	{
		// NaN and infinity are ignored; the value is clamped and rounded to whole dB, e.g. −17.6 →
		// −18 and −55 → −40.
		if (kismaDb is { } d && double.IsFinite(d))
			Ayarlar.DublajKismaDb = Math.Round(Math.Clamp(d, -40, 0));
		if (boyut is { } b)
			Ayarlar.AltyaziBoyut = Math.Clamp(b, 20, 120);
		if (alt is { } t)
			Ayarlar.AltyaziAltYuzde = Math.Clamp(t, 0, 40);
		Ayarlar.Kaydet();
		Bildir();
		// Each open session is updated in the background under its own lock, so the update cannot
		// interleave with that session's polling loop.
		foreach (var k in Konuklar)
			if (_altyazi.TryGetValue(k.No, out var o) && o.Acik)
				_ = Task.Run(async () =>
				{
					await o.Kilit.WaitAsync();
					try
					{
						// Acik is checked again after waiting, because the session may have closed
						// while this task waited for the lock.
						if (!o.Acik) return;
						// zorla resends the unchanged text so the new size and position take
						// effect on screen.
						if (o.SablonAcik)
							await AltyaziGosterAsync(k, o, o.Ekrandaki, zorla: true);
						// A ducking guest is reapplied with a 5-frame ramp so the new attenuation
						// takes effect.
						if (o.Tutma)
							await CikisSesiUygulaAsync(k, 5);
					}
					finally { o.Kilit.Release(); }
				});
	}

	/// <summary>Oturumun ayar imzası: dil, dublaj ya da ses portu değişince servis
	/// kurulumu baştan yapılır.</summary>
	private string AltyaziImza(Konuk k)
	{
		// Example signature "tr|en|-|5002": Turkish speech, English subtitles, no dubbing, audio
		// port 5002. Any difference makes AltyaziEsitleAsync rebuild the session.
		var a = k.Ayar;
		return $"{a.KonusmaDili}|{(a.Altyazi ? a.AltyaziDili : "-")}"
			+ $"|{(a.Dublaj ? a.DublajDili : "-")}|{KonusmaSesPortu(k.No)}";
	}

	/// <summary>
	/// 0/1 flag so only one sync pass over all guests runs at a time.
	/// </summary>
	private int _esitleniyor;

	/// <summary>Tüm konukların oturumlarını istenen duruma getirir; aynı anda tek tur çalışır.</summary>
	internal async Task AltyaziHepsiniEsitleAsync()
	{
		// A second caller returns at once instead of waiting; the watchdog calls this every second
		// without awaiting it.
		if (Interlocked.Exchange(ref _esitleniyor, 1) == 1) return;
		try
		{
			foreach (var k in Konuklar)
				await AltyaziEsitleAsync(k);
		}
		catch (Exception ex) { Gunluk.Yaz("Altyazı eşitleme: " + ex.Message); }
		finally { Volatile.Write(ref _esitleniyor, 0); }
	}

	/// <summary>Motor yeniden kurulurken açık oturumlar kayıp sayılır; bekçi onları yeniden açar.</summary>
	private void AltyaziMotorSifirla()
	{
		// Acik stays true so AltyaziEsitleAsync sees MotorKayip, closes without engine commands
		// and reopens on the new engine.
		foreach (var o in _altyazi.Values)
			if (o.Acik)
			{
				o.MotorKayip = true;
				// Ducking is cleared because the volume settings went away with the old engine.
				o.Tutma = false;
				// Cancelling ends the session's polling loop; a token already disposed or
				// cancelled is ignored.
				try { o.Iptal?.Cancel(); } catch { }
			}
	}

	internal async Task<string?> AltyaziEsitleAsync(Konuk k)
	{
		var a = k.Ayar;
		// A session is wanted only when not closing, the engine is ready, subtitles or dubbing is
		// on, and the guest's connection state is "connected" or "disconnected".
		var istendi = !_kapaniyor && MotorHazir
			&& (a.Altyazi || a.Dublaj)
			&& k.Baglanti is "connected" or "disconnected";
		// Guests that never had a session and don't want one get no session object.
		if (!istendi && !_altyazi.ContainsKey(k.No))
			return null;
		var o = AO(k.No);
		await o.Kilit.WaitAsync();
		try
		{
			// An unwanted session gets signature "", which never matches an open one, so it is
			// closed below.
			var imza = istendi ? AltyaziImza(k) : "";
			// Already in the desired state: open, same settings and engine not lost.
			if (o.Acik && o.Imza == imza && !o.MotorKayip)
				return null;
			// Any mismatch is handled by closing and reopening from scratch instead of patching
			// the session.
			if (o.Acik)
				await AltyaziKapatAsync(k, o);

			if (!istendi)
			{
				if (o.Hata.Length > 0)
				{
					o.Hata = "";
					Bildir();
				}
				return null;
			}
			// After a failure the cached error is returned for 20 seconds: a failure at tick
			// 100000 is not retried at 105000, but is retried at 120000 or later.
			if (o.Hata.Length > 0 && Environment.TickCount64 - o.SonDeneme < 20_000)
				return o.Hata;   // son hatadan sonra sık deneme yok

			o.SonDeneme = Environment.TickCount64;
			var hata = await AltyaziAcAsync(k, o, imza);
			if (hata is not null)
			{
				// The UI is warned only when the error text changes, so repeated identical
				// failures are only logged through Hata.
				var ilkHata = o.Hata != hata;
				o.Hata = hata;
				if (ilkHata)
					Uyar(Dil.T("altyazi_hata", k.No, hata));
				Bildir();
				return hata;
			}
			o.Hata = "";
			Bildir();
			return null;
		}
		finally { o.Kilit.Release(); }
	}

	/// <summary>Konuşma servisini başlatır, oturumu açar ve konuğun sesini motordan servise
	/// akıtır. Hata olursa mesajını döner.</summary>
	private async Task<string?> AltyaziAcAsync(Konuk k, AltyaziOturumu o, string imza)
	{
		var a = k.Ayar;
		// The service start returns null on success and an error message otherwise.
		var konusma = await Konusma.CalistirAsync();
		if (konusma is not null)
			return Dil.T("altyazi_servis_yok") + " " + konusma;

		var port = KonusmaSesPortu(k.No);
		// Translation targets are requested only for subtitle or dub languages different from the
		// speaking language.
		var istek = new List<string>();
		if (a.Altyazi && a.AltyaziDili != a.KonusmaDili)
			istek.Add(a.AltyaziDili);   // aynı dilse çeviri istenmez
		if (a.Dublaj && a.DublajDili != a.KonusmaDili)
			istek.Add(a.DublajDili);
		try
		{
			// The last argument is the language the service should return for display: the
			// subtitle language, or the speaking language when subtitles are off.
			await Konusma.OturumAcAsync(OturumAdi(k.No), port, a.KonusmaDili, istek,
				a.Altyazi ? a.AltyaziDili : a.KonusmaDili);
		}
		catch (Exception ex) { return Dil.T("altyazi_servis_yok") + " " + ex.Message; }

		// Konuğun sesi mono 16 kHz s16le olarak servise akıtılır.
		var cevap = await KomutAsync($"ADD {MotorSunucusu.Kaynak(k.No)}-{PortKonusma} STREAM "
			+ $"{Engine.Amcp.Tirnak($"tcp://127.0.0.1:{port}")} -vn -codec:a pcm_s16le "
			+ "-filter:a \"pan=mono|c0=0.5*c0+0.5*c1,aresample=16000\" -format s16le");
		// When the engine refuses the audio stream, the service session is closed again so it does
		// not linger.
		if (!Engine.Amcp.Basarili(cevap))
		{
			// Only the first line of the engine reply goes into the error message.
			await Konusma.OturumKapatAsync(OturumAdi(k.No));
			return Dil.T("altyazi_motor_hata", cevap.Split('\n')[0].Trim());
		}

		// Bumping Nesil makes any synthesis task or loop from an earlier generation discard its
		// results.
		o.Nesil++;
		o.Acik = true;
		o.MotorKayip = false;
		o.Imza = imza;
		o.SablonAcik = o.Gosteriliyor = o.SentezHatasi = false;
		o.Ekrandaki = "";
		o.Kuyruk.Clear();
		o.CalmaSonu = o.SonKonusma = DateTime.MinValue;
		o.Tutma = false;
		// The old token source is disposed and a new one linked to `_iptal`, so both closing the
		// session and disposing the whole object stop the new loop.
		o.Iptal?.Dispose();
		o.Iptal = CancellationTokenSource.CreateLinkedTokenSource(_iptal.Token);
		// Started without awaiting, and only when dubbing is on.
		if (a.Dublaj)
			_ = Konusma.IsitAsync();
		var nesil = o.Nesil;         // döngü, açıldığı turun oturumuna bakar
		var ct = o.Iptal.Token;
		// The loop runs on the thread pool and receives the generation and token captured just
		// above.
		_ = Task.Run(() => AltyaziDongusuAsync(k, o, nesil, ct));
		Gunluk.Yaz($"Konuk {k.No}: otomatik altyazı açıldı (konuşma {a.KonusmaDili}, "
			+ $"altyazı {(a.Altyazi ? a.AltyaziDili : "kapalı")}, "
			+ $"dublaj {(a.Dublaj ? a.DublajDili + " / " + a.DublajSesi : "kapalı")}, ses portu {port})");
		return null;
	}

	/// <summary>Şablonu ve dublaj katmanını temizler, çıkış sesini geri açar ve oturumu
	/// servis tarafında kapatır.</summary>
	private async Task AltyaziKapatAsync(Konuk k, AltyaziOturumu o)
	{
		// Acik is cleared and Nesil bumped before anything is awaited, so a running loop or
		// synthesis task sees the closed state as soon as it checks.
		o.Acik = false;
		o.Imza = "";
		o.Nesil++;
		try { o.Iptal?.Cancel(); } catch { }
		// Motor yeniden başladıysa eski katmanlar zaten yok.
		var motorVar = !o.MotorKayip;
		// Reset so a reopened session starts without the lost-engine flag.
		o.MotorKayip = false;
		if (motorVar)
		{
			// Removes the audio stream consumer and clears the dub and subtitle layers of the
			// guest's output channel.
			await KomutAsync($"REMOVE {MotorSunucusu.Kaynak(k.No)}-{PortKonusma}");
			await KomutAsync($"CLEAR {MotorSunucusu.Cikis(k.No)}-{KatmanDublaj}");
			await KomutAsync($"CLEAR {MotorSunucusu.Cikis(k.No)}-{KatmanAltyazi}");
		}
		o.SablonAcik = o.Gosteriliyor = false;
		o.Ekrandaki = "";
		o.Kuyruk.Clear();
		o.CalmaSonu = DateTime.MinValue;
		// The guest's output volume is restored with a 25-frame ramp, but only if it was ducked.
		if (o.Tutma)
		{
			o.Tutma = false;
			await CikisSesiUygulaAsync(k, 25);
		}
		// The service session is closed last, after the engine side has been cleaned up.
		await Konusma.OturumKapatAsync(OturumAdi(k.No));
		Gunluk.Yaz($"Konuk {k.No}: otomatik altyazı kapatıldı");
	}

	/// <summary>Servisten yeni satırları okur ve işler; oturum kapanınca ya da motor
	/// yeniden başlayınca biter.</summary>
	private async Task AltyaziDongusuAsync(Konuk k, AltyaziOturumu o, int nesil, CancellationToken ct)
	{
		// Cursor returned by the service, passed back so each read returns only newer lines.
		long son = 0;
		var ilk = true;   // artığı atla: açılışta bekleyen konuşma akışı mevcut olabilir
		// Consecutive read failures; only the first of a streak is logged.
		var hata = 0;
		while (!ct.IsCancellationRequested)
		{
			try
			{
				// The read takes the token, so closing the session interrupts a pending read.
				var okuma = await Konusma.OkuAsync(OturumAdi(k.No), son, ct);
				son = okuma.Son;
				// Waiting for the lock also observes the token, so a close in progress breaks the
				// loop instead of blocking it.
				await o.Kilit.WaitAsync(ct);
				try
				{
					if (o.Nesil != nesil || !o.Acik || o.MotorKayip)
						break;   // oturum kapandı ya da motor yeniden başladı
					await AltyaziIsleAsync(k, o, nesil, okuma, ilk);
				}
				finally { o.Kilit.Release(); }
				// Cleared only after a read has been processed, so the lines of the very first
				// read are discarded.
				ilk = false;
				hata = 0;
			}
			catch (OperationCanceledException) { break; }
			catch (Exception ex)
			{
				// The first failure of a streak is logged, then the loop waits 2 s on top of the
				// normal 250 ms poll.
				if (hata++ == 0)
					Gunluk.Yaz($"Konuk {k.No}: konuşma servisi okunamadı: {ex.Message}");
				try { await Task.Delay(2000, ct); } catch { break; }
			}
			// Poll interval between reads; cancellation during either delay ends the loop.
			try { await Task.Delay(250, ct); } catch { break; }
		}
	}

	/// <summary>Yeni satırları altyazıya basar ve dublaj için seslendirmeye gönderir;
	/// sessizlik sürünce ya da süre dolunca altyazıyı kaldırır.</summary>
	private async Task AltyaziIsleAsync(Konuk k, AltyaziOturumu o, int nesil, KonusmaOkuma okuma, bool ilk)
	{
		var a = k.Ayar;
		var simdi = DateTime.UtcNow;
		var satirlar = ilk ? new List<KonusmaSatiri>() : okuma.Satirlar;
		foreach (var sat in satirlar)
		{
			// Each new line replaces the previous subtitle right away, and its reading time pushes
			// back the earliest clearing time.
			if (a.Altyazi)
			{
				var m = Dilde(sat, a.AltyaziDili, a.KonusmaDili).Trim();
				if (m.Length > 0)
				{
					await AltyaziGosterAsync(k, o, m);
					o.Gosteriliyor = true;
					o.KalmaSonu = simdi.AddSeconds(
						KonusmaMetni.OkumaSuresi(m));
				}
			}
			// Each non-empty dub text is sent to synthesis without waiting; DublajSentezle runs
			// the requests one at a time.
			if (a.Dublaj)
			{
				var m = Dilde(sat, a.DublajDili, a.KonusmaDili).Trim();
				if (m.Length > 0)
					DublajSentezle(o, nesil, m, a.DublajDili, a.DublajSesi);
			}
		}

		if (o.Gosteriliyor)
		{
			// With no draft (Taslak null), the subtitle clears once silence exceeds 1200 ms and
			// the reading time has passed, or 3.5 s after the reading time; it always clears 30 s
			// after it. If the reading time ends at t=10 s: silence 1500 ms at t=11 → clear;
			// silence 500 ms → clear at t=13.5; drafts still arriving → clear at t=40.
			var kapat = okuma.Taslak == null
					&& (okuma.SessizMs > 1200 && simdi > o.KalmaSonu
						|| simdi > o.KalmaSonu.AddSeconds(3.5))
				|| simdi > o.KalmaSonu.AddSeconds(30);
			if (kapat)
			{
				await AltyaziGosterAsync(k, o, "");
				o.Gosteriliyor = false;
			}
		}

		// Called on every poll when dubbing is on; speech counts as present when the draft is real
		// speech or any new line has non-empty source text.
		if (a.Dublaj)
			await DublajTikAsync(k, o, simdi,
				KonusmaMetni.GercekTaslak(okuma.Taslak)
				|| satirlar.Any(s => s.Metin.Trim().Length > 0));
	}

	/// <summary>Metni altyazı şablonuna yazar; şablon kapalıysa önce açar.</summary>
	private async Task AltyaziGosterAsync(Konuk k, AltyaziOturumu o, string metin, bool zorla = false)
	{
		// Skips sends that change nothing: same text with the template open, or clearing when no
		// template exists. zorla overrides this.
		if (!zorla && metin == o.Ekrandaki && (o.SablonAcik || metin.Length == 0))
			return;
		var katman = $"{MotorSunucusu.Cikis(k.No)}-{KatmanAltyazi}";
		// Size and offset are clamped again with the same ranges AltyaziGenelAyarla uses.
		var json = JsonSerializer.Serialize(new
		{
			metin,
			boyut = Math.Clamp(Ayarlar.AltyaziBoyut, 20, 120),
			alt = Math.Clamp(Ayarlar.AltyaziAltYuzde, 0, 40),
		});
		// The JSON is sent Base64-encoded inside a small wrapper, so quotes and non-ASCII
		// characters in the text survive AMCP quoting; the template's script decodes it.
		var veri = Engine.Amcp.Tirnak("{\"selvabex64\":\""
			+ Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) + "\"}");
		if (!o.SablonAcik)
		{
			// With no template on screen, clearing only needs recording the empty text.
			if (metin.Length == 0)
			{
				o.Ekrandaki = "";
				return;
			}
			// The template file must exist in the engine's template folder before CG ADD can load
			// it.
			SablonYaz();
			o.SablonAcik = await KomutTamamAsync(
				$"CG {katman} ADD 1 {Engine.Amcp.Tirnak(AltyaziSablonu)} 1 {veri}");
			// On failure Ekrandaki is left as it was, so the next call with the same text tries CG
			// ADD again.
			if (!o.SablonAcik)
			{
				Gunluk.Yaz($"Konuk {k.No}: altyazı şablonu açılamadı");
				return;
			}
		}
		else
			await KomutAsync("CG " + katman + " UPDATE 1 " + veri);
		// Recorded after CG UPDATE whatever the engine replied.
		o.Ekrandaki = metin;
	}

	/// <summary>
	/// Writes the template file under the engine data folder, rewriting it only when the content
	/// differs; on failure the flag stays false so the next call tries again.
	/// </summary>
	private void SablonYaz()
	{
		if (_sablonYazildi) return;
		try
		{
			var yol = Path.Combine(Motor.VeriKlasoru, "motor", "template", AltyaziSablonu + ".html");
			Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
			if (!File.Exists(yol) || File.ReadAllText(yol) != AltyaziHtml)
				File.WriteAllText(yol, AltyaziHtml, new UTF8Encoding(false));
			_sablonYazildi = true;
		}
		catch (Exception ex) { Gunluk.Yaz("Altyazı şablonu yazılamadı: " + ex.Message); }
	}

	/// <summary>Metni sırayla seslendirir ve çalma kuyruğuna koyar; oturum bu arada
	/// değiştiyse sonuç atılır.</summary>
	private void DublajSentezle(AltyaziOturumu o, int nesil, string metin, string dil, string ses)
	{
		// Counted before the task is queued, so DublajTikAsync's check for pending synthesis
		// cannot lift ducking while this request waits.
		Interlocked.Increment(ref o.Sentezde);
		_ = Task.Run(async () =>
		{
			// Requests run one at a time; each waits for the previous one to finish.
			await o.SentezKilit.WaitAsync();
			try
			{
				// A request that waited while the session closed or reopened is dropped without
				// synthesis.
				if (o.Nesil != nesil)
					return;   // sıra beklerken oturum kapandıysa boşa üretme
				// Synthesis runs outside the session lock, so the polling loop keeps working
				// during it.
				var (dosya, sure) = await Konusma.SeslendirAsync(metin, dil, ses);
				await o.Kilit.WaitAsync();
				try
				{
					// The clip is queued only if the same session generation is still open.
					if (o.Nesil == nesil && o.Acik)
						o.Kuyruk.Enqueue((dosya, sure));
				}
				finally { o.Kilit.Release(); }
			}
			catch (Exception ex)
			{
				Gunluk.Yaz("Dublaj seslendirilemedi: " + ex.Message);
				// Only a failure from the current generation can warn, and only once per
				// generation.
				if (o.Nesil == nesil && !o.SentezHatasi)
				{
					o.SentezHatasi = true;   // oturum başına bir kez uyar
					Uyar(Dil.T("dublaj_hata", ex.Message));
				}
			}
			finally
			{
				// Release and decrement happen in finally, so a failed or dropped request never
				// blocks later ones or keeps ducking on.
				o.SentezKilit.Release();
				Interlocked.Decrement(ref o.Sentezde);
			}
		});
	}

	/// <summary>Kuyruktaki dublajı çalar; konuşma ya da dublaj sürerken konuk çıkış sesini
	/// kısar, sessizlik sürünce geri açar.</summary>
	private async Task DublajTikAsync(Konuk k, AltyaziOturumu o, DateTime simdi, bool konusma)
	{
		// Any speech detected in this poll refreshes the speech time.
		if (konusma)
			o.SonKonusma = simdi;

		// Seconds since speech was last detected.
		var boslukta = (simdi - o.SonKonusma).TotalSeconds;
		var caliyor = simdi < o.CalmaSonu;
		// A clip starts only when nothing is playing.
		if (!caliyor && o.Kuyruk.Count > 0)
		{
			// At most the two newest clips are kept: with four queued, the two oldest are dropped,
			// the third plays and the fourth waits.
			while (o.Kuyruk.Count > 2)
				o.Kuyruk.Dequeue(); // geride kalan eski cümleler atlanır
			var (dosya, sure) = o.Kuyruk.Dequeue();
			if (await KomutTamamAsync($"PLAY {MotorSunucusu.Cikis(k.No)}-{KatmanDublaj} "
				+ $"{Engine.Amcp.Yol(dosya)}"))
			{
				// The clip counts as playing for at least 0.5 s plus 0.1 s margin: a 2.3 s clip
				// ends after 2.4 s, a 0.2 s clip after 0.6 s.
				o.CalmaSonu = simdi.AddSeconds(Math.Max(0.5, sure) + 0.1);
				// The first clip ducks the guest's output with a 10-frame ramp.
				if (!o.Tutma)
				{
					o.Tutma = true;
					await CikisSesiUygulaAsync(k, 10);
				}
			}
		}
		else if (!o.Tutma && boslukta < 1)
		{
			// Speech within the last second ducks the output even before any dub clip is ready.
			o.Tutma = true;
			await CikisSesiUygulaAsync(k, 10);
		}
		else if (o.Tutma && !caliyor && o.Kuyruk.Count == 0 && Volatile.Read(ref o.Sentezde) == 0
			&& boslukta > 6)
		{
			// Ducking is lifted with a 25-frame ramp only when nothing plays, nothing is queued or
			// being synthesized and speech has been silent for over 6 s.
			o.Tutma = false;
			await CikisSesiUygulaAsync(k, 25);
		}
	}

	// ---- Motor ----

	public async Task BaslatAsync()
	{
		// Web and audio start before the engine is built, because MotoruKurAsync points source
		// layers at studio addresses and audio ports they provide.
		AcilisEkrani.Adim(24, "ses");
		await Web.BaslatAsync();
		Ses.Baslat();
		TurnUygula();
		Sinyal.Baslat();
		// Cache and old-record cleanup runs in the background and does not delay startup.
		_ = Task.Run(() =>
		{
			LutKitapligi.OnbellekTemizle();
			GorusmeKaydi.EskileriSil(Ayarlar.GorusmeGun);
		});
		// The first build runs under `_kilit` like later rebuilds, so UI calls arriving during
		// startup wait for it.
		await _kilit.WaitAsync();
		try
		{
			await MotoruKurAsync();
		}
		finally { _kilit.Release(); }
		// The watchdog loops start only after the first build has finished.
		_ = Task.Run(BekciAsync);
		_ = Task.Run(KaynakBekcisiAsync);
		Bildir();
	}

	private async Task MotoruKurAsync()
	{
		// MotorHazir goes false first, so watchdog checks and output work skip while the engine is
		// replaced, and subtitle sessions are marked lost.
		MotorHazir = false;
		AltyaziMotorSifirla();
		AcilisEkrani.Adim(38, "motor");
		await Task.Run(Motor.Baslat);
		// A new AMCP client is created after Baslat, using the port the engine reports.
		Amcp?.Dispose();
		Amcp = new AmcpIstemci(Motor.AmcpPort);
		// Every command the engine refuses is logged with the first line of its reply.
		Amcp.KomutGonderildi += (komut, cevap) =>
		{
			if (!Engine.Amcp.Basarili(cevap))
				Gunluk.Yaz("AMCP RED " + komut + " → " + cevap.Split('\n')[0]);
		};
		var bekleme = Stopwatch.StartNew();
		// Waits up to 120 s for the AMCP connection, giving up early if the engine process stops.
		await Amcp.BaglanAsync(TimeSpan.FromSeconds(120), () => !Motor.Calisiyor);
		if (bekleme.Elapsed.TotalSeconds >= 20)
			Gunluk.Yaz($"selvabex Engine geç açıldı ({bekleme.Elapsed.TotalSeconds:0} sn)");
		Gunluk.Yaz($"Motor hazır: AMCP {Motor.AmcpPort}, OSC {Motor.OscPort}, {Motor.VideoBicimi}, "
			+ $"{KonukSayisi} konuk, {Motor.ToplamKanal} kanal");
		AcilisEkrani.Adim(72, "cikislar");
		// The encoder takes resolution, rounded frame rate and scan type from the engine's channel
		// format.
		Kodlayici.KanalCozunurluk = $"{Motor.Cozunurluk.Item1}x{Motor.Cozunurluk.Item2}";
		Kodlayici.KanalFps = (int)Math.Round(Motor.KareHizi);
		Kodlayici.KanalIlerlemeli = !Motor.Gecmeli;
		// Consumer bookkeeping is reset because the fresh engine has no previews or outputs.
		_onizlemeEkli.Clear();
		_donusKareEkli = false;
		foreach (var k in Konuklar)
		{
			k.DeckLinkDurum = k.NdiDurum = k.OmtDurum = "";
			k.Baglanti = "";
			_cikis[k.No] = new CikisDurumu();
		}
		// The DeckLink list is refreshed before the input and outputs resolve device numbers
		// against it.
		await DeckLinkYenileAsync();
		// Channel 1 audio goes to the program port of the audio service.
		await SesYoluAsync(1, Ses.ProgramPort, "");
		// Each guest's source channel plays the guest's studio page on layer 10, streams its audio
		// to the guest port in stereo, and gets its color and framing applied.
		foreach (var k in Konuklar)
		{
			var kn = MotorSunucusu.Kaynak(k.No);
			await KomutAsync($"PLAY {kn}-10 [HTML] {Engine.Amcp.Tirnak(Web.StudyoAdresi(k.No))}");
			await SesYoluAsync(kn, Ses.KonukPort(k.No), "-filter:a pan=stereo|c0=c0|c1=c1 ");
			k.Kart = false;
			await GorunumUygulaAsync(k);
		}
		// The input is applied before MotorHazir is set; previews and outputs come after, because
		// those methods return at once while MotorHazir is false.
		await GirisUygulaAsync();
		MotorHazir = true;
		await OnizlemeUygulaAsync();
		foreach (var k in Konuklar)
			await CikisUygulaAsync(k);
		Web.MotorYenilendi();
		MotorBasladi?.Invoke();
	}

	private Task<string> SesYoluAsync(int kanal, int port, string suzgec)
	{
		// Adds a STREAM consumer that sends raw 16-bit PCM at SesSantrali.Hiz to a local TCP port.
		// A non-empty suzgec must end with a space, as in the guest call in MotoruKurAsync.
		return KomutAsync($"ADD {kanal}-{PortSes} STREAM {Engine.Amcp.Tirnak($"tcp://127.0.0.1:{port}")} "
			+ $"-vn -codec:a pcm_s16le -ar:a {SesSantrali.Hiz} {suzgec}-flush_packets 1 -format s16le");
	}

	internal Task<string> KomutAsync(string komut)
	{
		// Passes a timeout of 8000 to the client; returns the text "500" when no client exists
		// yet.
		return Amcp?.GonderAsync(komut, 8000) ?? Task.FromResult("500");
	}

	internal async Task<bool> KomutTamamAsync(string komut)
	{
		return Engine.Amcp.Basarili(await KomutAsync(komut));
	}

	private async Task BekciAsync()
	{
		// Counts ticks while the engine is ready, for the every-5th and every-20th jobs.
		var tur = 0;
		while (!_iptal.IsCancellationRequested)
		{
			try { await Task.Delay(1000, _iptal.Token); } catch { break; }
			if (_kapaniyor)
				return;
			try
			{
				// Crash check: the engine was ready but its process is no longer running.
				if (MotorHazir && !Motor.Calisiyor)
				{
					Uyar(Dil.T("motor_coktu"));
					await _kilit.WaitAsync();
					try
					{
						await MotoruKurAsync();
					}
					catch (Exception ex)
					{
						Gunluk.Yaz("Motor yeniden başlatılamadı: " + ex);
						// On failure MotorHazir is forced true and the engine stopped, so the next
						// tick sees ready-but-not-running and tries the rebuild again.
						MotorHazir = true;   // bir sonraki turda yeniden denensin
						Motor.Durdur();
					}
					finally { _kilit.Release(); }
					Bildir();
					continue;
				}
				// Every second: call records, previews and a subtitle sync without waiting for it;
				// every 5th tick the outputs are checked and every 20th the relay addresses are
				// resent.
				if (MotorHazir)
				{
					Gorusmeler.Tik();
					await OnizlemeGuncelleAsync();
					_ = AltyaziHepsiniEsitleAsync();
					if (++tur % 5 == 0)
						await CikisDenetleAsync();
					if (tur % 20 == 0)
						TurnAdresBildir();
				}
			}
			catch (Exception ex) { Gunluk.Yaz("Bekçi: " + ex.Message); }
		}
	}

	// ---- Kaynaklar ve giriş ----

	private async Task DeckLinkYenileAsync()
	{
		// The list is replaced only after a successful reply; on failure the previous list stays.
		var liste = new List<DeckLinkAygiti>();
		var cevap = await KomutAsync("DECKLINK LIST");
		if (!Engine.Amcp.Basarili(cevap))
			return;
		foreach (var satir in cevap.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			// Each line carries an index, two quoted labels, a direction, key and sub-device
			// fields and a persistent ID; lines that don't match are skipped.
			var m = Regex.Match(satir,
				@"^(\d+) ""([^""]*)"" ""([^""]*)"" (\w+) KEY=(\d),(\d) SUB=(\d+)/(\d+) ID=(-?\d+)");
			if (!m.Success)
				continue;
			// "IN" or "INOUT" marks a device usable as input; "OUT" or "INOUT" as output.
			var yon = m.Groups[4].Value;
			liste.Add(new DeckLinkAygiti(int.Parse(m.Groups[1].Value), m.Groups[2].Value, m.Groups[3].Value,
				yon == "IN" || yon == "INOUT", yon == "OUT" || yon == "INOUT",
				int.Parse(m.Groups[7].Value), int.Parse(m.Groups[8].Value), long.Parse(m.Groups[9].Value)));
		}
		DeckLinkler = liste;
	}

	private static List<string> ListeCoz(string cevap)
	{
		var liste = new List<string>();
		// The first line of the reply is skipped, and the first quoted text of each later line is
		// taken as a source name.
		foreach (var satir in cevap.Split('\n').Skip(1))
		{
			var m = Regex.Match(satir.Trim(), "\"([^\"]+)\"");
			if (m.Success)
				liste.Add(m.Groups[1].Value);
		}
		return liste;
	}

	private async Task KaynakBekcisiAsync()
	{
		// Refreshes every 3 s; the DeckLink list only every third round, including the first.
		var tur = 0;
		while (!_iptal.IsCancellationRequested)
		{
			try
			{
				if (MotorHazir && Motor.Calisiyor)
					await KaynaklariYenileAsync(tur % 3 == 0);
			}
			catch (Exception ex) { Gunluk.Yaz("Kaynak listesi: " + ex.Message); }
			try { await Task.Delay(3000, _iptal.Token); } catch { break; }
			tur++;
		}
	}

	public async Task KaynaklariYenileAsync(bool decklink = true)
	{
		// Refreshes from the watchdog and the UI cannot overlap.
		await _listeKilit.WaitAsync();
		try
		{
			// Signatures before and after let the UI be notified only when a list actually
			// changed.
			var once = KaynakImzasi();
			if (decklink)
				await DeckLinkYenileAsync();
			// Own outputs are hidden: a source named "<machine name> (" … "(jalteRia 1)" is
			// dropped when "jalteRia 1" is one of this machine's NDI or OMT names.
			var bizim = Konuklar.SelectMany(k => new[] { NdiAdi(k), OmtAdi(k) }).ToHashSet();

			// Bu bilgisayarın kendi çıkışları kaynak listesinde gösterilmez.
			bool Bizim(string ad) =>
				ad.StartsWith(Environment.MachineName + " (", StringComparison.OrdinalIgnoreCase)
				&& bizim.Any(b => ad.EndsWith("(" + b + ")"));

			var ndi = await KomutAsync("NDI LIST");
			var omt = await KomutAsync("OMT LIST");
			// A failed list reply keeps the previous list; names are sorted case-insensitively.
			if (Engine.Amcp.Basarili(ndi))
				NdiKaynaklari = ListeCoz(ndi).Where(x => !Bizim(x))
					.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
			if (Engine.Amcp.Basarili(omt))
				OmtKaynaklari = ListeCoz(omt).Where(x => !Bizim(x))
					.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
			if (KaynakImzasi() != once)
				Bildir();
		}
		finally { _listeKilit.Release(); }
	}

	private string KaynakImzasi()
	{
		// The "|" separator makes moving a name between the NDI and OMT lists change the
		// signature.
		return string.Join("\n", DeckLinkler.Select(d => $"{d.No}{d.Etiket}{d.Giris}{d.Cikis}")
			.Concat(NdiKaynaklari).Append("|").Concat(OmtKaynaklari));
	}

	private int DeckLinkNo(long kimlik, int no, bool giris)
	{
		// Resolves a stored device to its current index, or 0 when none is configured or found.
		if (no <= 0)
			return 0;
		// The persistent ID wins: stored ID 42 with index 2, now listed as index 3, resolves to 3.
		var aygit = kimlik != 0 ? DeckLinkler.FirstOrDefault(x => x.Kimlik == kimlik) : null;
		// Falls back to the index only when the stored ID or the device ID is 0; stored ID 42
		// missing while device 2 has ID 77 resolves to 0.
		aygit ??= DeckLinkler.FirstOrDefault(x => x.No == no && (kimlik == 0 || x.Kimlik == 0));
		// A device without the needed direction counts as not found.
		if (aygit is null || !(giris ? aygit.Giris : aygit.Cikis))
			return 0;
		return aygit.No;
	}

	public async Task<string?> GirisSecAsync(string tur, string kaynak, int deckLinkNo, string bicim)
	{
		// Type and format are checked before taking the lock, so invalid requests don't wait on
		// it.
		if (tur is not ("yok" or "decklink" or "ndi" or "omt"))
			return Dil.T("hata_gecersiz");
		if (bicim.Length > 0 && !MotorSunucusu.Bicimler.Contains(bicim))
			return Dil.T("hata_gecersiz");
		await _kilit.WaitAsync();
		try
		{
			// A given DeckLink number must be listed with input capability; 0 passes and is turned
			// into an input error by GirisUygulaAsync.
			if (tur == "decklink" && deckLinkNo > 0 && DeckLinkler.All(x => x.No != deckLinkNo || !x.Giris))
				return Dil.T("hata_decklink_yok", deckLinkNo);
			var g = Ayarlar.Giris;
			g.Tur = tur;
			g.Kaynak = kaynak.Trim();
			g.Bicim = bicim;
			g.DeckLinkNo = tur == "decklink" ? deckLinkNo : 0;
			// Stores the device's persistent ID, 0 when no device matches, so later renumbering is
			// followed.
			g.DeckLinkKimlik = DeckLinkler.FirstOrDefault(x => x.No == g.DeckLinkNo)?.Kimlik ?? 0;
			Ayarlar.Kaydet();
			await GirisUygulaAsync();
			await OnizlemeUygulaAsync();
			// Only a failed input gives an error; a cleared or empty input returns null.
			return GirisDurum == "hata" ? Dil.T("hata_giris") : null;
		}
		finally
		{
			// Released and announced in finally, so early returns also notify the UI.
			_kilit.Release();
			Bildir();
		}
	}

	private async Task GirisUygulaAsync()
	{
		const string katman = "1-10";
		// The input always plays on channel 1, layer 10.
		var g = Ayarlar.Giris;
		string? komut = null;
		switch (g.Tur)
		{
			case "decklink":
				var no = DeckLinkNo(g.DeckLinkKimlik, g.DeckLinkNo, true);
				if (no > 0)
					komut = $"PLAY {katman} DECKLINK {no}" + (g.Bicim.Length > 0 ? " FORMAT " + g.Bicim : "");
				break;
			case "ndi":
				if (g.Kaynak.Length > 0)
					komut = "PLAY " + katman + " " + Engine.Amcp.Tirnak("ndi://" + NdiAdresi(g.Kaynak));
				break;
			case "omt":
				if (g.Kaynak.Length > 0)
					komut = "PLAY " + katman + " OMT " + Engine.Amcp.Tirnak(g.Kaynak);
				break;
		}
		// With nothing to play the layer is cleared; that counts as an error only when a DeckLink
		// device was configured but couldn't be resolved.
		if (komut is null)
		{
			await KomutAsync("CLEAR " + katman);
			GirisDurum = g.Tur == "decklink" && g.DeckLinkNo > 0 ? "hata" : "";
			return;
		}
		// A refused play command is cleared and reported, so no stale source stays on the layer.
		GirisDurum = await KomutTamamAsync(komut) ? "acik" : "hata";
		if (GirisDurum == "hata")
		{
			await KomutAsync("CLEAR " + katman);
			Uyar(Dil.T("hata_giris"));
		}
	}

	/// <summary>"MAKİNE (KAYNAK)" biçimindeki adı motorun beklediği "MAKİNE/KAYNAK" adresine çevirir.</summary>
	private static string NdiAdresi(string ad)
	{
		// "PC1 (Cam A)" becomes "PC1/Cam A"; the split happens at the first " (", so "A (B) (C)"
		// becomes "A/B) (C". Names without this form pass through unchanged.
		var m = Regex.Match(ad, @"^(.+?) \((.*)\)$");
		return m.Success ? m.Groups[1].Value + "/" + m.Groups[2].Value : ad;
	}

	// ---- Çıkışlar ----

	public static string VarsayilanCikisAdi(int no) => "jalteRia " + no;

	/// <summary>
	/// An empty configured name means the default "jalteRia &lt;n&gt;".
	/// </summary>
	public string NdiAdi(Konuk k) => k.Ayar.NdiAd.Length > 0 ? k.Ayar.NdiAd : VarsayilanCikisAdi(k.No);

	public string OmtAdi(Konuk k) => k.Ayar.OmtAd.Length > 0 ? k.Ayar.OmtAd : VarsayilanCikisAdi(k.No);

	public async Task<string?> DeckLinkCikisAsync(int konuk, int no)
	{
		// Runs under `_kilit` because it changes engine consumers.
		await _kilit.WaitAsync();
		try
		{
			var k = K(konuk);
			if (no > 0)
			{
				// The device must be listed with output capability.
				var aygit = DeckLinkler.FirstOrDefault(x => x.No == no);
				if (aygit is null || !aygit.Cikis)
					return Dil.T("hata_decklink_yok", no);
				// Refused when another guest's output already resolves to the same device.
				var diger = Konuklar.FirstOrDefault(x =>
					x != k && DeckLinkNo(x.Ayar.DeckLinkKimlik, x.Ayar.DeckLinkNo, false) == no);
				if (diger is not null)
					return Dil.T("hata_decklink_cikista", no, diger.No);
				// Both index and persistent ID are stored so the choice survives renumbering.
				k.Ayar.DeckLinkNo = no;
				k.Ayar.DeckLinkKimlik = aygit.Kimlik;
			}
			else
			{
				k.Ayar.DeckLinkNo = 0;
				k.Ayar.DeckLinkKimlik = 0;
			}
			Ayarlar.Kaydet();
			await CikisUygulaAsync(k);
			return k.DeckLinkDurum == "hata" ? Dil.T("hata_decklink_acilmadi", no) : null;
		}
		finally
		{
			_kilit.Release();
			Bildir();
		}
	}

	public async Task<string?> AgCikisAsync(int konuk, bool omt, bool? ac = null, string? ad = null)
	{
		await _kilit.WaitAsync();
		try
		{
			var k = K(konuk);
			if (ad is not null)
			{
				// Control characters, quotes, backslashes and parentheses are stripped, so an own
				// output name cannot contain the parentheses Bizim and NdiAdresi split on.
				ad = Regex.Replace(ad, @"[\x00-\x1f""\\()]", "").Trim();
				if (ad.Length > 60)
					ad = ad.Substring(0, 60);
				// An empty name stands for the default; uniqueness is checked case-insensitively
				// against the effective names of other guests, within the same kind only.
				var etkin = ad.Length > 0 ? ad : VarsayilanCikisAdi(k.No);
				if (Konuklar.Any(x => x != k
					&& string.Equals(omt ? OmtAdi(x) : NdiAdi(x), etkin, StringComparison.OrdinalIgnoreCase)))
					return Dil.T("hata_ad_kullaniliyor", etkin);
				if (omt)
					k.Ayar.OmtAd = ad;
				else
					k.Ayar.NdiAd = ad;
			}
			if (ac is { } acik)
			{
				if (omt)
					k.Ayar.Omt = acik;
				else
					k.Ayar.Ndi = acik;
			}
			Ayarlar.Kaydet();
			await CikisUygulaAsync(k);
			return (omt ? k.OmtDurum : k.NdiDurum) == "hata"
				? Dil.T("hata_cikis_acilmadi", omt ? "OMT" : "NDI")
				: null;
		}
		finally
		{
			_kilit.Release();
			Bildir();
		}
	}

	private async Task CikisUygulaAsync(Konuk k)
	{
		// Does nothing until the engine is ready; MotoruKurAsync calls it again once it is.
		if (!MotorHazir)
			return;
		if (!_cikis.TryGetValue(k.No, out var d))
			_cikis[k.No] = d = new CikisDurumu();
		// The output channel number for this guest; the consumers below attach to it.
		var kn = MotorSunucusu.Cikis(k.No);
		var dl = DeckLinkNo(k.Ayar.DeckLinkKimlik, k.Ayar.DeckLinkNo, false);
		var ndi = k.Ayar.Ndi ? NdiAdi(k) : "";
		var omt = k.Ayar.Omt ? OmtAdi(k) : "";

		async Task RotaKurAsync()
		{
			// Routes the guest's source channel into output layer 10, then reapplies the output
			// volume at once with 0 frames.
			d.Rota = await KomutTamamAsync($"PLAY {kn}-10 route://{MotorSunucusu.Kaynak(k.No)}");
			await CikisSesiUygulaAsync(k, 0);
		}

		// Consumers whose target changed are removed first, so the adds below can create them
		// anew.
		if (d.DeckLink > 0 && d.DeckLink != dl)
		{
			await KomutAsync($"REMOVE {kn}-{PortDeckLink}");
			d.DeckLink = 0;
		}
		if (d.Ndi.Length > 0 && d.Ndi != ndi)
		{
			await KomutAsync($"REMOVE {kn}-{PortNdi}");
			d.Ndi = "";
		}
		if (d.Omt.Length > 0 && d.Omt != omt)
		{
			await KomutAsync($"REMOVE {kn}-{PortOmt}");
			d.Omt = "";
		}
		// True when the channel had no consumers before this call.
		var ilk = d.DeckLink == 0 && d.Ndi == "" && d.Omt == "";
		if (!d.Rota)
			await RotaKurAsync();
		// Log length before adding DeckLink, so the checker reads only lines written afterwards;
		// −1 when no log file exists.
		var gunlukBoy = MotorGunlugu()?.Length ?? -1;

		// Adds a DeckLink consumer with embedded audio and without keying, then checks the engine
		// log in the background.
		if (dl > 0 && d.DeckLink == 0
			&& await KomutTamamAsync($"ADD {kn}-{PortDeckLink} DECKLINK {dl} EMBEDDED_AUDIO DISABLED_KEY"))
		{
			d.DeckLink = dl;
			d.Oynamiyor = false;
			_ = Task.Run(() => DeckLinkOynuyorMuAsync(k, dl, gunlukBoy));
		}
		if (ndi.Length > 0 && d.Ndi.Length == 0
			&& await KomutTamamAsync($"ADD {kn}-{PortNdi} NDI NAME {Engine.Amcp.Tirnak(ndi)}"))
			d.Ndi = ndi;
		if (omt.Length > 0 && d.Omt.Length == 0
			&& await KomutTamamAsync($"ADD {kn}-{PortOmt} OMT NAME {Engine.Amcp.Tirnak(omt)} QUALITY HIGH"))
			d.Omt = omt;

		// Used to rebuild the route once the first consumer has been added.
		var acildi = d.DeckLink > 0 || d.Ndi.Length > 0 || d.Omt.Length > 0;
		if (ilk && acildi)
		{
			// İlk çıkış eklenince rota yeniden kurulur.
			await Task.Delay(120);
			await RotaKurAsync();
		}
		// No DeckLink wanted or added means nothing can be marked as not playing.
		if (dl == 0 || d.DeckLink == 0)
			d.Oynamiyor = false;
		// Status is "" when not configured, "acik" when working and "hata" when failed; a DeckLink
		// number that doesn't resolve shows "hata".
		k.DeckLinkDurum = k.Ayar.DeckLinkNo <= 0 ? "" : d.DeckLink > 0 && !d.Oynamiyor ? "acik" : "hata";
		k.NdiDurum = !k.Ayar.Ndi ? "" : d.Ndi.Length > 0 ? "acik" : "hata";
		k.OmtDurum = !k.Ayar.Omt ? "" : d.Omt.Length > 0 ? "acik" : "hata";
	}

	private FileInfo? MotorGunlugu()
	{
		try
		{
			// Picks the most recently written engine log, or null on any error such as a missing
			// folder.
			return new DirectoryInfo(Path.Combine(Motor.VeriKlasoru, "motor", "log"))
				.GetFiles("selvabex-engine_*.log")
				.OrderByDescending(f => f.LastWriteTimeUtc)
				.FirstOrDefault();
		}
		catch { return null; }
	}

	/// <summary>DeckLink çıkışı eklendikten sonra motor günlüğünden oynatmaya başlayıp
	/// başlamadığını denetler; başlamadıysa bir kez yeniden ekler.</summary>
	private async Task DeckLinkOynuyorMuAsync(Konuk k, int dl, long bas)
	{
		// Checks at most twice, 3 s apart, whether the engine log shows the DeckLink consumer
		// starting.
		var kn = MotorSunucusu.Cikis(k.No);
		for (var deneme = 0; deneme < 2; deneme++)
		{
			try { await Task.Delay(3000, _iptal.Token); } catch { break; }
			// Stops when the consumer was changed or removed meanwhile, or when no log was found.
			if (!_cikis.TryGetValue(k.No, out var d) || d.DeckLink != dl || bas < 0)
				return;
			string metin;
			try
			{
				// Opened with read/write/delete sharing so the engine can keep writing, and read
				// from the stored offset.
				using var f = new FileStream(MotorGunlugu()!.FullName, FileMode.Open, FileAccess.Read,
					FileShare.ReadWrite | FileShare.Delete);
				f.Position = Math.Min(bas, f.Length);
				metin = await new StreamReader(f).ReadToEndAsync();
			}
			catch { break; }
			// Only lines tagged with this channel and device are considered.
			var satirlar = metin.Split('\n').Where(x => x.Contains($"[{kn}-{dl}|")).ToList();
			// Returns without action when no "Initialized." line exists yet or a line containing
			// "Reference signal" appears.
			if (!satirlar.Any(x => x.Contains("Initialized.")) || satirlar.Any(x => x.Contains("Reference signal")))
				return;
			Gunluk.Yaz($"Konuk {k.No}: DeckLink {dl} oynatmaya başlamadı (deneme {deneme + 1})");
			await _kilit.WaitAsync();
			try
			{
				if (d.DeckLink != dl)
					break;
				// On the first attempt the consumer is removed and added again after 1 s, with a
				// new log offset, and the check repeats.
				if (deneme == 0)
				{
					bas = MotorGunlugu()?.Length ?? -1;
					await KomutAsync($"REMOVE {kn}-{PortDeckLink}");
					await Task.Delay(1000);
					if (await KomutTamamAsync($"ADD {kn}-{PortDeckLink} DECKLINK {dl} EMBEDDED_AUDIO DISABLED_KEY"))
						continue;
				}
				// On the second attempt, or when re-adding is refused, the output is marked not
				// playing and reported as an error.
				d.Oynamiyor = true;
				k.DeckLinkDurum = "hata";
			}
			finally { _kilit.Release(); }
			Uyar(Dil.T("hata_decklink_baslamadi", dl));
			Bildir();
			return;
		}
	}

	private async Task CikisSesiUygulaAsync(Konuk k, int kare)
	{
		var acik = k.Ayar.CikisSesi;
		// Layer 10 volume is the output gain (0 when output audio is off) times the dub
		// attenuation while ducking: −6 dB output with −20 dB attenuation gives 0.501 × 0.1 ≈
		// 0.050.
		var genlik = (acik ? Genlik(k.Ayar.CikisDb) : 0)
			* (DublajTutuyor(k.No) ? Genlik(Math.Clamp(Ayarlar.DublajKismaDb, -40, 0)) : 1);
		var kn = MotorSunucusu.Cikis(k.No);
		// kare is the ramp length in frames.
		await KomutAsync($"MIXER {kn}-10 VOLUME {S(genlik)} {kare} linear");
		// The dub layer follows the output audio switch: full volume when on, silent when off.
		await KomutAsync($"MIXER {kn}-{KatmanDublaj} VOLUME {(acik ? 1 : 0)} {kare} linear");
	}

	public async Task CikisSesiAsync(int konuk, bool? ac = null, double? duzeyDb = null)
	{
		var k = K(konuk);
		if (ac is { } a)
			k.Ayar.CikisSesi = a;
		if (duzeyDb is { } d)
			k.Ayar.CikisDb = Math.Clamp(d, -60, 12);
		Ayarlar.Kaydet();
		await CikisSesiUygulaAsync(k, 2);
		Bildir();
	}

	/// <summary>Motorda düşen çıkışları bulup yeniden açar; hatalı DeckLink girişini yeniden dener.</summary>
	private async Task CikisDenetleAsync()
	{
		foreach (var k in Konuklar)
		{
			// Guests without output state or without any output configured are skipped.
			if (!_cikis.TryGetValue(k.No, out var d) || !(k.Ayar.DeckLinkNo > 0 || k.Ayar.Ndi || k.Ayar.Omt))
				continue;
			await _kilit.WaitAsync();
			var degisti = false;
			try
			{
				// INFO lists the ports consuming the output channel; when it can't be read, this
				// guest is skipped this round.
				var tuketici = await TuketicilerAsync(MotorSunucusu.Cikis(k.No));
				if (tuketici is null)
					continue;
				// A consumer missing from the engine's port list is forgotten, so CikisUygulaAsync
				// adds it again.
				if (d.DeckLink > 0 && !tuketici.Contains(PortDeckLink))
				{
					d.DeckLink = 0;
					degisti = true;
				}
				if (d.Ndi.Length > 0 && !tuketici.Contains(PortNdi))
				{
					d.Ndi = "";
					degisti = true;
				}
				if (d.Omt.Length > 0 && !tuketici.Contains(PortOmt))
				{
					d.Omt = "";
					degisti = true;
				}
				// Failed outputs are retried too, except a DeckLink already marked as not playing,
				// which is not retried again and again.
				var hatali = k.DeckLinkDurum == "hata" && !d.Oynamiyor || k.NdiDurum == "hata" || k.OmtDurum == "hata";
				if (degisti)
					Uyar(Dil.T("cikis_dustu", k.No));
				if (degisti || hatali)
				{
					// The DeckLink list is refreshed first so a reconnected device can be found.
					if (k.Ayar.DeckLinkNo > 0 && d.DeckLink == 0)
						await DeckLinkYenileAsync();
					await CikisUygulaAsync(k);
					degisti = true;
				}
			}
			finally { _kilit.Release(); }
			if (degisti)
				Bildir();
		}

		// A failed DeckLink input is retried once its device resolves again.
		if (GirisDurum == "hata" && Ayarlar.Giris.Tur == "decklink")
		{
			await _kilit.WaitAsync();
			try
			{
				await DeckLinkYenileAsync();
				if (DeckLinkNo(Ayarlar.Giris.DeckLinkKimlik, Ayarlar.Giris.DeckLinkNo, true) > 0)
					await GirisUygulaAsync();
			}
			finally { _kilit.Release(); }
			if (GirisDurum == "acik")
				Bildir();
		}
	}

	/// <summary>Kanalın bağlı çıkış portları; cevap okunamazsa null.</summary>
	private async Task<HashSet<int>?> TuketicilerAsync(int kanal)
	{
		var cevap = await KomutAsync($"INFO {kanal}");
		// The XML part of the reply starts at the first '<'.
		var bas = cevap.IndexOf('<');
		if (bas < 0)
			return null;
		try
		{
			// Collects N from child elements named port_N under each port element, e.g. a port_920
			// child gives {920}; null when parsing fails.
			return XDocument.Parse(cevap.Substring(bas)).Descendants("port")
				.SelectMany(p => p.Elements())
				.Select(e => Regex.Match(e.Name.LocalName, @"^port_(\d+)$"))
				.Where(m => m.Success)
				.Select(m => int.Parse(m.Groups[1].Value))
				.ToHashSet();
		}
		catch { return null; }
	}

	// ---- Önizleme ----

	public string OnizlemeAdi(int kanal) => $"call{Motor.AmcpPort}-k{kanal}";

	public async Task OnizlemeAsync(bool ac)
	{
		// The choice is stored before taking the lock, so it holds even if applying waits.
		_onizlemeIstenen = ac;
		await _kilit.WaitAsync();
		try
		{
			await OnizlemeUygulaAsync();
		}
		finally { _kilit.Release(); }
	}

	/// <summary>Kanalda görüntü varsa önizleme gerekir; görüntü gidince 3 sn daha tutulur.</summary>
	private bool OnizlemeGerekli(int kn)
	{
		// Channel 1 needs a preview while the input is open; a guest source while the guest's
		// connection state is not empty, "failed" or "closed".
		bool gerekli;
		if (kn == 1)
			gerekli = GirisDurum == "acik";
		else
		{
			// Throws if kn is not a guest source channel; callers pass only OnizlemeKanallari.
			var baglanti = Konuklar.First(k => MotorSunucusu.Kaynak(k.No) == kn).Baglanti;
			gerekli = baglanti is not ("" or "failed" or "closed");
		}
		// Locked because both the watchdog and UI calls reach this method.
		lock (_onizlemeGerek)
		{
			if (gerekli)
			{
				_onizlemeGerek[kn] = Environment.TickCount64;
				return true;
			}
			// Keeps the preview for 3 s after the need ends: needed until tick 10000, still true
			// at 12000, false at 13000.
			return _onizlemeGerek.TryGetValue(kn, out var son) && Environment.TickCount64 - son < 3000;
		}
	}

	/// <summary>
	/// Guest source channels plus channel 1 for the input.
	/// </summary>
	private IEnumerable<int> OnizlemeKanallari =>
		Konuklar.Select(k => MotorSunucusu.Kaynak(k.No)).Append(1);

	private async Task OnizlemeUygulaAsync()
	{
		if (!MotorHazir)
			return;
		foreach (var kn in OnizlemeKanallari)
		{
			// HashSet.Add and Remove return true only on a change, so each transition sends
			// exactly one command.
			var gerekli = _onizlemeIstenen && OnizlemeGerekli(kn);
			if (gerekli && _onizlemeEkli.Add(kn))
				await KomutAsync($"ADD {kn}-{PortOnizleme} SELVABEX_PREVIEW {OnizlemeAdi(kn)} GPU 1");
			else if (!gerekli && _onizlemeEkli.Remove(kn))
				await KomutAsync($"REMOVE {kn}-{PortOnizleme}");
		}
	}

	internal async Task OnizlemeGuncelleAsync()
	{
		// Checked first without the lock; the lock is taken only when some channel's preview state
		// differs from what is needed.
		if (!MotorHazir
			|| OnizlemeKanallari.All(kn => (_onizlemeIstenen && OnizlemeGerekli(kn)) == _onizlemeEkli.Contains(kn)))
			return;
		await _kilit.WaitAsync();
		try
		{
			await OnizlemeUygulaAsync();
		}
		finally { _kilit.Release(); }
	}

	public string DonusKareAdi => $"call{Motor.AmcpPort}-donus";

	internal async Task DonusKareAsync(bool ac)
	{
		if (ac == _donusKareEkli || !MotorHazir)
			return;
		await _kilit.WaitAsync();
		try
		{
			// Checked again under the lock because another call may have changed it while this one
			// waited.
			if (ac == _donusKareEkli)
				return;
			_donusKareEkli = ac;
			// A 1280×720, 25 fps preview of channel 1.
			await KomutAsync(ac
				? $"ADD 1-{PortDonusKare} SELVABEX_PREVIEW {DonusKareAdi} WIDTH 1280 HEIGHT 720 FPS 25"
				: $"REMOVE 1-{PortDonusKare}");
		}
		finally { _kilit.Release(); }
	}

	// ---- Konuk ayarları ve stüdyo mesajları ----

	public void EtiketAta(int konuk, string ad)
	{
		// Control characters become spaces and the label is capped at 40 characters; the new name
		// is pushed to the studio page.
		ad = Regex.Replace(ad, @"[\x00-\x1f]", " ").Trim();
		K(konuk).Ayar.Etiket = ad.Length > 40 ? ad.Substring(0, 40) : ad;
		GorunumAyarlariGonder(konuk);
		Ayarlar.Kaydet();
		Bildir();
	}

	public void DonusAyarla(int konuk, int? cift = null, double? duzeyDb = null, bool? digerKonuklar = null,
		bool? donusGoruntu = null, string? donusKalite = null)
	{
		var a = K(konuk).Ayar;
		// Values outside the four listed ones are ignored silently; only quality and the
		// return-image toggle are pushed to the page right away.
		if (donusKalite is "oto" or "720" or "540" or "360")
		{
			a.DonusKalite = donusKalite;
			Web.StudyoyaGonder(konuk, new { t = "donusKalite", deger = donusKalite });
		}
		// Return pair 0–8 and level −60…12 dB are only saved here.
		if (cift is { } c)
			a.DonusCifti = Math.Clamp(c, 0, 8);
		if (duzeyDb is { } d)
			a.DonusDb = Math.Clamp(d, -60, 12);
		if (digerKonuklar is { } dk)
			a.DigerKonuklar = dk;
		if (donusGoruntu is { } g)
		{
			a.DonusGoruntu = g;
			Web.StudyoyaGonder(konuk, new { t = "geriGoruntu", acik = g });
		}
		Ayarlar.Kaydet();
		Bildir();
	}

	public void UyumAta(int konuk, string uyum)
	{
		// Anything other than "doldur" is stored as "sigdir".
		K(konuk).Ayar.Uyum = uyum == "doldur" ? "doldur" : "sigdir";
		Web.StudyoyaGonder(konuk, new { t = "uyum", deger = K(konuk).Ayar.Uyum });
		Ayarlar.Kaydet();
		Bildir();
	}

	public void YayindaAta(int konuk, bool yayinda)
	{
		// The on-air flag is kept in memory only and sent to the guest with the speaking state.
		K(konuk).Yayinda = yayinda;
		KonugaDurumGonder(konuk);
		Bildir();
	}

	public void MesajGonder(int konuk, string metin)
	{
		// Newlines are kept, other control characters become spaces; empty or over-300-character
		// messages are dropped without a reply.
		metin = Regex.Replace(metin, @"[\x00-\x09\x0b-\x1f]", " ").Trim();
		if (metin.Length == 0 || metin.Length > 300)
			return;
		Web.StudyoyaGonder(konuk, new { t = "kontrol", m = new { t = "mesaj", metin } });
		var k = K(konuk);
		// The history is capped at 200 lines by dropping the oldest.
		lock (k.Sohbet)
		{
			k.Sohbet.Add(new SohbetSatiri(true, metin, DateTime.UtcNow));
			if (k.Sohbet.Count > 200)
				k.Sohbet.RemoveAt(0);
		}
		// Sending a message counts as having read the guest's chat.
		k.Okunmamis = 0;
		Bildir();
	}

	internal void KonugaDurumGonder(int konuk)
	{
		// Tells the guest's page whether it is on air and whether the audio service detects the
		// guest speaking.
		Web.StudyoyaGonder(konuk, new
		{
			t = "kontrol",
			m = new { t = "durum", yayinda = K(konuk).Yayinda, konusuyor = Ses.KonusuyorMu(konuk) },
		});
	}

	public async ValueTask DisposeAsync()
	{
		// Setting the flag first makes AltyaziEsitleAsync treat every session as unwanted, and
		// cancelling stops the watchdogs and session loops.
		_kapaniyor = true;
		_iptal.Cancel();
		Sinyal.Dispose();
		Gorusmeler.HepsiniBitir();
		Turn?.Dispose();
		Ayarlar.Kaydet();
		// Subtitle sessions are closed while the engine still exists, because closing sends engine
		// commands.
		await SureliAsync("altyazi", async () =>
		{
			foreach (var k in Konuklar)
				await AltyaziEsitleAsync(k);
		}, 3000);
		// The engine is disposed before the web and audio services stop.
		await SureliAsync("motor", () =>
		{
			Amcp?.Dispose();
			Motor.Dispose();
			return Task.CompletedTask;
		}, 4000);
		await SureliAsync("web", Web.DurdurAsync, 3000);
		await SureliAsync("ses", () =>
		{
			Ses.Dispose();
			return Task.CompletedTask;
		}, 3000);
	}

	/// <summary>Kapanış adımını en çok verilen süre kadar bekler.</summary>
	internal static async Task SureliAsync(string ad, Func<Task> adim, int ms)
	{
		// The step runs on the thread pool; on timeout it is left running and only logged.
		var t = Task.Run(adim);
		try
		{
			// Whichever finishes first wins; errors from the step are logged, not rethrown.
			if (await Task.WhenAny(t, Task.Delay(ms)) != t)
			{
				Gunluk.Yaz($"Kapanış: {ad} {ms} ms içinde bitmedi");
				return;
			}
			await t;
		}
		catch (Exception ex) { Gunluk.Yaz("Kapanış: " + ad + ": " + ex.Message); }
	}

	internal void GuvenlikDuvariDenetle()
	{
		// Only the first call starts the check.
		if (Interlocked.Exchange(ref _gdDenetlendi, 1) == 1)
			return;
		_ = Task.Run(() =>
		{
			try
			{
				// The UI is asked for a firewall rule only when the engine's UDP rule is missing
				// or blocked.
				var durum = GuvenlikDuvari.MotorDurumu(GuvenlikDuvari.MotorYolu());
				Gunluk.Yaz($"Güvenlik duvarı (motor UDP): {durum}");
				if (durum == GuvenlikDuvari.Durum.Yok || durum == GuvenlikDuvari.Durum.Engelli)
					GuvenlikDuvariGerekli?.Invoke();
			}
			catch (Exception ex) { Gunluk.Yaz("Güvenlik duvarı denetlenemedi: " + ex.Message); }
		});
	}

	public string? KonukKomut(int konuk, string ad, JsonNode? deger)
	{
		// Checks in order: known command, guest connected and controllable, payload JSON of at
		// most 400 characters, valid sound mode.
		var k = K(konuk);
		if (!Komutlar.Contains(ad))
			return Dil.T("hata_gecersiz");
		if (!k.Bagli || !k.Yonetilebilir)
			return Dil.T("yonetilemez");
		// A null value passes this check, because the null-conditional length comparison is false.
		if (deger?.ToJsonString().Length > 400)
			return Dil.T("hata_gecersiz");
		// sesKipi needs "konusma" or "muzik"; a null value is rejected.
		if (ad == "sesKipi" && deger?.ToString() is not ("konusma" or "muzik"))
			return Dil.T("hata_gecersiz");
		Gunluk.Yaz($"KONUK {konuk} komut {ad}");
		Web.StudyoyaGonder(konuk, new { t = "kontrol", m = new { t = "komut", ad, deger } });
		return null;
	}

	public string? KonukSinir(int konuk, int? EnYuk = null, int? EnKbps = null)
	{
		var a = K(konuk).Ayar;
		if (EnYuk is { } y)
		{
			// Height limit must be one of the listed values; an invalid one returns before
			// anything is saved.
			if (y is not (-1 or 0 or 360 or 480 or 720 or 1080))
				return Dil.T("hata_gecersiz");
			a.EnYuk = y;
		}
		if (EnKbps is { } kbps)
			a.EnKbps = kbps <= 0 ? 0 : Math.Clamp(kbps, 100, 20000);
		Ayarlar.Kaydet();
		SinirGonder(konuk);
		Bildir();
		return null;
	}

	private void SinirGonder(int konuk)
	{
		// The global weak-network rate is sent along with the guest's own limits.
		var a = K(konuk).Ayar;
		Web.StudyoyaGonder(konuk, new
		{
			t = "kontrol",
			m = new { t = "sinir", enYuk = a.EnYuk, enKbps = a.EnKbps, zayifKbps = Ayarlar.ZayifAgKbps },
		});
	}

	internal void KontrolAcildi(int konuk)
	{
		// On a new control channel the page gets a greeting with version 2, then its limits and
		// status.
		Web.StudyoyaGonder(konuk, new { t = "kontrol", m = new { t = "merhaba", surum = 2 } });
		SinirGonder(konuk);
		KonugaDurumGonder(konuk);
	}

	internal void KonuktanGeldi(int konuk, JsonObject m)
	{
		var k = K(konuk);
		// Unknown message types are ignored.
		switch (m["t"]?.ToString())
		{
			// The device list is sanitized, and receiving one marks the guest as controllable.
			case "aygitlar":
				k.Aygit = AygitTemizle(m);
				k.Yonetilebilir = true;
				Bildir();
				break;
			// Unknown modes count as "video"; only a switch into "foto" warns the operator.
			case "kip":
				var kip = m["kip"]?.ToString() switch
				{
					"foto" => "foto",
					"ses" => "ses",
					_ => "video",
				};
				if (k.Kip == kip)
					break;
				k.Kip = kip;
				Gunluk.Yaz($"KONUK {konuk} görüntü kipi: {kip}");
				if (kip == "foto")
					Uyar(Dil.T("zayif_ag_kipi", k.GorunenAd.Length > 0 ? k.GorunenAd : Dil.T("konuk_no", konuk)));
				Bildir();
				break;
			case "sohbet":
				var metin = MetinTemizle(m["metin"]?.ToString(), 500);
				// Empty chat text, or text arriving within 150 ms of the previous message, is
				// dropped.
				if (metin.Length == 0 || Environment.TickCount64 - k.SonSohbet < 150)
					break;
				k.SonSohbet = Environment.TickCount64;
				lock (k.Sohbet)
				{
					k.Sohbet.Add(new SohbetSatiri(false, metin, DateTime.UtcNow));
					if (k.Sohbet.Count > 200)
						k.Sohbet.RemoveAt(0);
				}
				k.Okunmamis++;
				SohbetGeldi?.Invoke(konuk);
				Bildir();
				break;
			// Reports whether the guest allowed the microphone or, for any other name, the camera.
			case "izin":
				var aygit = m["ad"]?.ToString() == "mikAc" ? Dil.T("mikrofon") : Dil.T("kamera");
				Uyar(Dil.T(((bool?)m["sonuc"]).GetValueOrDefault() ? "izin_verildi" : "izin_verilmedi",
					k.GorunenAd, aygit));
				break;
			// The device description is cleaned and capped at 80 characters.
			case "bilgi":
				k.Cihaz = MetinTemizle(m["cihaz"]?.ToString(), 80);
				break;
		}
	}

	private static string MetinTemizle(string? s, int enCok)
	{
		// Null becomes ""; newlines are kept and other control characters become spaces before
		// trimming and capping.
		s = Regex.Replace(s ?? "", @"[\x00-\x09\x0b-\x1f]", " ").Trim();
		return s.Length <= enCok ? s : s.Substring(0, enCok);
	}

	/// <summary>Konuğun gönderdiği aygıt listesinden yalnız bilinen alanları, sınırlı
	/// uzunlukta alır.</summary>
	private static JsonObject AygitTemizle(JsonObject m)
	{
		// Takes at most 24 entries per list, with ids capped at 120 and names at 90 characters; a
		// non-array gives an empty list.
		JsonArray Liste(string ad)
		{
			var dizi = m[ad] as JsonArray ?? new JsonArray();
			return new JsonArray(dizi.Take(24).Select(x => (JsonNode?)new JsonObject
			{
				["id"] = MetinTemizle(x?["id"]?.ToString(), 120),
				["ad"] = MetinTemizle(x?["ad"]?.ToString(), 90),
			}).ToArray());
		}

		// True only for a JSON boolean true; strings and numbers count as false.
		bool Bayrak(string ad) => m[ad] is JsonValue v && v.TryGetValue<bool>(out var r) && r;

		JsonObject? zoom = null;
		// Zoom is kept only when both limits are finite numbers and the upper one is larger; step
		// is at least 0.01 (default 0.1) and the value is clamped, so en 1, cok 5, deger 9 gives
		// 5.
		if (m["zoom"] is JsonObject z && SayiOku(z["en"]) is { } en && SayiOku(z["cok"]) is { } cok && cok > en)
			zoom = new JsonObject
			{
				["en"] = en,
				["cok"] = cok,
				["adim"] = Math.Max(0.01, SayiOku(z["adim"]) ?? 0.1),
				["deger"] = Math.Clamp(SayiOku(z["deger"]) ?? en, en, cok),
			};

		return new JsonObject
		{
			["kam"] = Liste("kam"),
			["mik"] = Liste("mik"),
			["hop"] = Liste("hop"),
			["kamSecili"] = MetinTemizle(m["kamSecili"]?.ToString(), 120),
			["mikSecili"] = MetinTemizle(m["mikSecili"]?.ToString(), 120),
			["hopSecili"] = MetinTemizle(m["hopSecili"]?.ToString(), 120),
			["mikAcik"] = Bayrak("mikAcik"),
			["kamAcik"] = Bayrak("kamAcik"),
			["kamVar"] = Bayrak("kamVar"),
			["mikVar"] = Bayrak("mikVar"),
			["sesKipi"] = m["sesKipi"]?.ToString() == "muzik" ? "muzik" : "konusma",
			["zoom"] = zoom,
			["odak"] = Bayrak("odak"),
			["fener"] = Bayrak("fener"),
			["fenerAcik"] = Bayrak("fenerAcik"),
		};
	}

	internal static double? SayiOku(JsonNode? n)
	{
		// Returns null for anything that is not a finite JSON number.
		if (n is not JsonValue v || !v.TryGetValue<double>(out var d) || !double.IsFinite(d))
			return null;
		return d;
	}

	public void SohbetOkundu(int konuk)
	{
		var k = K(konuk);
		// Skips the UI notification when nothing was unread.
		if (k.Okunmamis == 0)
			return;
		k.Okunmamis = 0;
		Bildir();
	}

	/// <summary>Sık değişen ayarlar yarım saniye sonra tek seferde kaydedilir.</summary>
	private void GecKaydet()
	{
		// Only the first call in a window schedules a save.
		if (Interlocked.Exchange(ref _kaydetBekliyor, 1) == 1)
			return;
		_ = Task.Run(async () =>
		{
			await Task.Delay(500);
			// The flag is cleared before saving, so a change made during the save schedules
			// another one.
			Volatile.Write(ref _kaydetBekliyor, 0);
			Ayarlar.Kaydet();
		});
	}

	// ---- Renk ve kadraj ----

	public void RenkAta(int konuk, RenkAyari r)
	{
		// Works on a corrected copy; a LUT missing from the library is dropped instead of failing.
		var renk = r.Kopya().Duzelt();
		if (renk.Lut.Length > 0 && !LutKitapligi.Var(renk.Lut))
			renk.Lut = "";
		K(konuk).Ayar.Renk = renk;
		RenkIste(konuk);
		GecKaydet();
		Bildir();
	}

	public void RenkTumune(int konuk)
	{
		foreach (var k in Konuklar)
			if (k.No != konuk)
			{
				// Each guest gets its own copy, so later edits to one guest don't change the
				// others.
				k.Ayar.Renk = K(konuk).Ayar.Renk.Kopya();
				RenkIste(k.No);
			}
		Ayarlar.Kaydet();
		Bildir();
	}

	public string? LutTumune(string lut, double guc)
	{
		if (lut.Length > 0 && !LutKitapligi.Var(lut))
			return Dil.T("lut_yok");
		foreach (var k in Konuklar)
		{
			var renk = k.Ayar.Renk.Kopya();
			renk.Lut = lut;
			// Strength is clamped to 0–1; a non-empty LUT also switches color on, an empty one
			// leaves that switch unchanged.
			renk.LutGuc = Math.Clamp(guc, 0, 1);
			if (lut.Length > 0)
				renk.Acik = true;
			k.Ayar.Renk = renk;
			RenkIste(k.No);
		}
		Ayarlar.Kaydet();
		Bildir();
		return null;
	}

	public string LutKaydet(int konuk, string ad, bool tumune)
	{
		// The library may store the LUT under a different name, and the returned name is used from
		// here on.
		ad = LutKitapligi.Kaydet(ad, K(konuk).Ayar.Renk);
		// The guest's color is replaced by settings that hold only the new LUT, with every other
		// field at its RenkAyari default.
		K(konuk).Ayar.Renk = new RenkAyari { Lut = ad };
		RenkIste(konuk);
		if (tumune)
			LutTumune(ad, 1);
		else
			foreach (var k in Konuklar)
				if (k.Ayar.Renk.Lut == ad)
					RenkIste(k.No);
		Ayarlar.Kaydet();
		Bildir();
		return ad;
	}

	public bool LutSil(string kimlik)
	{
		// Returns false, changing nothing, when the library cannot delete it.
		if (!LutKitapligi.Sil(kimlik))
			return false;
		foreach (var k in Konuklar)
			if (k.Ayar.Renk.Lut == kimlik)
			{
				var renk = k.Ayar.Renk.Kopya();
				renk.Lut = "";
				k.Ayar.Renk = renk;
				RenkIste(k.No);
			}
		Ayarlar.Kaydet();
		Bildir();
		return true;
	}

	public string? LutAdDegis(string kimlik, string ad)
	{
		// null means the rename failed; guests keep their old reference in that case.
		var yeni = LutKitapligi.Yeniden(kimlik, ad);
		if (yeni is null)
			return null;
		foreach (var k in Konuklar)
			if (k.Ayar.Renk.Lut == kimlik)
				k.Ayar.Renk.Lut = yeni;
		Ayarlar.Kaydet();
		Bildir();
		return yeni;
	}

	public async Task<string?> RenkOtomatikAsync(int konuk)
	{
		// Without a sample frame from the guest's page, nothing changes.
		var ornek = await Web.OrnekAlAsync(konuk);
		if (ornek is null)
			return Dil.T("ornek_yok");
		var renk = LutKitapligi.Otomatik(K(konuk).Ayar.Renk, ornek);
		renk.Acik = true;
		RenkAta(konuk, renk);
		return null;
	}

	/// <summary>Renk uygulamasını sıraya koyar; uygulanırken gelen yeni istekler tek turda birleşir.</summary>
	private void RenkIste(int konuk)
	{
		// States: 0 idle, 1 applying, 2 pending. A call that finds a worker already present only
		// sets 2, and that worker applies once more.
		if (Interlocked.Exchange(ref _renkBekleyen[konuk - 1], 2) != 0)
			return;
		_ = Task.Run(async () =>
		{
			do
			{
				// Marks the pending request as taken before applying, so requests made during this
				// apply are not lost.
				Volatile.Write(ref _renkBekleyen[konuk - 1], 1);
				try
				{
					await RenkUygulaAsync(K(konuk));
				}
				catch (Exception ex) { Gunluk.Yaz($"Konuk {konuk} renk: {ex.Message}"); }
				// After a 30 ms pause the worker sets 1 → 0 and stops; if a request came in (2) it
				// loops. Three calls during one apply cause one extra apply.
				await Task.Delay(30);
			} while (Interlocked.CompareExchange(ref _renkBekleyen[konuk - 1], 0, 1) == 2);
		});
	}

	private async Task RenkUygulaAsync(Konuk k)
	{
		// Returns only when the engine is neither ready nor has a client.
		if (!MotorHazir && Amcp == null)
			return;
		var katman = $"{MotorSunucusu.Kaynak(k.No)}-10";
		// While the guest shows a card, no LUT is applied.
		var lut = k.Kart ? "" : LutKitapligi.MotorDosyasi(k.Ayar.Renk);
		await KomutAsync("MIXER " + katman + " LUT " + (lut.Length == 0 ? "NONE" : Engine.Amcp.Yol(lut)));
	}

	public void KadrajAta(int konuk, double? yakinlik = null, double? kayX = null, double? kayY = null)
	{
		var a = K(konuk).Ayar;
		// Non-finite values are ignored; zoom is clamped to 1–4, offsets to −1…1.
		if (yakinlik is { } yk && double.IsFinite(yk))
			a.Yakinlik = Math.Round(Math.Clamp(yk, 1, 4), 3);
		if (kayX is { } kx && double.IsFinite(kx))
			a.KaymaX = Math.Round(Math.Clamp(kx, -1, 1), 4);
		if (kayY is { } ky && double.IsFinite(ky))
			a.KaymaY = Math.Round(Math.Clamp(ky, -1, 1), 4);
		// Zoom at or below 1.0001 snaps to 1 and centers the picture, since offsets have no effect
		// without zoom.
		if (a.Yakinlik <= 1.0001)
		{
			a.Yakinlik = 1;
			a.KaymaX = a.KaymaY = 0;
		}
		// Applied with a 3-frame ramp without waiting; saving is debounced.
		_ = KadrajUygulaAsync(K(konuk), 3);
		GecKaydet();
		Bildir();
	}

	private Task<string> KadrajUygulaAsync(Konuk k, int kare)
	{
		var a = k.Ayar;
		// A card is always shown unzoomed and centered.
		var olcek = k.Kart ? 1 : a.Yakinlik;
		// With zoom 2: offset 0 gives x = −0.5 (centered), offset 1 gives −1 and offset −1 gives
		// 0; the vertical position follows the same rule.
		var x = (1 - olcek) / 2 - (k.Kart ? 0 : a.KaymaX) * (olcek - 1) / 2;
		var y = (1 - olcek) / 2 - (k.Kart ? 0 : a.KaymaY) * (olcek - 1) / 2;
		return KomutAsync($"MIXER {MotorSunucusu.Kaynak(k.No)}-10 FILL {S(x)} {S(y)} {S(olcek)} {S(olcek)} {kare} linear");
	}

	internal async Task GorunumUygulaAsync(Konuk k)
	{
		// Color then framing, both with no ramp.
		await RenkUygulaAsync(k);
		await KadrajUygulaAsync(k, 0);
	}

	internal void KartDegisti(int konuk, bool kart)
	{
		var k = K(konuk);
		// Repeated notices with the same state are ignored.
		if (k.Kart == kart)
			return;
		k.Kart = kart;
		_ = GorunumUygulaAsync(k);
		Bildir();
	}

	public void GorunumAyarlariGonder(int konuk)
	{
		var a = K(konuk).Ayar;
		Web.StudyoyaGonder(konuk, new { t = "uyum", deger = a.Uyum });
		Web.StudyoyaGonder(konuk, new { t = "geriGoruntu", acik = a.DonusGoruntu });
		Web.StudyoyaGonder(konuk, new { t = "donusKalite", deger = a.DonusKalite });
		// The image address is sent only in "gorsel" mode and only when the file exists.
		Web.StudyoyaGonder(konuk, new
		{
			t = "kopma",
			goruntu = Ayarlar.KopmaGoruntu,
			ad = Ayarlar.KopmaAd,
			gorsel = Ayarlar.KopmaGoruntu == "gorsel" && File.Exists(Ayarlar.KopmaGorsel) ? Web.KopmaGorselAdresi : "",
			isim = K(konuk).GorunenAd,
		});
	}

	/// <summary>Bağlantı koparken gösterilecek görseli (JPEG/PNG, en çok 8 MB) kaydeder.</summary>
	public string? KopmaGorselAta(byte[] veri, string ad)
	{
		// Accepts 100 bytes to 8 MiB; JPEG is recognized by its FF D8 start, PNG by its 89 50 4E
		// 47 signature.
		var uzanti = veri.Length < 100 || veri.Length > 8 * 1024 * 1024 ? ""
			: veri[0] == 0xFF && veri[1] == 0xD8 ? ".jpg"
			: veri[0] == 0x89 && veri[1] == 0x50 && veri[2] == 0x4E && veri[3] == 0x47 ? ".png"
			: "";
		if (uzanti.Length == 0)
			return Dil.T("kopma_gorsel_hata");
		try
		{
			var klasor = Path.Combine(Ayarlar.VeriKoku, "gorsel");
			Directory.CreateDirectory(klasor);
			// Every earlier file in the folder is deleted first, so only the new image remains.
			foreach (var eski in Directory.GetFiles(klasor))
				try { File.Delete(eski); } catch { }
			// The file name is cleaned by the LUT library's rules; an empty result becomes
			// "gorsel".
			var temiz = LutKitapligi.AdTemizle(Path.GetFileNameWithoutExtension(ad));
			var yol = Path.Combine(klasor, (temiz.Length > 0 ? temiz : "gorsel") + uzanti);
			File.WriteAllBytes(yol, veri);
			KopmaAyarla("gorsel", yol, null, null);
			return null;
		}
		catch (Exception ex) { return ex.Message; }
	}

	public void KopmaAyarla(string goruntu, string? gorsel, bool? ad, int? zayifKbps)
	{
		// Unknown display modes are ignored; the other settings still apply.
		if (goruntu is "foto" or "gorsel" or "siyah")
			Ayarlar.KopmaGoruntu = goruntu;
		if (gorsel is not null)
			Ayarlar.KopmaGorsel = gorsel;
		if (ad is { } a)
			Ayarlar.KopmaAd = a;
		// Zero or below is stored as 0, other values are clamped to 100–2000.
		if (zayifKbps is { } z)
			Ayarlar.ZayifAgKbps = z <= 0 ? 0 : Math.Clamp(z, 100, 2000);
		Ayarlar.Kaydet();
		// Every guest's page gets the new display settings and limits.
		foreach (var k in Konuklar)
		{
			GorunumAyarlariGonder(k.No);
			SinirGonder(k.No);
		}
		Bildir();
	}

	// ---- Aktarma (TURN) sunucusu ----

	public void TurnUygula()
	{
		// A running server is stopped when the relay is turned off or its port changed.
		if (Turn is not null && (!Ayarlar.TurnAcik || Turn.Port != Ayarlar.TurnPort))
		{
			Turn.Dispose();
			Turn = null;
			SonTurnDenemesi = null;
		}
		TurnHata = "";
		// A new server is started only when enabled, missing and the object is not closing.
		if (Ayarlar.TurnAcik && Turn is null && !_kapaniyor)
		{
			var sunucu = new TurnSunucusu(TurnParola);
			sunucu.Degisti += () =>
			{
				TurnAdresBildir();
				Bildir();
			};
			// If Baslat throws, the server is disposed and the message kept in TurnHata.
			try
			{
				sunucu.Baslat(Ayarlar.TurnPort, null);
				Turn = sunucu;
				Gunluk.Yaz($"Aktarma sunucusu: port {Ayarlar.TurnPort} (UDP + TCP)");
			}
			catch (Exception ex)
			{
				sunucu.Dispose();
				TurnHata = ex.Message;
				Gunluk.Yaz("Aktarma sunucusu açılamadı: " + ex.Message);
			}
		}
		TurnAdresBildir();
		Bildir();
	}

	/// <summary>Kullanıcı adı geçerli bir konuk bağlantısının odasına aitse parolasını verir.</summary>
	private string? TurnParola(string kullanici)
	{
		// A user name that cannot be decoded gets no password.
		if (TurnSunucusu.KullaniciCoz(kullanici) is not { } coz)
			return null;
		// A password is given only if one of this machine's guest links has the same room and
		// hasn't expired.
		for (var i = 0; i < KonukSayisi; i++)
		{
			var link = Ayarlar.Linkler[i];
			if (link is not null && link.Oda == coz.Item1 && link.Bitis > DateTime.UtcNow)
				return TurnSunucusu.Parola(TurnAnahtar, kullanici);
		}
		return null;
	}

	/// <summary>
	/// Computed once per instance; later changes to Ayarlar.TurnAnahtari are not seen here.
	/// </summary>
	private byte[] TurnAnahtar => _turnAnahtar ??= Encoding.UTF8.GetBytes(Ayarlar.TurnAnahtari);

	/// <summary>
	/// The configured address comes first, then SinamaDis, then the address the server discovered,
	/// else "".
	/// </summary>
	public string TurnDisAdres =>
		Ayarlar.TurnDisAdres.Length > 0 ? Ayarlar.TurnDisAdres
		: SinamaDis.Length > 0 ? SinamaDis
		: Turn?.DisAdres?.Address.ToString() ?? "";

	/// <summary>Konuğa (ya da stüdyo sayfasına) verilecek ICE sunucusu girdisi.</summary>
	public JsonObject? TurnGirdisi(int konuk, bool studyo)
	{
		// Returns null when no server runs, the guest has no link, or a guest entry has no
		// external address.
		var turn = Turn;
		if (turn is null || Sinyal.Link(konuk) is not { } link)
			return null;
		// The studio page gets only local TCP; a guest gets external UDP and TCP, plus UDP on the
		// NAT-mapped port when the address was discovered and that port differs.
		var adresler = new List<string>();
		if (studyo)
			adresler.Add($"turn:127.0.0.1:{turn.Port}?transport=tcp");
		else
		{
			var dis = TurnDisAdres;
			if (dis.Length == 0)
				return null;
			adresler.Add($"turn:{dis}:{turn.Port}?transport=udp");
			// With port 3478 and a discovered mapping to 50000, the guest gets three URLs: UDP
			// 3478, UDP 50000 and TCP 3478.
			if (Ayarlar.TurnDisAdres.Length == 0 && SinamaDis.Length == 0
				&& turn.DisAdres is { } nat && nat.Port != turn.Port)
				adresler.Add($"turn:{dis}:{nat.Port}?transport=udp");
			adresler.Add($"turn:{dis}:{turn.Port}?transport=tcp");
		}
		// User name and password are derived from the link's expiry and room, so the credentials
		// stop working when the link expires.
		var kullanici = TurnSunucusu.KullaniciAdi(new DateTimeOffset(link.Bitis, TimeSpan.Zero), link.Oda, studyo);
		return new JsonObject
		{
			["urls"] = new JsonArray(adresler.Select(a => (JsonNode?)a).ToArray()),
			["username"] = kullanici,
			["credential"] = TurnSunucusu.Parola(TurnAnahtar, kullanici),
		};
	}

	/// <summary>Değişen aktarma adreslerini bağlı konuklara bildirir; aynı anda tek tur çalışır.</summary>
	internal void TurnAdresBildir()
	{
		// A second call while a pass runs is dropped; the watchdog and server changes trigger new
		// passes.
		if (Interlocked.Exchange(ref _turnBildiriliyor, 1) == 1)
			return;
		_ = Task.Run(async () =>
		{
			try
			{
				foreach (var k in Konuklar)
				{
					// A guest without a link loses its fingerprint, so the entry is sent again
					// when a link comes back.
					var link = Sinyal.Link(k.No);
					if (link is null)
					{
						lock (_turnBildirilen)
							_turnBildirilen.Remove(k.No);
						continue;
					}
					var girdi = TurnGirdisi(k.No, false);
					// Fingerprint of room and entry JSON; an unchanged fingerprint, or a null
					// entry never sent before, is skipped.
					var iz = link.Oda + "|" + girdi?.ToJsonString();
					lock (_turnBildirilen)
						if (_turnBildirilen.TryGetValue(k.No, out var onceki) ? onceki == iz : girdi is null)
							continue;
					// The fingerprint is saved only after a successful send, so failed sends are
					// retried on the next pass.
					if (await Sinyal.TurnGonderAsync(k.No, girdi))
						lock (_turnBildirilen)
							_turnBildirilen[k.No] = iz;
				}
			}
			catch (Exception ex) { Gunluk.Yaz("Aktarma adresi bildirilemedi: " + ex.Message); }
			finally { Volatile.Write(ref _turnBildiriliyor, 0); }
		});
	}

	public async Task<string?> TurnDeneAsync()
	{
		if (Turn is null)
			return Dil.T("turn_kapali");
		// The test result is kept for the UI even when an error is returned.
		var (deneme, hata) = await Sinyal.PortDeneAsync(Turn.Port);
		SonTurnDenemesi = deneme;
		Bildir();
		return hata;
	}

	public async Task<string> TurnPortAcAsync()
	{
		// Asks the router for a port mapping through UPnP and logs the whole result.
		var sonuc = await PortYonlendirme.AcAsync(Ayarlar.TurnPort, null);
		Gunluk.Yaz($"UPnP: bulundu={sonuc.Bulundu} acildi={sonuc.Acildi} dis={sonuc.DisAdres} {sonuc.Hata}");
		if (!sonuc.Bulundu)
			return Dil.T("turn_upnp_yok");
		if (!sonuc.Acildi)
			return Dil.T("turn_upnp_hata", sonuc.Hata);
		// A private external address reported by the router is returned as a CGNAT message instead
		// of success.
		if (sonuc.DisAdres is not null && IPAddress.TryParse(sonuc.DisAdres, out var ip) && PortYonlendirme.OzelMi(ip))
			return Dil.T("turn_cgnat", sonuc.DisAdres);
		return Dil.T("turn_upnp_tamam", Ayarlar.TurnPort);
	}
}
