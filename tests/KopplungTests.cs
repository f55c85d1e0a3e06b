/*
 * Integration tests of pairing and the local helper against the odoo script started through
 * StandIn. They cover pairing in the browser, silent pairing controlled by registry values, update
 * offers read through Aktualisierung, and the loopback helper's checks on Host, Origin and codes.
 * The script's state is read from its /steuerung/zustand endpoint and its log file; the program's
 * own log is read from Protokoll.Datei. Stored secrets and registry values are removed in finally
 * blocks so that runs leave no state for each other.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Pelvevel.Bruecke.Kern.Lizenz;
using Pelvevel.Bruecke.Kern.Odoo;
using Pelvevel.Bruecke.Kern.Update;
using Pelvevel.Bruecke.Windows;
using Xunit;

namespace Pelvevel.Bruecke.Tests;

public class KopplungTests
{
    /// <summary>
    /// One HttpClient shared by all tests.
    /// </summary>
    private static readonly HttpClient Http = new();
    private static string OdooSkript => Path.Combine("odoo", "odoo_stub.py");

    /// <summary>
    /// xUnit builds a new instance for each test, so the static switch is set before every test.
    /// </summary>
    public KopplungTests() => OdooKlient.HttpErlaubt = true;

    /// <summary>
    /// The script's log file in its data folder.
    /// </summary>
    private static string Log(StandIn odoo) => File.ReadAllText(Path.Combine(odoo.Daten, "protokoll.log"));

    [Fact]
    public async Task KoppelnImBrowserBestaetigtDerLokaleHelfer()
    {
        using var odoo = new StandIn(OdooSkript);
        using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // A 60-second limit, so a stuck pairing fails instead of hanging.
        var k = await Kopplungsablauf.KoppelnAsync(Http, odoo.Adresse, "1.0.0", _ => { }, frist.Token);
        try
        {
            Assert.Equal(odoo.Adresse, k.Base);
            // The new device's secret must be in GeheimSpeicher with the same base, id and secret.
            Assert.Contains(GeheimSpeicher.Alle(), g => g.Base == k.Base && g.GeraetId == k.GeraetId && g.GeraetSecret == k.GeraetSecret);
            var geraet = (await odoo.Steuern("/steuerung/zustand"))!["geraete"]![k.GeraetId]!;
            // The server records how the device was paired ("browser") and holds the same secret.
            Assert.Equal("browser", geraet["weg"]!.GetValue<string>());
            Assert.Equal(k.GeraetSecret, geraet["geraet_secret"]!.GetValue<string>());
            // Die Seite des Stand-ins hat den lokalen Helfer gefragt und das richtige lokal_token erhalten
            Assert.Contains("hat das Token bestätigt", Log(odoo));
        }
        finally { GeheimSpeicher.Entfernen(k); }
    }

    [Fact]
    public async Task StilleKopplungNurMitRichtigemRolloutSchluessel()
    {
        using var odoo = new StandIn(OdooSkript, "--rollout-key", "R-richtig");
        // Values in the current user's hive; each one set here is deleted in finally.
        using var reg = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Pelvevel\HardwareBridge");
        // Silent pairing with a machine id of 32 "a" characters; it returns null when it does not
        // pair.
        Task<Kopplung?> Still() => Kopplungsablauf.StillKoppelnAsync(Http, odoo.Adresse, "1.0.0", new string('a', 32), _ => { }, CancellationToken.None);
        try
        {
            reg.SetValue("RolloutKey", "R-richtig");
            var k = await Still();
            Assert.NotNull(k);
            try
            {
                Assert.Contains(GeheimSpeicher.Alle(), g => g.Base == odoo.Adresse && g.GeraetId == k!.GeraetId && g.GeraetSecret == k.GeraetSecret);
                var geraet = (await odoo.Steuern("/steuerung/zustand"))!["geraete"]![k!.GeraetId]!;
                // Silent pairing is recorded as "firma" together with the machine id sent.
                Assert.Equal("firma", geraet["weg"]!.GetValue<string>());
                Assert.Equal(new string('a', 32), geraet["maschinen_id"]!.GetValue<string>());
            }
            finally { GeheimSpeicher.Entfernen(k!); }

            // Falscher Schlüssel: null, die Kopplung im Browser folgt
            reg.SetValue("RolloutKey", "R-falsch");
            Assert.Null(await Still());
            // The refusal is logged with the server's code rollout_key_ungueltig.
            Assert.Contains($"Stille Kopplung mit {odoo.Adresse} abgelehnt: rollout_key_ungueltig", File.ReadAllText(Protokoll.Datei));

            // Stille Kopplung aus: null, ohne den Server zu fragen; nicht freigegebene Adresse: Fehler
            reg.SetValue("RolloutKey", "R-richtig");
            reg.SetValue("SilentEnroll", 0, RegistryValueKind.DWord);
            Assert.Null(await Still());
            reg.SetValue("SilentEnroll", 1, RegistryValueKind.DWord);
            reg.SetValue("AllowedBaseUrls", new[] { "https://anders.example" }, RegistryValueKind.MultiString);
            // An AllowedBaseUrls list without this address must raise ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(Still);
            // Only the first device exists, so none of the refused attempts created a device on
            // the server.
            Assert.Single((await odoo.Steuern("/steuerung/zustand"))!["geraete"]!.AsObject());
        }
        finally { foreach (var n in new[] { "RolloutKey", "SilentEnroll", "AllowedBaseUrls" }) reg.DeleteValue(n, false); }
    }

    [Fact]
    public async Task UpdateAngebotOhneHerstellerbelegWirdNurAngezeigt()
    {
        using var odoo = new StandIn(OdooSkript, "--rollout-key", "R");
        // Pairs through KopplungFirmaAsync with rollout key R to get a device for the update
        // query.
        var f = await new OdooKlient(Http, odoo.Adresse).KopplungFirmaAsync("PC", "1.0.0", "", "R", CancellationToken.None);
        var lizenz = new LizenzDienst(Http, LizenzDienst.PelvevelLizenzserver, new Pruefer(Schluesselliste.Produktion), new LizenzDatei(), "m", "1.0.0");
        var dienste = new List<Brueckendienst> { new(new Kopplung(odoo.Adresse, f.GeraetId, f.GeraetName, f.GeraetSecret), Http, lizenz, "1.0.0", "m") };
        // update.json in the script's data folder defines the offer; an empty signatur means no
        // Hersteller proof.
        void Angebot(string sha) => File.WriteAllText(Path.Combine(odoo.Daten, "update.json"), new JsonObject
        { ["version"] = "9.1.0", ["datei"] = "/hardware/v1/update/datei/hb.msi", ["sha256"] = sha, ["signatur"] = "" }.ToJsonString());

        Angebot(new string('A', 64));
        // The exit callback throws, so any attempt to end the program during a manual check would
        // fail the test.
        var update = new Aktualisierung(Http, () => dienste, () => throw new InvalidOperationException("kein Beenden"));
        var gefunden = new List<UpdateInfo>();
        update.Gefunden += gefunden.Add;
        await update.PruefenAsync(automatisch: false, CancellationToken.None);
        var info = Assert.Single(gefunden);
        Assert.Same(info, update.Verfuegbar);
        Assert.Equal("9.1.0", info.Version);
        Assert.False(info.Hersteller);
        // The uppercase checksum comes back in lowercase.
        Assert.Equal(new string('a', 64), info.Sha256);
        Assert.Equal(new Uri(odoo.Adresse + "/hardware/v1/update/datei/hb.msi"), info.Datei);
        // Dasselbe Angebot ein zweites Mal: kein neues Gefunden
        await update.PruefenAsync(automatisch: false, CancellationToken.None);
        Assert.Single(gefunden);

        // "g" is not a hex digit, so this offer must be refused.
        Angebot(new string('g', 64));
        // A new Aktualisierung, so the offer found earlier cannot mask the outcome.
        var zweite = new Aktualisierung(Http, () => dienste, () => { });
        zweite.Gefunden += gefunden.Add;
        await zweite.PruefenAsync(automatisch: false, CancellationToken.None);
        Assert.Null(zweite.Verfuegbar);
        Assert.Single(gefunden);
        // The refusal is logged with code antwort_ungueltig.
        Assert.Contains($"Update-Abfrage {odoo.Adresse}: antwort_ungueltig", File.ReadAllText(Protokoll.Datei));
    }

    private static string Anfrage(string methode, string pfad, int port, string origin, string body = "", string? host = null) =>
        $"{methode} {pfad} HTTP/1.1\r\nHost: {host ?? "127.0.0.1:" + port}\r\nOrigin: {origin}\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";

    /// <summary>Eine rohe Anfrage an den lokalen Helfer; die ganze Antwort bis zum Verbindungsende.</summary>
    private static async Task<string> Roh(int port, string anfrage)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        var s = tcp.GetStream();
        var b = Encoding.UTF8.GetBytes(anfrage);
        await s.WriteAsync(b, 0, b.Length);
        // Reads until the helper closes the connection, so this call only returns once the helper
        // closes after its answer.
        return await new StreamReader(s).ReadToEndAsync();
    }

    [Fact]
    public async Task LokalerHelferPrueftHostHerkunftUndCode()
    {
        using var odoo = new StandIn(OdooSkript);
        var browser = Environment.GetEnvironmentVariable("BROWSER");
        Environment.SetEnvironmentVariable("BROWSER", "true");  // die Seite bleibt ungeöffnet
        using var abbruch = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Starts browser pairing without awaiting it, so its helper listens while the test probes
        // it.
        var ablauf = Kopplungsablauf.KoppelnAsync(Http, odoo.Adresse, "1.0.0", _ => { }, abbruch.Token);
        try
        {
            var o = odoo.Adresse;
            int port = 0;
            // Polls ports 47810 to 47819 in up to 100 rounds, 100 ms apart, until one answers ping
            // with 200. Failed connections are ignored while the helper starts.
            for (var i = 0; i < 100 && port == 0; i++, await Task.Delay(100))
                for (var p = 47810; p <= 47819 && port == 0; p++)
                    try { if ((await Roh(p, Anfrage("GET", "/hb/v1/ping", p, o))).StartsWith("HTTP/1.1 200")) port = p; }
                    catch (Exception e) when (e is SocketException or IOException) { }
            Assert.NotEqual(0, port);
            Assert.EndsWith("{\"app\":\"hb\",\"proto\":1}", await Roh(port, Anfrage("GET", "/hb/v1/ping", port, o)));

            Assert.StartsWith("HTTP/1.1 403", await Roh(port, Anfrage("GET", "/hb/v1/ping", port, o, host: "localhost:" + port)));
            // An Origin other than the server address is refused, and the answer carries no CORS
            // headers.
            var fremd = await Roh(port, Anfrage("GET", "/hb/v1/ping", port, "http://127.0.0.1:1"));
            Assert.StartsWith("HTTP/1.1 403", fremd);
            Assert.DoesNotContain("Access-Control", fremd);
            // The preflight for koppeln returns 204, echoes the exact origin and allows private
            // network access.
            var vorab = await Roh(port, Anfrage("OPTIONS", "/hb/v1/koppeln", port, o));
            Assert.StartsWith("HTTP/1.1 204", vorab);
            Assert.Contains("Access-Control-Allow-Origin: " + o + "\r\n", vorab);
            Assert.Contains("Access-Control-Allow-Private-Network: true", vorab);

            // Nur falsche Codes zählen; ein zu großer Körper zählt als falscher Code, nach fünf ist der Port zu
            for (var i = 0; i < 4; i++)
                Assert.StartsWith("HTTP/1.1 403", await Roh(port, Anfrage("POST", "/hb/v1/koppeln", port, o, "{\"code\":\"FALSCH00\"}")));
            // The header announces 9000 bytes and none follow. The helper answers nothing and
            // closes, which counts as the fifth wrong code.
            Assert.Equal("", await Roh(port, Anfrage("POST", "/hb/v1/koppeln", port, o).Replace("Content-Length: 0", "Content-Length: 9000")));
            var zu = false;
            // Up to 20 tries, 100 ms apart, until the connection is refused with a
            // SocketException. An IOException is retried.
            for (var i = 0; i < 20 && !zu; i++, await Task.Delay(100))
                try { await Roh(port, Anfrage("GET", "/hb/v1/ping", port, o)); } catch (SocketException) { zu = true; } catch (IOException) { }
            Assert.True(zu);
            // Closing the port does not end the pairing flow.
            Assert.False(ablauf.IsCompleted);
        }
        finally
        {
            // Cancelling ends the pairing flow, and the awaited task must then end with
            // OperationCanceledException.
            abbruch.Cancel();
            Environment.SetEnvironmentVariable("BROWSER", browser);
        }
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ablauf);
    }
}
