using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Pelvevel.Bruecke.Kern.Lizenz;

/// <summary>Ablage der zuletzt gültigen Lizenz je Odoo-Adresse und der Zeitobergrenze (spez §6.4).</summary>
public interface ILizenzSpeicher
{
    string? Lesen(string odooAdresse);
    void Schreiben(string odooAdresse, string lizenzJson);
    long ZuletztGesehen { get; set; }
}

/// <summary>Die Lizenzschlüssel des Herstellers.</summary>
public static class Schluesselliste
{
    /// <summary>
    /// Die Produktionsschlüssel liegen nicht in diesem Stand; ohne sie besteht keine Lizenz die
    /// Prüfung (signatur_ungueltig).
    /// </summary>
    public static readonly IReadOnlyList<OeffentlicherSchluessel> Produktion = [];
}

/// <summary>
/// Prüft eine Lizenz <c>{ "claims": {…}, "kid": …, "sig": … }</c>: ECDSA P-256 (SHA-256, r‖s)
/// über <see cref="Kanonisch.Bytes"/> der Claims, danach die Claims gegen den Kontext.
/// </summary>
public sealed class Pruefer(IReadOnlyList<OeffentlicherSchluessel> schluessel, bool testErlaubt = false)
{
    /// <summary>Zulässige Abweichung der Uhren in Sekunden.</summary>
    private const long Spiel = 300;
    /// <summary>So lange nach <c>naechste_pruefung</c> gilt eine Lizenz ohne Lizenzserver weiter.</summary>
    private const long OfflineFrist = 7 * 86400;

    /// <summary>Testvertrag: Testlizenzen (art „test“) und HTTP zum Lizenzserver sind erlaubt.</summary>
    public bool TestErlaubt => testErlaubt;

    public PruefErgebnis Pruefen(JsonElement lizenz, PruefKontext k)
    {
        if (lizenz.ValueKind != JsonValueKind.Object
            || !lizenz.TryGetProperty("claims", out var c) || c.ValueKind != JsonValueKind.Object
            || !lizenz.TryGetProperty("kid", out var kid) || kid.ValueKind != JsonValueKind.String
            || !lizenz.TryGetProperty("sig", out var sig) || sig.ValueKind != JsonValueKind.String
            || schluessel.FirstOrDefault(s => s.KeyId == kid.GetString()) is not { } schl)
            return new("signatur_ungueltig", null);
        try
        {
            if (!Ecdsa.Gueltig(schl.SpkiBase64, Kanonisch.Bytes(c), Convert.FromBase64String(sig.GetString()!)))
                return new("signatur_ungueltig", null);
        }
        catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException)
        { return new("signatur_ungueltig", null); }

        var claims = c.Clone();
        string Text(string name) => c.TryGetProperty(name, out var w) && w.ValueKind == JsonValueKind.String ? w.GetString()! : "";
        long Zahl(string name) => c.TryGetProperty(name, out var w) && w.TryGetInt64(out var n) ? n : 0;
        var status =
            Text("produkt") != k.Produkt ? "lizenz_fehlt"
            : Text("art") == "test" && !TestErlaubt ? "lizenz_test"
            : k.ErwarteteNonce is not null && Text("nonce") != k.ErwarteteNonce ? "nonce_falsch"
            : Adresse.Normalisieren(Text("odoo_adresse"), TestErlaubt) is not { } adresse
              || adresse != Adresse.Normalisieren(k.OdooAdresse, TestErlaubt) ? "adresse_falsch"
            : Text("maschinen_id") != k.MaschinenId || Text("geraet_id") != k.GeraetId ? "maschine_falsch"
            : Zahl("ausgestellt") > k.Jetzt + Spiel || k.ZuletztGesehen > k.Jetzt + Spiel ? "uhr_pruefen"
            : k.Jetzt >= Zahl("gueltig_bis") || k.ZuletztGesehen >= Zahl("gueltig_bis") ? "lizenz_abgelaufen"
            : k.ErwarteteNonce is null && k.Jetzt > Zahl("naechste_pruefung") + OfflineFrist ? "lizenz_pruefung_fehlt"
            : "ok";
        return new(status, claims);
    }

    /// <summary>Ganze Tage bis zum (ausschließlichen) Ende, angebrochene aufgerundet, nie unter 0.</summary>
    public static long TageRest(long gueltigBis, long jetzt) =>
        gueltigBis <= jetzt ? 0 : (gueltigBis - jetzt + 86399) / 86400;
}

/// <summary>ECDSA P-256 mit SHA-256 über BouncyCastle (Mono kennt kein ECDsa).</summary>
internal static class Ecdsa
{
    /// <summary>Signatur als r‖s (64 Bytes, IEEE P1363) gegen einen SPKI-Schlüssel in Base64.</summary>
    public static bool Gueltig(string spkiBase64, byte[] daten, byte[] signatur)
    {
        var schluessel = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(spkiBase64));
        var pruefer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        pruefer.Init(false, schluessel);
        pruefer.BlockUpdate(daten, 0, daten.Length);
        return pruefer.VerifySignature(signatur);
    }
}
