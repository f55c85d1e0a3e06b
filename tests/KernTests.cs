/*
 * Unit tests of the core library. They cover request signing and the clock-offset retry in
 * OdooKlient, file naming and JPEG-to-PDF, licence rounds in LizenzDienst (online, offline and
 * against the licence script), the never-decreasing clock and every Pruefer status. They also
 * cover licence page filtering, address normalisation, version comparison, and update offers and
 * downloads. Antworter stands in for the network: it returns canned responses and records the last
 * request and its body. Claims and Signiert build licence envelopes signed with the shared
 * TestSchluessel, which TestPruefer accepts under key id "test". Most tests pass fixed clocks so
 * that time and expiry checks are repeatable.
 */
using System.Drawing;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelvevel.Bruecke.Kern.Ablage;
using Pelvevel.Bruecke.Kern.Lizenz;
using Pelvevel.Bruecke.Kern.Odoo;
using Pelvevel.Bruecke.Kern.Update;
using Pelvevel.Bruecke.Windows;
using UglyToad.PdfPig;
using Xunit;

namespace Pelvevel.Bruecke.Tests;

/// <summary>Antwortet auf jede Anfrage mit dem, was die Funktion daraus macht, und merkt sich die Anfrage.</summary>
internal sealed class Antworter(Func<HttpRequestMessage, byte[], HttpResponseMessage> antwort) : HttpMessageHandler
{
    /// <summary>
    /// The last request seen, so tests can read its headers after the call.
    /// </summary>
    public HttpRequestMessage? Letzte;
    public byte[] LetzterKoerper = [];
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
    {
        // The body is read here because the signing test rehashes exactly these bytes and the
        // licence handler parses the nonce from them.
        Letzte = r; LetzterKoerper = r.Content is null ? [] : await r.Content.ReadAsByteArrayAsync();
        return antwort(r, LetzterKoerper);
    }
}

public class KernTests
{
    private const string Odoo = "https://localhost:8443";
    private static readonly TestSchluessel Schluessel = new();
    /// <summary>
    /// A new Pruefer on each access that trusts only the test key under "test" and allows test
    /// licences.
    /// </summary>
    private static Pruefer TestPruefer => new([new OeffentlicherSchluessel("test", Schluessel.Spki)], testErlaubt: true);

    /// <summary>
    /// Claims for time jetzt: issued 10 seconds earlier, valid for 30 days, next check due after
    /// one day. For jetzt = 1_800_000_000, gueltig_bis is 1_802_592_000. The nonce defaults to "".
    /// </summary>
    internal static JsonObject Claims(long jetzt, string maschinenId = "m", string? nonce = null) => new()
    {
        ["produkt"] = LizenzDienst.Produkt, ["odoo_adresse"] = Odoo, ["geraet_id"] = "7", ["maschinen_id"] = maschinenId,
        ["ausgestellt"] = jetzt - 10, ["gueltig_bis"] = jetzt + 30 * 86400, ["naechste_pruefung"] = jetzt + 86400,
        ["art"] = "voll", ["lizenz_id"] = "ABCDE12345", ["geraete_grenze"] = 5, ["nonce"] = nonce ?? "",
    };

    /// <summary>
    /// Signs Kanonisch.Bytes of the parsed claims and wraps claims, kid "test" and the signature in
    /// the envelope that Pruefer reads. Passing another key produces a signature that the verifier
    /// must reject.
    /// </summary>
    internal static JsonElement Signiert(JsonObject claims, TestSchluessel? schluessel = null)
    {
        var c = JsonDocument.Parse(claims.ToJsonString()).RootElement;
        var lizenz = new JsonObject { ["claims"] = claims.DeepClone(), ["kid"] = "test", ["sig"] = (schluessel ?? Schluessel).Signieren(Kanonisch.Bytes(c)) };
        return JsonDocument.Parse(lizenz.ToJsonString()).RootElement;
    }

