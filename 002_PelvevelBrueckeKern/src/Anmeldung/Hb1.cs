using System.Security.Cryptography;
using System.Text;

namespace Pelvevel.Bruecke.Kern.Anmeldung;

/// <summary>
/// Anfragesignatur HB1 eines gekoppelten Geräts: HMAC-SHA256 mit dem Gerätegeheimnis über
/// Methode, Pfad mit Abfrage, Zeit, Nonce und den SHA-256 des Körpers.
/// </summary>
public static class Hb1
{
    /// <summary>16 Zufallsbytes als 32 Hex-Zeichen, klein.</summary>
    public static string NeueNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// Liefert Authorization (<c>HB1 geraetId:signatur</c>), X-HB-Time und X-HB-Nonce. Der Server
    /// rechnet dieselbe Zeile nach: <c>HB1\nMETHODE\npfad\nzeit\nnonce\nsha256(body)</c>.
    /// </summary>
    public static (string Header, string Zeit, string Nonce) Kopfzeilen(
        string geraetId, string geraetSecret, long jetzt, string methode, string pfad, byte[] body)
    {
        var zeit = jetzt.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var nonce = NeueNonce();
        var koerper = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        var zeile = $"HB1\n{methode.ToUpperInvariant()}\n{pfad}\n{zeit}\n{nonce}\n{koerper}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(geraetSecret));
        var signatur = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(zeile)));
        return ($"HB1 {geraetId}:{signatur}", zeit, nonce);
    }
}
