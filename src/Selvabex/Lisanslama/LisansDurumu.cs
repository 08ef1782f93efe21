namespace Selvabex.Lisanslama;

/// <summary>Lisansın ve denemenin durumu.</summary>
public enum LisansDurumu { IlkKullanim, Deneme, DenemeBitti, Lisansli }

/// <summary>Denemeyi neyin engellediği.</summary>
public enum DenemeEngeli { Yok, InternetGerekli, SureDoldu, SanalMakine, SaatYanlis }
