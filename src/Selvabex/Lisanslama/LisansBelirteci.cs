namespace Selvabex.Lisanslama;

/// <summary>
/// İmzalı lisans belirteci.
/// </summary>
public sealed record LisansBelirteci(
    string? a
    , string? m
    , string? u
    , string? o
    , int k
    , int n
    , long v
    , long b
    , long lb
    , string s
    , long g = 0
    , int y = 0
    );