    [Fact]
    public async Task SignierteAnfrageRechnetDerServerNach()
    {
        var handler = new Antworter((_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{}") });
        // The fixed clock 1_700_000_000 makes the X-HB-Time header predictable.
        var klient = new OdooKlient(new HttpClient(handler), Odoo, new Kopplung(Odoo, "42", "PC", "geheim"), () => 1_700_000_000);
        await klient.GeraeteInfoAsync(new JsonObject { ["drucker"] = new JsonArray() }, CancellationToken.None);

        var r = handler.Letzte!;
        var zeit = r.Headers.GetValues("X-HB-Time").Single();
        var nonce = r.Headers.GetValues("X-HB-Nonce").Single();
        Assert.Equal("1700000000", zeit);
        Assert.Matches("^[0-9a-f]{32}$", nonce);
        // The expected string to sign is the tag HB1, the method, the path, the time, the nonce
        // and the SHA-256 hex of the sent body, joined by newlines. Any change in field order on
        // either side breaks this check.
        var zeile = $"HB1\nPOST\n/hardware/v1/geraete-info\n{zeit}\n{nonce}\n{Hex.Sha256(handler.LetzterKoerper)}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("geheim"));
        // Authorization must be "HB1 ", the device id 42, a colon, then the Base64 HMAC-SHA256 of
        // that string under the device secret.
        Assert.Equal("HB1 42:" + Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(zeile))),
            string.Join("", r.Headers.GetValues("Authorization")));
    }

