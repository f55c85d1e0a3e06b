using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Pelvevel.Bruecke.Kern.Lizenz;

/// <summary>
/// Brücke ↔ Lizenzserver: Prüflauf, Offline-Fallback (spez §6.2, §6.5).
/// </summary>
public sealed class LizenzDienst
{
    public const string Produkt = "hardware-bridge";

    /// <summary>Der fest eingebaute Pelvevel-Lizenzserver — niemals aus Odoo-Daten (spez §6.1).</summary>
    public static readonly Uri PelvevelLizenzserver = new("https://www.pelvevel.eu");

    private readonly HttpClient _http;
    private readonly Uri _server;
    private readonly Pruefer _pruefer;
    private readonly ILizenzSpeicher _speicher;
    private readonly string _maschinenId;
    private readonly string _appVersion;
    private readonly Func<long> _monoton;
    private readonly Func<long> _pcZeit;
    private readonly object _sperre = new();

    private long? _anker;
    private long? _ankerMonoton;

    /// <summary>Nur für Testläufe: erlaubt HTTP zusammen mit dem Testvertrag des Prüfers.</summary>
    public static bool HttpErlaubt { get; set; }

    public LizenzDienst(HttpClient http, Uri lizenzServer, Pruefer pruefer, ILizenzSpeicher speicher,
        string maschinenId, string appVersion, Func<long>? monoton = null, Func<long>? pcZeit = null)
    {
        // https ist Pflicht (spez §6.1); HTTP nur unter dem Testvertrag.
        if (lizenzServer.Scheme != Uri.UriSchemeHttps && (!HttpErlaubt || !pruefer.TestErlaubt))
            throw new ArgumentException("Lizenzserver nur über https");
        _http = http;
        _server = lizenzServer;
        _pruefer = pruefer;
        _speicher = speicher;
        _maschinenId = maschinenId;
        _appVersion = appVersion;
        // TickCount64 is in milliseconds; dividing by 1000 gives seconds, so it can be added to
        // the Unix-second anchor.
        _monoton = monoton ?? (() => Environment.TickCount64 / 1000);
        _pcZeit = pcZeit ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// Liefert „jetzt“ nach spez §6.4: nie unter der vorigen Obergrenze (zuletzt_gesehen)
    /// — darunter wird sie geliefert —, die in Sprüngen von mindestens einer Minute
    /// fortgeschrieben wird.
    /// </summary>
    public long Jetzt(long? odooZeit = null)
    {
        lock (_sperre)
        {
            long zuletzt = _speicher.ZuletztGesehen;
            // With an anchor, time advances by the monotonic clock, so changing the PC clock has
            // no effect; without one, the later of PC time and the given Odoo time is used.
            long t = _anker is { } anker
                ? anker + (_monoton() - _ankerMonoton!.Value)
                : Math.Max(_pcZeit(), odooZeit ?? 0);
            // Never below the last seen time: a clock set back yields the stored value instead.
            t = Math.Max(t, zuletzt);
            // Stored only in steps of at least 60 seconds, e.g. last seen 1000 and t 1059 is
            // returned but not stored; t 1060 is stored.
            if (t >= zuletzt + 60)
                _speicher.ZuletztGesehen = t;
            return t;
        }
    }

    /// <summary>Store-Fassung: die Lizenzseite erhält den Parameter s=1.</summary>
    public static bool StoreFassung { get; set; }

    /// <summary>
    /// Der vom Lizenzserver übergebene Link, nach spez §6.1 nur benutzt wenn er auf
    /// den bekannten Lizenzserver zeigt (https, außer unter dem Testvertrag). Nur die
    /// erlaubten Parameter, jeder höchstens einmal, und nur der Pfad /lizenz.
    /// </summary>
    public string? LizenzseiteGeprueft(string? url)
    {
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var ziel))
            return null;
        bool httpsOderTest = ziel.Scheme == Uri.UriSchemeHttps
            || (HttpErlaubt && _pruefer.TestErlaubt && ziel.Scheme == Uri.UriSchemeHttp);
        // Host and port must match the configured server, so a link cannot lead to another host.
        if (!httpsOderTest
            || !string.Equals(ziel.IdnHost, _server.IdnHost, StringComparison.OrdinalIgnoreCase)
            || ziel.Port != _server.Port)
            return null;
        // Only the path /lizenz, with no user info and no fragment, is accepted.
        if (ziel.AbsolutePath != "/lizenz" || !string.IsNullOrEmpty(ziel.UserInfo) || ziel.Fragment.Length > 0)
            return null;

