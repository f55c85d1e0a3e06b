using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Pelvevel.Bruecke.Kern.Lizenz;

/// <summary>
/// Maschinen-ID nach spez §6.3: SHA-256 über das dreiteilige Kanonikum (klein) und
/// mit Domänentrennung der Brücke.
/// </summary>
public static class MaschinenId
{
    public static string Berechnen(string produkt, string rohwert)
    {
        // Empty or whitespace-only raw values are rejected, so every machine ID rests on real
        // input.
        if (string.IsNullOrWhiteSpace(rohwert))
            throw new ArgumentException("Rohwert fehlt", nameof(rohwert));
        // The raw value is lowercased so case differences give the same ID; the prefix keeps the
        // hash apart from other uses of the same raw value.
        var kanonikum = $"pelvevel-maschine-v1|{produkt}|{rohwert.ToLowerInvariant()}";
        // Keeps the first 32 hex characters (16 bytes) of the hash, in lowercase.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(kanonikum)))[..32].ToLowerInvariant();
    }
}

/// <summary>
/// Öffentlicher Schlüssel: Schlüssel-ID und SPKI in Base64.
/// </summary>
public sealed record OeffentlicherSchluessel(string KeyId, string SpkiBase64);

public sealed record PruefKontext(
    string Produkt,
    string OdooAdresse,
    string GeraetId,
    string MaschinenId,
    string? ErwarteteNonce,
    long Jetzt,
    long ZuletztGesehen = 0);

public sealed record PruefErgebnis(string Status, JsonElement? Claims)
{
    /// <summary>
    /// Only the exact status "ok" counts as passed.
    /// </summary>
    public bool Ok => Status == "ok";
}
