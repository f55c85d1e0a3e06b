using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Pelvevel.Bruecke.Kern.Ablage;
using Pelvevel.Bruecke.Kern.Lizenz;
using Pelvevel.Bruecke.Kern.Odoo;
using Pelvevel.Bruecke.Windows;
using UglyToad.PdfPig;
using Xunit;

namespace Pelvevel.Bruecke.Tests;

/// <summary>Aufträge durch den Brückendienst: Odoo-Stand-in, CUPS (cups-pdf) und Scanner-Stand-in.</summary>
public sealed class AuftragTests : IDisposable
{
    private const string Gedruckt = "/var/spool/pelvevel-druck";
    private static readonly HttpClient Http = new();
    private readonly StandIn _odoo = new(Path.Combine("odoo", "odoo_stub.py"), "--rollout-key", "R");
    private readonly StandIn _lizenzserver = new(Path.Combine("lizenzserver", "lizenz_stub.py"));
    private readonly string _ablage = Path.Combine(Path.GetTempPath(), "hbablage-" + Guid.NewGuid().ToString("N")[..8]);
    private readonly string _quelle = Path.Combine(Path.GetTempPath(), "hbquelle-" + Guid.NewGuid().ToString("N")[..8]);
    private Brueckendienst? _dienst;

    public AuftragTests()
    {
        OdooKlient.HttpErlaubt = true;
        LizenzDienst.HttpErlaubt = true;
        Directory.CreateDirectory(_quelle);
        Environment.SetEnvironmentVariable("PELVEVEL_SCAN_QUELLE", _quelle);
    }

    public void Dispose()
    {
        _dienst?.Beenden();
        Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Pelvevel\HardwareBridge", false);
        _odoo.Dispose(); _lizenzserver.Dispose();
    }

    private static void Setzen(string unter, string name, object wert) => Konfiguration.Setzen(name, wert, unter);

    /// <summary>Der Lizenzdienst der Tests, am Lizenzserver-Stand-in.</summary>
    private LizenzDienst Lizenzdienst() => new(Http, new Uri(_lizenzserver.Adresse), new Pruefer([], testErlaubt: true), new LizenzDatei(), "m", "1.0.0");

    /// <summary>Koppelt mit dem Stand-in und startet den Dienst, wie TrayKontext.DienstStarten.</summary>
    private async Task<Brueckendienst> Starten()
    {
        var f = await new OdooKlient(Http, _odoo.Adresse).KopplungFirmaAsync("PC", "1.0.0", "", "R", CancellationToken.None);
        var k = new Kopplung(_odoo.Adresse, f.GeraetId, f.GeraetName, f.GeraetSecret);
        _dienst = new Brueckendienst(k, Http, Lizenzdienst(), "1.0.0", new string('a', 32));
        _dienst.Starten();
        return _dienst;
    }

    private async Task<string> Auftrag(JsonObject auftrag) =>
        (await _odoo.Steuern("/steuerung/auftrag", auftrag))!["job_id"]!.ToString();

    /// <summary>Wartet, bis der Stand-in ein Ergebnis zu diesem Auftrag hat.</summary>
    private async Task<JsonNode> Ergebnis(string jobId)
    {
        for (var i = 0; i < 120; i++)
        {
            var z = await _odoo.Steuern("/steuerung/zustand");
            if (z!["ergebnisse"]!.AsArray().LastOrDefault(e => e!["job_id"]!.ToString() == jobId) is { } e) return e;
            await Task.Delay(250);
        }
        throw new TimeoutException("kein Ergebnis für " + jobId);
    }

