/*
 * Decides whether an offered update is newer and where it comes from, then downloads and verifies
 * the installer. Lesen runs the version, hash and address checks in LesenOhneHersteller. If a
 * version file or its signature is present, Herstellerbeleg.Pruefen also checks a signed version
 * file, whose entry must match the offer. The resulting UpdateInfo goes to HerunterladenAsync,
 * which streams into a .part file, enforces size limits and compares SHA-256 before moving the
 * file into place. Every rejection is raised as UpdateFehler with a code string.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pelvevel.Bruecke.Kern.Update;

public sealed record UpdateInfo(
    string Version, Uri Datei, string Sha256, string Base, string Signatur,
    bool Hersteller = false, long? Groesse = null);

/// <summary>
/// Carries a machine-readable code next to the message, so callers can branch on Code rather than
/// on text.
/// </summary>
public sealed class UpdateFehler(string code, string meldung) : Exception(meldung)
{
    public string Code => code;
}

public static class Versionen
{
    /// X.Y.Z mit 1-5 Stellen je Teil, nur Ziffern.
    public static bool Neuer(string a, string b)
    {
        var ta = Teile(a); var tb = Teile(b);
        // An unparseable value on either side gives false, so a malformed offered version never
        // counts as newer.
        if (ta is null || tb is null) return false;
        for (var i = 0; i < Math.Max(ta.Length, tb.Length); i++)
        {
            // Missing trailing parts count as zero: "1.2" against "1.2.0" is equal and gives
            // false, while "1.10" against "1.9" gives true at the second part because 10 > 9.
            var x = i < ta.Length ? ta[i] : 0; var y = i < tb.Length ? tb[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    private static int[]? Teile(string s)
    {
        var teile = s.Split('.');
        // Accepts one to four dot-separated parts. An empty string splits into one empty part and
        // fails the check below.
        if (teile.Length is > 4 or 0) return null;
        var ns = new int[teile.Length];
        for (var i = 0; i < teile.Length; i++)
            if (teile[i].Length is 0 or > 5 || !teile[i].All(char.IsAsciiDigit)
                || !int.TryParse(teile[i], out ns[i])) return null;
        return ns;
    }
}

public static class UpdateDienst
{
    /// <summary>
    /// 300 MiB, or 314,572,800 bytes, applied both to the advertised Content-Length and to the
    /// bytes actually streamed.
    /// </summary>
    public const long Hoechstgroesse = 300L * 1024 * 1024;

    public static UpdateInfo? Lesen(Odoo.UpdateAntwort a, string basis, string aktuelleVersion,
        IReadOnlyList<string>? herstellerSchluessel = null)
    {
        var grund = LesenOhneHersteller(a, basis, aktuelleVersion);
        if (grund is null) return null;
        // With neither version file nor signature, the offer is returned with Hersteller false. If
        // only one of them is present, Pruefen rejects it.
        if (a.Versionsdatei is null && a.VersionsdateiSig is null) return grund;
        var beleg = Herstellerbeleg.Pruefen(
            a.Versionsdatei, a.VersionsdateiSig, "windows",
            herstellerSchluessel ?? Herstellerbeleg.Schluessel);
        // The signed entry must match the offer's version string and lowercase hash exactly, so a
        // signed file for one build cannot vouch for another installer.
        if (beleg.Version != grund.Version || !string.Equals(beleg.Sha256, grund.Sha256, StringComparison.Ordinal))
            throw new UpdateFehler("hersteller_ungueltig", "Angebot passt nicht zur signierten Versionsdatei");
        return grund with { Hersteller = true, Groesse = beleg.Groesse };
    }

    private static UpdateInfo? LesenOhneHersteller(Odoo.UpdateAntwort a, string basis, string aktuelleVersion)
    {
        // Gives null without error when no version is offered or it is not strictly newer than the
        // current one.
        if (string.IsNullOrEmpty(a.Version) || !Versionen.Neuer(a.Version, aktuelleVersion)) return null;
        // Lowercased so that it matches the lowercase digest computed in HerunterladenAsync.
        var sha = a.Sha256?.ToLowerInvariant();
        if (string.IsNullOrEmpty(a.Datei) || sha is null || sha.Length != 64 || !sha.All(Uri.IsHexDigit))
            throw new UpdateFehler("antwort_ungueltig", "Update-Antwort unvollständig");
        // Normalised to end in exactly one slash before it serves as the base for resolving.
        var server = new Uri(basis.TrimEnd('/') + "/");
        Uri datei;
        // A single leading slash is resolved against the server. A leading "//" would name another
        // host, so it falls through to the absolute parse and must pass the host check.
        if (a.Datei.StartsWith('/') && !a.Datei.StartsWith("//"))
            datei = new Uri(server, a.Datei);
        else if (!Uri.TryCreate(a.Datei, UriKind.Absolute, out datei!))
            throw new UpdateFehler("adresse_nicht_erlaubt", "Update-Adresse ungültig");
        // Requires the same scheme, host (IDN form, case-insensitive) and port as basis, no user
        // info or fragment, and no ".." in the raw string before URI normalisation.
        if (!string.Equals(datei.Scheme, server.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(datei.IdnHost, server.IdnHost, StringComparison.OrdinalIgnoreCase)
            || datei.Port != server.Port || datei.UserInfo.Length > 0 || datei.Fragment.Length > 0
            || a.Datei.Contains(".."))
            throw new UpdateFehler("adresse_nicht_erlaubt", "Update liegt nicht auf dem gekoppelten Odoo-Server");
        return new UpdateInfo(a.Version, datei, sha, basis, a.Signatur);
    }

    /// Lädt nach <paramref name="zielDatei"/>, prüft SHA-256. Löscht bei Abweichung die Datei.
    public static async Task<string> HerunterladenAsync(HttpClient http, UpdateInfo info,
        string zielDatei, CancellationToken ct)
    {
        // ResponseHeadersRead lets status and length be checked before any body bytes are read.
        using var antwort = await http.GetAsync(info.Datei, HttpCompletionOption.ResponseHeadersRead, ct);
        // After redirects, RequestMessage.RequestUri holds the final address, so a redirect to
        // another host or scheme is caught here.
        var ziel = antwort.RequestMessage?.RequestUri ?? info.Datei;
        if (!string.Equals(ziel.IdnHost, info.Datei.IdnHost, StringComparison.OrdinalIgnoreCase) || ziel.Scheme != info.Datei.Scheme)
            throw new UpdateFehler("adresse_nicht_erlaubt", "Weiterleitung auf einen anderen Server");
        if (!antwort.IsSuccessStatusCode) throw new UpdateFehler("abgelehnt", $"HTTP {(int)antwort.StatusCode}");
        if (antwort.Content.Headers.ContentLength is > Hoechstgroesse)
            throw new UpdateFehler("zu_gross", "Installer zu groß");
        if (info.Groesse is { } erwartet && antwort.Content.Headers.ContentLength is { } gemeldet)
            if (gemeldet != erwartet)
                throw new UpdateFehler("groesse_falsch", "Größe passt nicht zur signierten Versionsdatei");
        Directory.CreateDirectory(Path.GetDirectoryName(zielDatei)!);
        // Writing to a .part file means zielDatei is replaced only after every check has passed.
        var tmp = zielDatei + ".part";
        long gesamt = 0;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (var aus = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            using var ein = await antwort.Content.ReadAsStreamAsync(ct);
            var puffer = new byte[81920];
            int n;
            while ((n = await ein.ReadAsync(puffer, ct)) > 0)
            {
                gesamt += n;
                // Counting real bytes enforces the limit even when Content-Length is absent or
                // understated.
                if (gesamt > Hoechstgroesse) throw new UpdateFehler("zu_gross", "Installer zu groß");
                sha.AppendData(puffer, 0, n);
                await aus.WriteAsync(puffer.AsMemory(0, n), ct);
            }
        }
        if (info.Groesse is { } soll && gesamt != soll)
        {
            File.Delete(tmp);
            throw new UpdateFehler("groesse_falsch", "Größe passt nicht zur signierten Versionsdatei");
        }
        var pruefsumme = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        // Both sides are 64 lowercase hex characters, so the constant-time comparison sees
        // equal-length byte arrays.
        if (!CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(pruefsumme), System.Text.Encoding.ASCII.GetBytes(info.Sha256)))
        {
            File.Delete(tmp);
            throw new UpdateFehler("pruefsumme_falsch", "SHA-256 stimmt nicht");
        }
        File.Move(tmp, zielDatei, overwrite: true);
        return zielDatei;
    }
}

public static class Herstellerbeleg
{
    /// <summary>
    /// Base64 SPKI public keys. A signature that verifies under any one entry is accepted.
    /// </summary>
    public static readonly IReadOnlyList<string> Schluessel =
    [
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEoh0eR7Y3HrQg5uqTg91yEwq6wVodWngbWzcoArEq7RNpBhYgQtRjvSeIA5VrZTdMYLBfiNaOZMx5JRu2/R8xYg==",
    ];

    public sealed record App(string Version, string Sha256, long? Groesse);

    /// <summary>
    /// Prüft die signierte Versionsdatei (JSON, je Betriebssystem <c>{ version, sha256, groesse }</c>)
    /// gegen einen der Schlüssel (SPKI, Base64; Signatur ECDSA P-256 als r‖s in Base64) und
    /// liefert den Eintrag für <paramref name="os"/>.
    /// </summary>
    public static App Pruefen(string? versionsdatei, string? versionsdateiSig, string os, IReadOnlyList<string> schluessel)
    {
        try
        {
            if (versionsdatei is null || versionsdateiSig is null) throw new FormatException("Versionsdatei oder Signatur fehlt");
            var daten = System.Text.Encoding.UTF8.GetBytes(versionsdatei);
            var sig = Convert.FromBase64String(versionsdateiSig);
            // The signature covers the exact UTF-8 bytes of the raw text and is checked before
            // parsing, so any reformatting invalidates it.
            if (!schluessel.Any(s => Lizenz.Ecdsa.Gueltig(s, daten, sig)))
                throw new UpdateFehler("hersteller_ungueltig", "Signatur der Versionsdatei ungültig");
            // The top-level object is keyed by operating system, and Lesen passes "windows".
            var eintrag = JsonNode.Parse(versionsdatei)?[os] as JsonObject ?? throw new FormatException("kein Eintrag für " + os);
            var version = eintrag["version"]?.GetValue<string>();
            var sha = eintrag["sha256"]?.GetValue<string>()?.ToLowerInvariant();
            if (string.IsNullOrEmpty(version) || sha is not { Length: 64 } || !sha.All(Uri.IsHexDigit))
                throw new FormatException("Eintrag unvollständig");
            // A non-numeric "groesse" makes GetValue throw, and the catch below converts that.
            return new App(version!, sha, eintrag["groesse"]?.GetValue<long>());
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException or ArgumentException or InvalidCastException)
        {
            // Parse, format and cast errors become hersteller_ungueltig. The UpdateFehler from the
            // signature check is outside the filter and passes through unchanged.
            throw new UpdateFehler("hersteller_ungueltig", "Versionsdatei ungültig: " + e.Message);
        }
    }
}
