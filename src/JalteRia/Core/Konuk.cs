/*
 * Data types for guests: a DeckLink device entry with its display label, the changeable
 * connection, signal, media and chat state of one guest, and a single chat line.
 */
using System;
using System.Collections.Generic;

namespace JalteRia.Core
{
    public sealed record DeckLinkAygiti(int No, string Ad, string Model, bool Giris, bool Cikis,
        int Alt, int AltSayisi, long Kimlik)
    {
        /// <summary>
        /// The sub-device suffix appears only when there is more than one sub-device and the name
        /// has no '('. For example, No 2, Ad "Duo", Alt 1 and AltSayisi 2 give "2: Duo (1/2)".
        /// </summary>
        public string Etiket => $"{No}: {Ad}" + (AltSayisi > 1 && !Ad.Contains('(') ? $" ({Alt}/{AltSayisi})" : "");
    }

    public sealed class Konuk
    {
        internal long SonSohbet;
        internal string KabulOturum;
        internal System.Text.Json.Nodes.JsonNode BekleyenTeklif;

        public required int No { get; init; }
        public required KonukAyari Ayar { get; init; }
        /// <summary>
        /// True only when Baglanti is exactly "connected".
        /// </summary>
        public bool Bagli => Baglanti == "connected";
        public DateTime SonSinyal { get; set; } = DateTime.MinValue;
        public bool Yayinda { get; set; }
        public bool Kart { get; set; }
        public System.Text.Json.Nodes.JsonObject Aygit { get; set; }
        public bool Yonetilebilir { get; set; }
        public int Okunmamis { get; set; }
        /// <summary>
        /// When the label is empty, the guest's own Ad is shown instead.
        /// </summary>
        public string GorunenAd => Ayar.Etiket.Length > 0 ? Ayar.Etiket : Ad;
        public bool Bekliyor { get; set; }
        public DateTime BeklemeBas { get; set; }
        public string Ad { get; set; } = "";
        public string Baglanti { get; set; } = "";
        public Dictionary<string, object> Olcum { get; set; } = new();
        public string Kip { get; set; } = "video";
        public string Cihaz { get; set; } = "";
        public List<SohbetSatiri> Sohbet { get; } = new();
        public string DeckLinkDurum { get; set; } = "";
        public string NdiDurum { get; set; } = "";
        public string OmtDurum { get; set; } = "";
    }

    public sealed record SohbetSatiri(bool Studyo, string Metin, DateTime Zaman);
}