    private static async Task<string> NeuGedruckt(HashSet<string> vorher)
    {
        for (var i = 0; i < 40; i++)
        {
            // cups-pdf schreibt die Datei nach und nach: fertig ist sie mit %%EOF am Ende
            if (Directory.GetFiles(Gedruckt, "*.pdf").FirstOrDefault(f => !vorher.Contains(f)) is { } neu
                && System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(neu)).TrimEnd().EndsWith("%%EOF")) return neu;
            await Task.Delay(250);
        }
        throw new TimeoutException("nichts gedruckt");
    }

    private static byte[] ZweiSeiten() => JpegPdf.Erzeugen([KernTests.Jpeg(850, 1100), KernTests.Jpeg(850, 1100)], 100);

    private static string Dokument(byte[] inhalt)
    {
        var datei = Path.GetTempFileName();
        File.WriteAllBytes(datei, inhalt);
        return datei;
    }

    [Fact]
    public async Task DruckauftragWirdGedrucktUndGemeldet()
    {
        var vorher = Directory.GetFiles(Gedruckt).ToHashSet();
        await Starten();
        var job = await Auftrag(new() { ["aktion"] = "drucken", ["formular"] = "rechnung", ["duplex"] = true, ["kopien"] = 1, ["dokument_pfad"] = Dokument(ZweiSeiten()) });
        var e = await Ergebnis(job);
        Assert.Equal("done", e["state"]!.ToString());
        Assert.Equal(2, e["seiten"]!.GetValue<int>());
        using var pdf = PdfDocument.Open(await NeuGedruckt(vorher));
        Assert.Equal(2, pdf.NumberOfPages);
        // Geräte gleich beim Start gemeldet (im Hintergrund, daher kurz warten)
        for (var i = 0; i < 40 && (await _odoo.Steuern("/steuerung/zustand"))!["geraete_info"]!.AsObject().Count == 0; i++) await Task.Delay(250);
        Assert.NotEmpty((await _odoo.Steuern("/steuerung/zustand"))!["geraete_info"]!.AsObject());
    }

    [Fact]
    public async Task ScanauftragWirdHochgeladenUndLokalAbgelegt()
    {
        File.WriteAllBytes(Path.Combine(_quelle, "1.jpg"), KernTests.Jpeg(850, 1100));
        File.WriteAllBytes(Path.Combine(_quelle, "2.jpg"), KernTests.Jpeg(850, 1100));
        Setzen("Scan", "Copy", true);
        Setzen("Scan", "SinglePages", true);
        Setzen("Scan", "Folder", _ablage);
        await Starten();
        var job = await Auftrag(new() { ["aktion"] = "scannen", ["formular"] = "lieferschein", ["farbe"] = "farbe", ["duplex"] = true, ["dateiname"] = "LS-1" });
        var e = await Ergebnis(job);
        Assert.Equal("done", e["state"]!.ToString());
        Assert.Equal(2, e["seiten"]!.GetValue<int>());
        Assert.True(e["gespeichert"]!.GetValue<bool>());
        var upload = (await _odoo.Steuern("/steuerung/zustand"))!["uploads"]!.AsArray().Single(u => u!["job_id"]!.ToString() == job)!;
        using (var pdf = PdfDocument.Open(File.ReadAllBytes(upload["datei"]!.ToString())))
            Assert.Equal(2, pdf.NumberOfPages);
        Assert.Equal(["LS-1.pdf", "LS-1_1.jpg", "LS-1_2.jpg"], Directory.GetFiles(_ablage).Select(Path.GetFileName).OrderBy(x => x).ToArray());
        // Nur lokal: kein weiterer Upload; leerer Einzug: papier_fehlt
        Setzen("Scan", "OnlyLocal", true);
        var lokal = await Ergebnis(await Auftrag(new() { ["aktion"] = "scannen", ["formular"] = "scan", ["dateiname"] = "LS-2" }));
        Assert.Equal("done", lokal["state"]!.ToString());
        Assert.Single((await _odoo.Steuern("/steuerung/zustand"))!["uploads"]!.AsArray());
        Assert.True(File.Exists(Path.Combine(_ablage, "LS-2.pdf")));
        foreach (var bild in Directory.GetFiles(_quelle)) File.Delete(bild);
        var leer = await Ergebnis(await Auftrag(new() { ["aktion"] = "scannen", ["formular"] = "scan" }));
        Assert.Equal("papier_fehlt", leer["code"]!.ToString());
    }

    [Fact]
    public async Task TestseiteWirdGedruckt()
    {
        var vorher = Directory.GetFiles(Gedruckt).ToHashSet();
        var erg = await Drucken.AusfuehrenAsync(Pelvevel.Bruecke.Windows.Oberflaeche.Testseite.Pdf(), null!, null, 1, "Testseite", CancellationToken.None);
        Assert.Equal("PDF", erg.Drucker);
        using var pdf = PdfDocument.Open(await NeuGedruckt(vorher));
        Assert.Equal(1, pdf.NumberOfPages);
    }

    [Fact]
    public async Task DruckmodiRueckfallUndFehlercodes()
    {
        Setzen(@"Print\sonstiges", "Mode", "nur_speichern");
        Setzen(@"Print\sonstiges", "Folder", Path.Combine(_ablage, "sonstiges"));
        Setzen(@"Print\rechnung", "Mode", "drucken_und_speichern");
        Setzen(@"Print\rechnung", "Folder", Path.Combine(_ablage, "rechnung"));
        Setzen(@"Print\rechnung", "SubfolderByDate", true);
        var vorher = Directory.GetFiles(Gedruckt).ToHashSet();
        await Starten();
        var pdf = Dokument(ZweiSeiten());
        // Ein unbekanntes Formular gilt als „sonstiges“: nur speichern, nicht drucken
        var nurSpeichern = await Ergebnis(await Auftrag(new() { ["aktion"] = "drucken", ["formular"] = "mahnung", ["dateiname"] = "M-1", ["dokument_pfad"] = pdf }));
        Assert.True(nurSpeichern["gespeichert"]!.GetValue<bool>());
        Assert.True(File.Exists(Path.Combine(_ablage, "sonstiges", "M-1.pdf")));
        Assert.DoesNotContain(Directory.GetFiles(Gedruckt), f => !vorher.Contains(f));

        var beides = await Ergebnis(await Auftrag(new() { ["aktion"] = "drucken", ["formular"] = "rechnung", ["dateiname"] = "R-1", ["dokument_pfad"] = pdf }));
        Assert.Equal("done", beides["state"]!.ToString());
        Assert.True(beides["gespeichert"]!.GetValue<bool>());
        Assert.True(File.Exists(Path.Combine(_ablage, "rechnung", DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM"), "R-1.pdf")));
        await NeuGedruckt(vorher);

        var fehlt = await Ergebnis(await Auftrag(new() { ["aktion"] = "drucken", ["formular"] = "angebot", ["drucker"] = "Gibtsnicht", ["dokument_pfad"] = pdf }));
        Assert.Equal(("error", "drucker_fehlt"), (fehlt["state"]!.ToString(), fehlt["code"]!.ToString()));
        var keinPdf = await Ergebnis(await Auftrag(new() { ["aktion"] = "drucken", ["formular"] = "angebot", ["dokument_pfad"] = Dokument("kein pdf"u8.ToArray()) }));
        Assert.Equal("pdf_ungueltig", keinPdf["code"]!.ToString());
    }

    [Fact]
    public async Task AbgebrochenerAuftragLaeuftNicht()
    {
        // Ein Server, der einen Auftrag ausgibt und ihn zugleich als abgebrochen meldet
        var pfade = new List<string>();
        var handler = new Antworter((r, _) =>
        {
            lock (pfade) pfade.Add(r.RequestUri!.AbsolutePath);
            var antwort = r.RequestUri!.AbsolutePath.EndsWith("/warten")
                ? new JsonObject
                {
                    ["auftrag"] = new JsonObject { ["job_id"] = "9", ["aktion"] = "scannen", ["formular"] = "scan", ["ziel"] = "http://127.0.0.1:1/hardware/v1/auftrag/9" },
                    ["abgebrochen"] = new JsonArray("9"), ["naechster_aufruf_in"] = 1,
                }
                : new JsonObject();
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(antwort.ToJsonString()) };
        });
        var k = new Kopplung("http://127.0.0.1:1", "9", "PC", "geheim");
        _dienst = new Brueckendienst(k, new HttpClient(handler), Lizenzdienst(), "1.0.0", "m");
        _dienst.Starten();
        await Task.Delay(4000);
        lock (pfade)
        {
            Assert.Contains("/hardware/v1/warten", pfade);
            Assert.DoesNotContain(pfade, p => p.StartsWith("/hardware/v1/auftrag/"));
        }
    }

    [Fact]
    public async Task NieErreichterServerGiltNichtAlsKontakt()
    {
        // Jeder Aufruf scheitert: der Long-Poll kommt nie zurück, also gibt es keinen Kontakt zum Server
        var k = new Kopplung("http://127.0.0.1:1", "9", "PC", "geheim");
        _dienst = new Brueckendienst(k, new HttpClient(new Antworter((_, _) => throw new HttpRequestException("weg"))), Lizenzdienst(), "1.0.0", "m");
        _dienst.Starten();
        await Task.Delay(2000);
        Assert.NotNull(_dienst.Lizenz);
        Assert.Null(_dienst.Zustand.LetzteAktivitaet);
    }

    [Fact]
    public void ScanWirdStufenweiseVerkleinert()
    {
        var rauschen = new Random(1);
        string Bild(string name)
        {
            using var bild = new System.Drawing.Bitmap(1200, 1600);
            for (var x = 0; x < bild.Width; x += 2)
                for (var y = 0; y < bild.Height; y += 2)
                    bild.SetPixel(x, y, System.Drawing.Color.FromArgb(rauschen.Next(256), rauschen.Next(256), rauschen.Next(256)));
            var datei = Path.Combine(_quelle, name);
            bild.Save(datei, System.Drawing.Imaging.ImageFormat.Jpeg);
            return datei;
        }
        List<string> bilder = [Bild("a.jpg"), Bild("b.jpg")];
        var e = new Scannen.Ergebnis(Scannen.BildernZuPdf(bilder, 300), 2, bilder, 300);
        var erste = Scannen.Verkleinern(e, int.MaxValue);
        var kleiner = Scannen.Verkleinern(e, erste.Length - 1);
        Assert.True(kleiner.Length < erste.Length);
        var kleinste = Scannen.Verkleinern(e, 1);
        Assert.True(kleinste.Length < kleiner.Length);
        using var pdf = PdfDocument.Open(kleinste);
        Assert.Equal(2, pdf.NumberOfPages);
        // Die letzte Stufe hat 150 dpi: die Seite bleibt gleich groß, die Bilder werden halb so groß.
        Assert.Equal(1200 * 72 / 300.0, pdf.GetPage(1).Width, 0);
        Assert.Equal(600, pdf.GetPage(1).GetImages().Single().WidthInSamples);
    }
}
