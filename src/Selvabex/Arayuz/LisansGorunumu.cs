using Selvabex.Lisanslama;
using System;
using System.Collections.Generic;

namespace Selvabex.Arayuz;

/// <summary>
/// Lisans ekraninda gosterilecek lisans durumu ozeti.
/// </summary>
public sealed record LisansGorunumu(LisansDurumu Durum, string EngelMetni, int DenemeKalan,
    string Sahip, string Anahtar, DateTime? LisansBitis, DateTime? GuncellemeBitis,
    bool GuncellemeVar, DateTime? DogrulamaBitis, string Bilgisayar,
    IReadOnlyList<(string Anahtar, string Deger)> Ek);