        // Die Zielseite nach spez §5.6.1 — was an ihr landet, schreibt die Brücke.
        var teile = new List<KeyValuePair<string, string>>();
        // Any unknown name, any repeated name or any value over 300 characters rejects the whole
        // link rather than being dropped.
        foreach (string teil in ziel.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = teil.Split('=', 2);
            string name = Uri.UnescapeDataString(kv[0]);
            // "+" is turned into a space before unescaping, as in form encoding; a name without
            // "=" gets an empty value.
            string wert = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            if (!ErlaubteParameter.Contains(name) || wert.Length > 300 || teile.Any(t => t.Key == name))
                return null;
            // Den Store-Parameter setzt die Brücke selbst — von außen wird er nicht übernommen.
            if (name == "s")
            {
                // An incoming s must be exactly "1" and is then dropped; whether s appears depends
                // only on StoreFassung.
                if (wert != "1") return null;
                continue;
            }
            teile.Add(new KeyValuePair<string, string>(name, wert));
        }
        // Nur die Store-Fassung setzt s=1; sonst bleibt es weg.
        if (StoreFassung)
            teile.Add(new KeyValuePair<string, string>("s", "1"));
        // The link is rebuilt from the configured server, so only checked, re-escaped parts of the
        // incoming link remain.
        return LizenzseiteBauen(teile);
    }

    private string LizenzseiteBauen(IEnumerable<KeyValuePair<string, string>> teile)
    {
        string abfrage = string.Join('&', teile.Select(t => t.Key + "=" + Uri.EscapeDataString(t.Value)));
        // UriBuilder replaces the path and query of the server address; values are escaped in
        // LizenzseiteBauen.
        return new UriBuilder(_server) { Path = "/lizenz", Query = abfrage }.Uri.AbsoluteUri;
    }

    // Die vier oberflächensteuernden Parameter aus spez §5.6.1 und der Store-Parameter.
    private static readonly HashSet<string> ErlaubteParameter = new(StringComparer.Ordinal)
        { "c", "p", "a", "l", "s" };

    public string Lizenzseite(string sprache)
    {
        var teile = new List<KeyValuePair<string, string>>
            { new("p", Produkt), new("l", sprache) };
        if (StoreFassung)
            teile.Add(new KeyValuePair<string, string>("s", "1"));
        return LizenzseiteBauen(teile);
    }

    /// <summary>
    /// Eine Prüfrunde beim Lizenzserver (spez §6.2): frische Nonce, die Antwort vom Prüfer
    /// bestätigt und abgelegt; eine Ablehnung mit Status, Meldung und Lizenzseite; ohne
    /// Lizenzserver die abgelegte Lizenz (<see cref="Offline"/>).
    /// </summary>
    public async Task<LizenzZustand> RundeAsync(string adresse, string geraetId, string? lizenzId, string? enrollToken,
        long odooJetzt, CancellationToken ct, string? nachweis = null)
    {
        JsonElement? gespeichert = null;
        try { if (_speicher.Lesen(adresse) is { } json) gespeichert = JsonDocument.Parse(json).RootElement; }
        catch (JsonException) { }
        var nonce = Anmeldung.Hb1.NeueNonce();
        var anfrage = new Dictionary<string, string?>
        {
            ["produkt"] = Produkt, ["adresse"] = adresse, ["geraet_id"] = geraetId, ["maschinen_id"] = _maschinenId,
            ["lizenz_id"] = lizenzId, ["enroll_token"] = enrollToken, ["nachweis"] = nachweis, ["nonce"] = nonce,
            ["app_version"] = _appVersion, ["os"] = "windows",
        };
        JsonElement antwort;
        bool erfolg;
        using (var frist = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            frist.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                using var r = await _http.PostAsJsonAsync(new Uri(_server, "/api/v1/lizenz/pruefen"), anfrage, frist.Token);
                erfolg = r.IsSuccessStatusCode;
                // 5xx: der Lizenzserver ist da, aber nicht bereit – wie nicht erreichbar
                if ((int)r.StatusCode >= 500)
                    return Offline(gespeichert, adresse, geraetId, odooJetzt, await r.Content.ReadAsStringAsync());
                antwort = JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;
            }
            catch (Exception e) when (e is HttpRequestException or JsonException
                || (e is OperationCanceledException && !ct.IsCancellationRequested))
            {
                return Offline(gespeichert, adresse, geraetId, odooJetzt, null);
            }
        }
        string? Feld(string name) => antwort.ValueKind == JsonValueKind.Object && antwort.TryGetProperty(name, out var w)
            && w.ValueKind == JsonValueKind.String ? w.GetString() : null;
        if (!erfolg || antwort.ValueKind != JsonValueKind.Object || !antwort.TryGetProperty("lizenz", out var lizenz))
            return new LizenzZustand(Feld("status") ?? "lizenz_fehlt", Feld("meldung"), null, true, LizenzseiteGeprueft(Feld("lizenzseite")));
        var pr = _pruefer.Pruefen(lizenz,
            new PruefKontext(Produkt, adresse, geraetId, _maschinenId, nonce, Jetzt(odooJetzt), _speicher.ZuletztGesehen));
        if (!pr.Ok)
            return new LizenzZustand(pr.Status, Feld("meldung"), pr.Claims, true, LizenzseiteGeprueft(Feld("lizenzseite")));
        _speicher.Schreiben(adresse, lizenz.GetRawText());
        // Ab jetzt zählt die Uhr vom Ausstellungszeitpunkt des Lizenzservers an monoton weiter.
        lock (_sperre) { _anker = AusgestelltOder(lizenz, _pcZeit()); _ankerMonoton = _monoton(); }
        return new LizenzZustand("ok", Feld("meldung"), pr.Claims, true);
    }

    /// <summary>
    /// Checks the stored licence without the server; the result always has Online false.
    /// </summary>
    private LizenzZustand Offline(JsonElement? gespeichert, string adresse, string geraetId, long? odooZeit, string? meldung)
    {
        // No stored licence means the state "lizenz_server_nicht_erreichbar" with no claims.
        if (gespeichert is null)
            return new LizenzZustand("lizenz_server_nicht_erreichbar", meldung, null, false);
        // Eine Lizenz ohne Geräte-ID wird ohne Geräteabgleich geprüft.
        string maschine = gespeichert.Value.TryGetProperty("claims", out var d)
            && d.TryGetProperty("geraet_id", out var g) && g.GetString() == "" ? "" : geraetId;
        var pr = _pruefer.Pruefen(gespeichert.Value,
            new PruefKontext(Produkt, adresse, maschine, _maschinenId, null, Jetzt(odooZeit), _speicher.ZuletztGesehen));
        // The message is kept only for a passing check.
        return new LizenzZustand(pr.Status, pr.Ok ? meldung : null, pr.Claims, false);
    }

    /// <summary>Liefert <c>claims.ausgestellt</c>, sonst den Vorgabewert.</summary>
    private static long AusgestelltOder(JsonElement lizenz, long sonst) =>
        lizenz.TryGetProperty("claims", out var c) && c.TryGetProperty("ausgestellt", out var a) && a.TryGetInt64(out var n) ? n : sonst;
}