    [Fact]
    public async Task ZeitfehlerLehrtDenUhrversatzUndWiederholt()
    {
        var versuche = 0;
        // The first answer is a 401 with code "zeit" and server time 1_000_500; every later answer
        // succeeds.
        var handler = new Antworter((_, _) => ++versuche == 1
            ? new HttpResponseMessage(HttpStatusCode.Unauthorized) { Content = new StringContent("{\"code\":\"zeit\",\"server_time\":1000500}") }
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"nachweis\":\"n\"}") });
        var klient = new OdooKlient(new HttpClient(handler), Odoo, new Kopplung(Odoo, "42", "PC", "geheim"), () => 1_000_000);
        Assert.Equal("n", await klient.LizenzNachweisAsync(CancellationToken.None));
        // With a local clock of 1_000_000, the learned offset is 1_000_500 − 1_000_000 = 500, and
        // the retried request's X-HB-Time already includes it.
        Assert.Equal(500, klient.UhrVersatz);
        Assert.Equal("1000500", handler.Letzte!.Headers.GetValues("X-HB-Time").Single());
    }

    [Fact]
    public void DateinamenUndJpegPdfWieDieAblageSieNutzt()
    {
        var jetzt = new DateTime(2025, 3, 1, 14, 22, 33);
        // The colon and slash become underscores and the .pdf extension is dropped. Without a
        // name, the prefix and a timestamp are used. The reserved device name CON gets a leading
        // underscore, and trailing dots and spaces are trimmed.
        Assert.Equal("Rechnung_ 12_3", Dateiname.Bereinigen("Rechnung: 12/3.pdf", "rechnung", jetzt));
        Assert.Equal("rechnung_2025-03-01_142233", Dateiname.Bereinigen(null, "rechnung", jetzt));
        Assert.Equal("_CON", Dateiname.Bereinigen("CON", "x", jetzt));
        Assert.Equal("a", Dateiname.Bereinigen("a. . ", "x", jetzt));
        var belegt = new HashSet<string> { Path.Combine("/ab", "x.pdf"), Path.Combine("/ab", "x (2).pdf") };
        // x.pdf and x (2).pdf are taken, so the first free numbered name is x (3).pdf.
        Assert.Equal(Path.Combine("/ab", "x (3).pdf"), Dateiname.FreierPfad("/ab", "x", ".pdf", belegt.Contains));
        // A directory longer than the path limit leaves no room for any name, so null is expected.
        Assert.Null(Dateiname.FreierPfad("/" + new string('o', 300), "x", ".pdf", _ => false));
        // A 400-character name must be shortened until the whole path is 259 characters.
        Assert.Equal(259, Dateiname.FreierPfad("/ab", new string('n', 400), ".pdf", _ => false)!.Length);

        var jpeg = Jpeg(200, 100);
        var pdf = JpegPdf.Erzeugen([jpeg, Jpeg(100, 300)], 100);
        using var dok = PdfDocument.Open(pdf);
        Assert.Equal(2, dok.NumberOfPages);
        // At 100 dpi, 200 × 100 pixels are 2 × 1 inches, which is 144 × 72 points. The second
        // image's 300 pixels give 216 points.
        Assert.Equal(144, dok.GetPage(1).Width, 1);
        Assert.Equal(72, dok.GetPage(1).Height, 1);
        Assert.Equal(216, dok.GetPage(2).Height, 1);
        // DCTDecode in the output shows that the JPEG data is embedded under the JPEG filter.
        Assert.Contains("/DCTDecode", Encoding.ASCII.GetString(pdf));
        // Four bytes that are not a JPEG must be refused with a FormatException.
        Assert.Throws<FormatException>(() => JpegPdf.Erzeugen([[1, 2, 3, 4]], 100));
    }

    internal static byte[] Jpeg(int breite, int hoehe)
    {
        // A blank bitmap of the requested size, encoded as JPEG by System.Drawing.
        using var bild = new Bitmap(breite, hoehe);
        using var ms = new MemoryStream();
        bild.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
        return ms.ToArray();
    }

    [Fact]
    public async Task LizenzrundeVomStandInAbgelehnt()
    {
        using var server = new StandIn(Path.Combine("lizenzserver", "lizenz_stub.py"));
        // A static switch that lets the licence service use the script's plain http address.
        LizenzDienst.HttpErlaubt = true;
        var dienst = new LizenzDienst(new HttpClient(), new Uri(server.Adresse), TestPruefer, new LizenzDatei(), "m", "1.0.0");
        // There is no licence id and no stored licence, so the script refuses. The round is
        // expected to be online with status lizenz_fehlt and a licence page on the same server
        // carrying c=lizenz_fehlt.
        var z = await dienst.RundeAsync(Odoo, "7", null, null, 0, CancellationToken.None, "nachweis");
        Assert.Equal("lizenz_fehlt", z.Status);
        Assert.True(z.Online);
        Assert.StartsWith(server.Adresse + "/lizenz?", z.LizenzseiteUrl);
        Assert.Contains("c=lizenz_fehlt", z.LizenzseiteUrl);
    }

    [Fact]
    public async Task OfflineRundeAufDerAbgelegtenLizenz()
    {
        LizenzDienst.HttpErlaubt = true;
        var jetzt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var speicher = new LizenzDatei();
        // Stores a licence signed for the current time under the Odoo address, so the offline path
        // has something to check.
        speicher.Schreiben(Odoo, Signiert(Claims(jetzt)).GetRawText());
        // Port 9 on loopback is expected to be unreachable, which forces the offline path (Online
        // false).
        var dienst = new LizenzDienst(new HttpClient(), new Uri("http://127.0.0.1:9"), TestPruefer, speicher, "m", "1.0.0");
        var z = await dienst.RundeAsync(Odoo, "7", "ABCDE12345", null, jetzt, CancellationToken.None);
        Assert.Equal("ok", z.Status);
        Assert.False(z.Online);
        // gueltig_bis is exactly 30 days after jetzt, so 30 days remain.
        Assert.Equal(30, Pruefer.TageRest(z.Claims!.Value.GetProperty("gueltig_bis").GetInt64(), jetzt));

        // Ohne abgelegte Lizenz bleibt nur „nicht erreichbar“
        var z2 = await dienst.RundeAsync("https://anders.example", "7", null, null, jetzt, CancellationToken.None);
        Assert.Equal("lizenz_server_nicht_erreichbar", z2.Status);
    }

    [Fact]
    public async Task OnlineRundeLegtAbUndVerankertDieZeit()
    {
        LizenzDienst.HttpErlaubt = true;
        // The clock callbacks read pc and monoton, so changing them between calls moves the
        // service's clocks.
        long pc = 2_000_000_000, monoton = 0;
        var falscheNonce = false;
        var handler = new Antworter((_, body) =>
        {
            // The signed answer echoes the nonce from the request body, or prefixes it with "x"
            // when falscheNonce is set.
            var nonce = JsonNode.Parse(body)!["nonce"]!.GetValue<string>();
            var lizenz = Signiert(Claims(1_800_000_000, nonce: falscheNonce ? "x" + nonce : nonce));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"lizenz\":" + lizenz.GetRawText() + "}") };
        });
        var speicher = new LizenzDatei();
        var dienst = new LizenzDienst(new HttpClient(handler), new Uri("http://127.0.0.1:9"), TestPruefer, speicher, "m", "1.0.0",
            () => monoton, () => pc);
        // Die Lizenz ist 1_800_000_000 ausgestellt; die PC-Uhr geht vor, der Lizenzserver zählt.
        speicher.ZuletztGesehen = 0;
        pc = 1_800_000_100;
        // The claims carry the Odoo address, so a round for another base address must end with
        // adresse_falsch.
        var z = await dienst.RundeAsync("https://odoo-online.example", "7", "L", null, 0, CancellationToken.None);
        Assert.Equal("adresse_falsch", z.Status);
        z = await dienst.RundeAsync(Odoo, "7", "L", null, 0, CancellationToken.None);
        Assert.Equal("ok", z.Status);
        // The accepted licence is stored under the Odoo address.
        Assert.NotNull(speicher.Lesen(Odoo));
        pc = 1_000;          // Uhr zurückgestellt: zählt nicht mehr, nur die monotone Uhr
        monoton = 120;
        // After the online round, time is anchored to the licence's ausgestellt and only monotonic
        // seconds are added: 1_799_999_990 + 120, whatever the PC clock says.
        Assert.Equal(1_800_000_000 - 10 + 120, dienst.Jetzt());
        falscheNonce = true;
        // A licence that echoes a different nonce than the one sent must be refused.
        Assert.Equal("nonce_falsch", (await dienst.RundeAsync(Odoo, "7", "L", null, 0, CancellationToken.None)).Status);
    }

    [Fact]
    public void JetztGehtNieZurueck()
    {
        long pc = 10_000;
        // ZuletztGesehen 0 means no earlier time is known.
        var speicher = new LizenzDatei { ZuletztGesehen = 0 };
        var dienst = new LizenzDienst(new HttpClient(), new Uri("https://lizenz.example"), TestPruefer, speicher, "m", "1", pcZeit: () => pc);
        Assert.Equal(10_000, dienst.Jetzt());
        // The first reading is stored right away.
        Assert.Equal(10_000, speicher.ZuletztGesehen);
        pc = 10_059;
        Assert.Equal(10_059, dienst.Jetzt());
        Assert.Equal(10_000, speicher.ZuletztGesehen);   // erst ab einer Minute fortgeschrieben
        pc = 5_000;
        // The PC clock drops to 5_000, but Jetzt keeps the highest time seen, 10_000.
        Assert.Equal(10_000, dienst.Jetzt());
        Assert.Equal(20_000, dienst.Jetzt(20_000));      // Odoos Zeit, wenn sie später ist
    }

    /// <summary>
    /// Each row holds the claims, the expected nonce, the current time, the last seen time and the
    /// expected status. With t = 1_800_000_000, the claims are issued at t − 10, due for a check at
    /// t + 86400 and valid until t + 30 days.
    /// </summary>
    public static IEnumerable<object?[]> Faelle()
    {
        const long t = 1_800_000_000;
        yield return [Claims(t), null, t, 0L, "ok"];
        // The context expects nonce n1 while the claims carry "".
        yield return [Claims(t), "n1", t, 0L, "nonce_falsch"];
        yield return [Claims(t, "andere"), null, t, 0L, "maschine_falsch"];
        // The claims name port 8444 while the context uses 8443.
        var adresse = Claims(t); adresse["odoo_adresse"] = "https://localhost:8444"; yield return [adresse, null, t, 0L, "adresse_falsch"];
        var produkt = Claims(t); produkt["produkt"] = "anderes"; yield return [produkt, null, t, 0L, "lizenz_fehlt"];
        // 31 days after t is past gueltig_bis.
        yield return [Claims(t), null, t + 31 * 86400, 0L, "lizenz_abgelaufen"];
        // An hour before issue means the clock looks wrong.
        yield return [Claims(t), null, t - 3600, 0L, "uhr_pruefen"];
        // A last seen time an hour after jetzt also means the clock went back.
        yield return [Claims(t), null, t, t + 3600, "uhr_pruefen"];
        // Nine days after t the licence is still valid but long past naechste_pruefung.
        yield return [Claims(t), null, t + 9 * 86400, 0L, "lizenz_pruefung_fehlt"];
    }

    [Theory, MemberData(nameof(Faelle))]
    public void PrueferStatus(JsonObject claims, string? nonce, long jetzt, long zuletzt, string status)
    {
        // The context address has a trailing slash and the claims do not; the ok row expects the
        // two to match.
        var k = new PruefKontext(LizenzDienst.Produkt, Odoo + "/", "7", "m", nonce, jetzt, zuletzt);
        Assert.Equal(status, TestPruefer.Pruefen(Signiert(claims), k).Status);
    }

    [Fact]
    public void PrueferLehntSignaturTestlizenzUndProduktionOhneSchluesselAb()
    {
        const long t = 1_800_000_000;
        var k = new PruefKontext(LizenzDienst.Produkt, Odoo, "7", "m", null, t);
        // The envelope is signed by a fresh key that the verifier does not know.
        Assert.Equal("signatur_ungueltig", TestPruefer.Pruefen(Signiert(Claims(t), new TestSchluessel()), k).Status);
        var veraendert = JsonNode.Parse(Signiert(Claims(t)).GetRawText())!;
        // Changing geraete_grenze after signing must invalidate the signature.
        veraendert["claims"]!["geraete_grenze"] = 500;
        Assert.Equal("signatur_ungueltig", TestPruefer.Pruefen(JsonDocument.Parse(veraendert.ToJsonString()).RootElement, k).Status);
        var test = Claims(t); test["art"] = "test";
        // Without testErlaubt, a correctly signed licence with art "test" is refused as
        // lizenz_test.
        Assert.Equal("lizenz_test", new Pruefer([new OeffentlicherSchluessel("test", Schluessel.Spki)]).Pruefen(Signiert(test), k).Status);
        // The production key list does not hold the test key, so test-signed licences fail there.
        Assert.Equal("signatur_ungueltig", new Pruefer(Schluesselliste.Produktion).Pruefen(Signiert(Claims(t)), k).Status);
        // One second past the end counts as zero days left, and one second left counts as one day,
        // so partial days round up.
        Assert.Equal(0, Pruefer.TageRest(t, t + 1));
        Assert.Equal(1, Pruefer.TageRest(t + 1, t));
    }

    [Fact]
    public void LizenzseiteNurVomEigenenServer()
    {
        var dienst = new LizenzDienst(new HttpClient(), new Uri("https://lizenz.example"), new Pruefer([]), new LizenzDatei(), "m", "1");
        // p=x+y comes back re-encoded as x%20y.
        Assert.Equal("https://lizenz.example/lizenz?c=lizenz_fehlt&p=x%20y", dienst.LizenzseiteGeprueft("https://lizenz.example/lizenz?c=lizenz_fehlt&p=x+y"));
        // Another host, another path, a duplicate c, a missing c and plain http each give null.
        Assert.Null(dienst.LizenzseiteGeprueft("https://boese.example/lizenz?c=1"));
        Assert.Null(dienst.LizenzseiteGeprueft("https://lizenz.example/anders?c=1"));
        Assert.Null(dienst.LizenzseiteGeprueft("https://lizenz.example/lizenz?c=1&c=2"));
        Assert.Null(dienst.LizenzseiteGeprueft("https://lizenz.example/lizenz?x=1"));
        Assert.Null(dienst.LizenzseiteGeprueft("http://lizenz.example/lizenz?c=1"));
        // The unknown parameter s is dropped and c is kept.
        Assert.Equal("https://lizenz.example/lizenz?c=1", dienst.LizenzseiteGeprueft("https://lizenz.example/lizenz?c=1&s=1"));
    }

    /// <summary>
    /// Expected results: scheme and host in lowercase, no trailing slash, default port removed,
    /// IPv6 literal kept, non-ASCII host in punycode. Plain http is accepted only with the flag.
    /// Paths, user info, port 0 and spaces are refused.
    /// </summary>
    [Theory]
    [InlineData("HTTPS://Odoo.Example.COM/", false, "https://odoo.example.com")]
    [InlineData("https://odoo.example.com:443", false, "https://odoo.example.com")]
    [InlineData("https://odoo.example.com:8443", false, "https://odoo.example.com:8443")]
    [InlineData("https://[::1]:8443", false, "https://[::1]:8443")]
    [InlineData("https://bücher.example", false, "https://xn--bcher-kva.example")]
    [InlineData("http://odoo.example.com", false, null)]
    [InlineData("http://odoo.example.com:80", true, "http://odoo.example.com")]
    [InlineData("https://odoo.example.com/pfad", false, null)]
    [InlineData("https://nutzer@odoo.example.com", false, null)]
    [InlineData("https://odoo.example.com:0", false, null)]
    [InlineData("https://odo o.example.com", false, null)]
    public void AdresseNormalisieren(string eingabe, bool http, string? erwartet) =>
        Assert.Equal(erwartet, Adresse.Normalisieren(eingabe, http));

    /// <summary>
    /// Components are compared as numbers, so 10 beats 9, and 1.2 equals 1.2.0. Four components are
    /// allowed; a non-numeric part or five components mean not newer.
    /// </summary>
    [Theory]
    [InlineData("1.2.10", "1.2.9", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("2.0.0.1", "2.0", true)]
    [InlineData("1.x", "1.0", false)]
    [InlineData("1.2.3.4.5", "1.0", false)]
    public void VersionenNeuer(string a, string b, bool neuer) => Assert.Equal(neuer, Versionen.Neuer(a, b));

    /// <summary>
    /// An offer with a default checksum of 64 "a" characters and an optional version file and
    /// signature.
    /// </summary>
    private static UpdateAntwort Angebot(string datei, string version = "9.0.0", string? sha = null, string? vd = null, string? sig = null) =>
        new(version, datei, sha ?? new string('a', 64), "", vd, sig);

    [Fact]
    public async Task UpdateMitSigniertemBelegUndFalscherPruefsumme()
    {
        var inhalt = Encoding.UTF8.GetBytes("installer");
        var sha = Hex.Sha256(inhalt);
        // A version file listing version, checksum and size for windows, signed over its UTF-8
        // bytes with the test key.
        var versionsdatei = new JsonObject { ["windows"] = new JsonObject { ["version"] = "9.0.0", ["sha256"] = sha, ["groesse"] = inhalt.Length } }.ToJsonString();
        var sig = Schluessel.Signieren(Encoding.UTF8.GetBytes(versionsdatei));
        var info = UpdateDienst.Lesen(Angebot("/upd/x.msi", sha: sha, vd: versionsdatei, sig: sig), Odoo, "1.0.0", [Schluessel.Spki])!;
        // The signature checks against the given key list, so the offer counts as Hersteller and
        // takes its size from the version file.
        Assert.True(info.Hersteller);
        Assert.Equal(inhalt.Length, info.Groesse);
        // The relative datei path is resolved against the Odoo address.
        Assert.Equal(new Uri(Odoo + "/upd/x.msi"), info.Datei);

        var fremd = Assert.Throws<UpdateFehler>(() => UpdateDienst.Lesen(Angebot("/upd/x.msi", sha: sha, vd: versionsdatei, sig: sig), Odoo, "1.0.0", [new TestSchluessel().Spki]));
        Assert.Equal("hersteller_ungueltig", fremd.Code);
        // Offer version 9.0.1 does not match the signed 9.0.0, which must also fail.
        Assert.Equal("hersteller_ungueltig", Assert.Throws<UpdateFehler>(() => UpdateDienst.Lesen(Angebot("/upd/x.msi", "9.0.1", sha, versionsdatei, sig), Odoo, "1.0.0", [Schluessel.Spki])).Code);

        // A new directory for each run; the download must return the target path.
        var ziel = Path.Combine(Path.GetTempPath(), "hbupd-" + Guid.NewGuid().ToString("N"), "x.msi");
        var http = new HttpClient(new Antworter((_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(inhalt) }));
        Assert.Equal(ziel, await UpdateDienst.HerunterladenAsync(http, info, ziel, CancellationToken.None));
        // A wrong checksum with no size must fail with pruefsumme_falsch and leave no .part file
        // behind.
        var falsch = info with { Sha256 = new string('0', 64), Groesse = null };
        var f = await Assert.ThrowsAsync<UpdateFehler>(() => UpdateDienst.HerunterladenAsync(http, falsch, ziel + "2", CancellationToken.None));
        Assert.Equal("pruefsumme_falsch", f.Code);
        Assert.False(File.Exists(ziel + "2.part"));
    }

    /// <summary>
    /// Update files must lie on the Odoo address itself. Another host, a protocol-relative URL, the
    /// http scheme and a ".." segment are refused, and an empty path is an invalid answer.
    /// </summary>
    [Theory]
    [InlineData("https://anders.example/x.msi", "adresse_nicht_erlaubt")]
    [InlineData("//anders.example/x.msi", "adresse_nicht_erlaubt")]
    [InlineData("http://localhost:8443/x.msi", "adresse_nicht_erlaubt")]
    [InlineData("/upd/../x.msi", "adresse_nicht_erlaubt")]
    [InlineData("", "antwort_ungueltig")]
    public void UpdateAdressePruefung(string datei, string code) =>
        Assert.Equal(code, Assert.Throws<UpdateFehler>(() => UpdateDienst.Lesen(Angebot(datei), Odoo, "1.0.0")).Code);
}
