/*
 * Client for the server's /hardware/v1 endpoints: pairing a device, polling for jobs, fetching
 * documents, and reporting status, results, files and device info. Public methods build a body and
 * go through JsonAsync or directly through SendenAsync. SendenAsync adds signature headers from
 * the stored Kopplung, enforces a deadline, and turns non-success answers into OdooFehler. A
 * successful pairing stores a new Kopplung, and every signed call needs one; otherwise SendenAsync
 * throws nicht_gekoppelt. UhrVersatz is shared state: a 'zeit' error carrying server_time sets it,
 * and Jetzt feeds the corrected time into every later signature.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelvevel.Bruecke.Kern.Anmeldung;

namespace Pelvevel.Bruecke.Kern.Odoo;

public sealed class OdooKlient
{
    // Normale Aufrufe scheitern nach 45 Sekunden, Uploads und Dokumente dürfen länger dauern.
    public static TimeSpan NormaleZeit { get; set; } = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan GrosseZeit = TimeSpan.FromMinutes(10);

    private readonly HttpClient _http;
    private readonly Func<long> _pcZeit;
    private readonly string _base;
    /// <summary>
    /// Null until a pairing succeeds or one is passed in. Signed requests cannot be sent without
    /// it.
    /// </summary>
    private Kopplung? _kopplung;

    /// <summary>
    /// Seconds added to the local clock. It is set only in SendenAsync, from a server time.
    /// </summary>
    public long UhrVersatz { get; private set; }

    // https im normalen Betrieb; http nur, wenn dies gesetzt ist.
    public static bool HttpErlaubt { get; set; }

    /// <summary>
    /// HttpErlaubt is read here once, so changing it later does not affect existing clients. pcZeit
    /// supplies the clock in Unix seconds.
    /// </summary>
    public OdooKlient(HttpClient http, string baseUrl, Kopplung? kopplung = null, Func<long>? pcZeit = null)
    {
        var basis = baseUrl.TrimEnd('/');
        if (!basis.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !(HttpErlaubt && basis.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("Nur https:// ist erlaubt.", nameof(baseUrl));
        _http = http; _base = basis; _kopplung = kopplung;
        _pcZeit = pcZeit ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    public long Jetzt => _pcZeit() + UhrVersatz;

    // ---------- Kopplung ----------

    public async Task<KopplungStart> KopplungStartenAsync(string geraet, string appVersion, string lokalToken, CancellationToken ct, string? maschinenId = null)
    {
        var body = new JsonObject { ["geraet"] = geraet, ["os"] = "windows", ["app_version"] = appVersion, ["lokal_token"] = lokalToken };
        // maschinen_id is sent only when exactly 32 characters long. Any other length is left out.
        if (maschinenId is { Length: 32 } mid) body["maschinen_id"] = mid;
        var r = await JsonAsync(HttpMethod.Post, "/hardware/v1/kopplung/start", body, false, ct);
        // expires_in defaults to 600 when absent.
        return new KopplungStart(r["code"]!.GetValue<string>(), r["poll_token"]!.GetValue<string>(), r["expires_in"]?.GetValue<int>() ?? 600);
    }

    public async Task<KopplungFertig?> KopplungStatusAsync(string pollToken, CancellationToken ct)
    {
        var r = await JsonAsync(HttpMethod.Post, "/hardware/v1/kopplung/status", new JsonObject { ["poll_token"] = pollToken }, false, ct);
        // Any state other than 'ok', including a missing one, returns null.
        if (r["state"]?.GetValue<string>() != "ok") return null;
        var f = new KopplungFertig(Text(r["geraet_id"]), Text(r["geraet_name"]) ?? "", r["geraet_secret"]!.GetValue<string>(), Text(r["base"]) ?? _base, null);
        // The stored Kopplung uses this client's own base, not the base from the answer, so later
        // signed calls still go to _base.
        _kopplung = new Kopplung(_base, f.GeraetId, f.GeraetName, f.GeraetSecret);
        return f;
    }

    // ---------- Kopplung über Rollout-Schlüssel ----------

    //   Antwort { geraet_id, geraet_name?, geraet_secret, base, lizenz_id? }
    public async Task<KopplungFertig> KopplungFirmaAsync(string geraet, string appVersion, string maschinenId, string rolloutKey, CancellationToken ct, string? benutzer = null)
    {
        var body = new JsonObject { ["geraet"] = geraet, ["os"] = "windows", ["app_version"] = appVersion, ["rollout_key"] = rolloutKey };
        if (maschinenId is { Length: 32 } mid) body["maschinen_id"] = mid;
        if (benutzer is { Length: 32 })        body["benutzer"] = benutzer;
        var r   = await JsonAsync(HttpMethod.Post, "/hardware/v1/kopplung/firma", body, false, ct);
        var gid = Text(r["geraet_id"]); var sec = Text(r["geraet_secret"]); var bas = Text(r["base"]);
        // Missing id, secret or base becomes a 502 antwort_unvollstaendig instead of a partial
        // pairing.
        if (string.IsNullOrEmpty(gid) || string.IsNullOrEmpty(sec) || string.IsNullOrEmpty(bas))
            throw new OdooFehler(HttpStatusCode.BadGateway, "antwort_unvollstaendig", null);
        // The device name falls back to the requested name.
        var f = new KopplungFertig(gid, Text(r["geraet_name"]) ?? geraet, sec, bas, Text(r["lizenz_id"]));
        _kopplung = new Kopplung(_base, f.GeraetId, f.GeraetName, f.GeraetSecret);
        return f;
    }

    /// <summary>
    /// Escaping the code keeps it from adding further query parameters.
    /// </summary>
    public string KoppelLink(string code) => _base + "/hardware/v1/koppeln?c=" + Uri.EscapeDataString(code);

    // ---------- Auftragsfluss ----------

    public async Task<WartenAntwort> WartenAsync(string faehigkeitenStand, CancellationToken ct)
    {
        var body = new JsonObject { ["faehigkeiten_stand"] = faehigkeitenStand };
        var r    = await JsonAsync(HttpMethod.Post, "/hardware/v1/warten", body, true, ct);
        Auftrag? auftrag = null;
        if (r["auftrag"] is JsonObject a)
            auftrag = new Auftrag(
                Text(a["job_id"])!, Text(a["aktion"])!, Text(a["formular"])!, Text(a["drucker"]),
                a["duplex"] switch { { } n when n.GetValueKind() == JsonValueKind.True => true, { } m when m.GetValueKind() == JsonValueKind.False => false, _ => null },
                a["kopien"]?.GetValue<int>() ?? 1, Text(a["scanner"]), Text(a["farbe"]), Text(a["dateiname"]), Text(a["ziel"])!,
                a["exp"]?.GetValue<long>() ?? 0, ScanQuelle(a));
        var abgebrochen = (r["abgebrochen"] as JsonArray)?.Select(x => x!.GetValue<string>()).ToList() ?? [];
        var lizenz      = r["lizenz"] as JsonObject;
        // The wait defaults to 3 seconds and is clamped to 0..60, so a server value of 300 becomes
        // 60.
        var wartezeit   = Math.Clamp(r["naechster_aufruf_in"]?.GetValue<int>() ?? 3, 0, 60);
        return new WartenAntwort(auftrag, wartezeit, r["geraete_info_anfordern"]?.GetValue<bool>() ?? false, abgebrochen, Text(lizenz?["status"]), Text(lizenz?["gueltig_bis"]));
    }

    private static string? ScanQuelle(JsonObject a)
    {
        // The top-level quelle wins over optionen.quelle. Any value besides einzug or flachbett,
        // such as 'adf', becomes null.
        var quelle = Text(a["quelle"]) ?? Text((a["optionen"] as JsonObject)?["quelle"]);
        return quelle is "einzug" or "flachbett" ? quelle : null;
    }

    public async Task<string?> LizenzNachweisAsync(CancellationToken ct)
    {
        var r = await JsonAsync(HttpMethod.Post, "/hardware/v1/lizenz-nachweis", new JsonObject(), true, ct);
        // nachweis is preferred, and token is used when it is absent.
        return Text(r["nachweis"]) ?? Text(r["token"]);
    }

    public async Task<UpdateAntwort> UpdateAsync(CancellationToken ct)
    {
        // The query string is part of pfad and therefore part of what is signed.
        using var antwort = await SendenAsync(HttpMethod.Get, "/hardware/v1/update?os=windows", null, null, ct, signieren: true, frist: null, wiederholen: true);
        // A body that is not a JSON object becomes a 502 antwort_ungueltig.
        var r = (JsonNode.Parse(await antwort.Content.ReadAsStringAsync(ct)) as JsonObject)
            ?? throw new OdooFehler(HttpStatusCode.BadGateway, "antwort_ungueltig", null);
        return new(Text(r["version"]), Text(r["datei"]), Text(r["sha256"]), Text(r["signatur"]), Text(r["versionsdatei"]), Text(r["versionsdatei_sig"]));
    }

    public string Base => _base;

    public async Task<string?> GeraeteInfoAsync(JsonObject info, CancellationToken ct)
    {
        var r = await JsonAsync(HttpMethod.Post, "/hardware/v1/geraete-info", info, true, ct);
        return Text(r["faehigkeiten_stand"]);
    }

    public async Task<byte[]> DokumentAsync(Auftrag a, CancellationToken ct)
    {
        // Downloads get the 10-minute limit and one retry after a connection error.
        using var antwort = await SendenAsync(HttpMethod.Get, ZielPfad(a, "/dokument"), null, null, ct, signieren: true, frist: GrosseZeit, wiederholen: true);
        return await antwort.Content.ReadAsByteArrayAsync(ct);
    }

    public Task StatusAsync(Auftrag a, string state, CancellationToken ct) =>
        JsonAsync(HttpMethod.Post, ZielPfad(a, "/status"), new JsonObject { ["state"] = state }, true, ct);

    public Task ErgebnisAsync(Auftrag a, string state, string? code, string? detail, int? seiten, bool gespeichert, CancellationToken ct)
    {
        var body = new JsonObject { ["state"] = state, ["gespeichert"] = gespeichert };
        if (code is not null) body["code"] = code;
        if (detail is not null) body["detail"] = detail;
        if (seiten is not null) body["seiten"] = seiten;
        return JsonAsync(HttpMethod.Post, ZielPfad(a, "/ergebnis"), body, true, ct);
    }

    public async Task DateiAsync(Auftrag a, byte[] daten, string dateiname, string mime, CancellationToken ct)
    {
        var grenze = "----hb" + Hb1.NeueNonce();
        // Quotes are stripped from the file name so it cannot end the quoted filename parameter
        // early.
        var kopf = Encoding.UTF8.GetBytes($"--{grenze}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{dateiname.Replace("\"", "")}\"\r\nContent-Type: {mime}\r\n\r\n");
        var fuss = Encoding.UTF8.GetBytes($"\r\n--{grenze}--\r\n");
        // The whole multipart body is built as one array, so the bytes passed to signing are
        // exactly the bytes sent.
        var teile = new byte[kopf.Length + daten.Length + fuss.Length];
        kopf.CopyTo(teile, 0); daten.CopyTo(teile, kopf.Length); fuss.CopyTo(teile, kopf.Length + daten.Length);
        // The deadline grows one second per 64 KiB, clamped to 120..1800 seconds. A 10 MiB upload
        // (10,485,760 / 65,536) gets 160 seconds, and a 1 MiB upload gets the minimum 120.
        var frist = TimeSpan.FromSeconds(Math.Clamp(teile.Length / 65536, 120, 1800));
        // Nicht wiederholen: ein Upload ist nicht idempotent.
        using var _ = await SendenAsync(HttpMethod.Post, ZielPfad(a, "/datei"), teile, "multipart/form-data; boundary=" + grenze, ct,
            frist: frist, wiederholen: false);
    }

    public Task TrennenAsync(CancellationToken ct) =>
        JsonAsync(HttpMethod.Post, "/hardware/v1/trennen", new JsonObject(), true, ct);

    private string ZielPfad(Auftrag a, string anhang)
    {
        // Das Ziel muss zum gekoppelten Server gehören; sonst ginge eine signierte Anfrage an einen fremden Host.
        var ziel = new Uri(a.Ziel);
        var basis = new Uri(_base);
        if (!string.Equals(ziel.Scheme, basis.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(ziel.Authority, basis.Authority, StringComparison.OrdinalIgnoreCase))
            throw new OdooFehler(HttpStatusCode.BadRequest, "intern", "Ziel gehört nicht zum gekoppelten Server");
        // Only the path of Ziel is kept. Its query is dropped, and the request goes to _base plus
        // this path.
        return ziel.AbsolutePath.TrimEnd('/') + anhang;
    }

    // ---------- JSON und Versand ----------

    private async Task<JsonObject> JsonAsync(HttpMethod methode, string pfad, JsonObject body, bool signieren, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        using var antwort = await SendenAsync(methode, pfad, bytes, "application/json", ct, signieren);
        var text = await antwort.Content.ReadAsStringAsync(ct);
        // An empty or non-object answer yields an empty object, so callers read missing fields as
        // null.
        return (!string.IsNullOrWhiteSpace(text) ? JsonNode.Parse(text) as JsonObject : null) ?? new JsonObject();
    }

    private async Task<HttpResponseMessage> SendenAsync(HttpMethod methode, string pfad, byte[]? body, string? typ, CancellationToken ct,
        bool signieren = true, TimeSpan? frist = null, bool wiederholen = true)
    {
        // There are at most two attempts. continue happens only on the first attempt, after a
        // connection error or a clock correction.
        for (var versuch = 0; ; versuch++)
        {
            // The request is rebuilt on each attempt because an HttpRequestMessage cannot be sent
            // twice. This also recomputes the signature with the corrected Jetzt.
            using var req = new HttpRequestMessage(methode, _base + pfad);
            if (body is not null) { req.Content = new ByteArrayContent(body); req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(typ!); }
            if (signieren)
            {
                var k = _kopplung ?? throw new OdooFehler(HttpStatusCode.Unauthorized, "nicht_gekoppelt", null);
                // Signing covers the method, pfad including its query, and the exact body bytes,
                // or an empty array when there is no body.
                var (header, zeit, nonce) = Hb1.Kopfzeilen(k.GeraetId, k.GeraetSecret, Jetzt, methode.Method, pfad, body ?? []);
                req.Headers.TryAddWithoutValidation("Authorization", header);
                req.Headers.Add("X-HB-Time", zeit);
                req.Headers.Add("X-HB-Nonce", nonce);
            }
            using var grenze = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels on the caller's token or at the deadline. With
            // ResponseContentRead, the deadline also covers reading the whole answer.
            grenze.CancelAfter(frist ?? NormaleZeit);
            HttpResponseMessage antwort;
            try { antwort = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, grenze.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A cancellation the caller did not request can only be the deadline, so it
                // becomes a 408 naming the method and the path without its query.
                throw new OdooFehler(HttpStatusCode.RequestTimeout, "zeitueberschreitung", methode + " " + pfad.Split('?')[0]);
            }
            catch (HttpRequestException) when (wiederholen && versuch == 0 && !ct.IsCancellationRequested)
            {
                // Eine Verbindung, die der Server inzwischen geschlossen hat, muss nicht zur Fehlermeldung werden.
                continue;
            }
            if (antwort.IsSuccessStatusCode) return antwort;
            var text = await antwort.Content.ReadAsStringAsync(ct);
            antwort.Dispose();
            var code = "intern"; string? detail = null; long? serverZeit = null;
            try
            {
                // A non-JSON error body leaves code 'intern' and detail null. message is used when
                // detail is missing.
                if (JsonNode.Parse(text) is JsonObject o)
                {
                    code = Text(o["code"]) ?? code; detail = Text(o["detail"]) ?? Text(o["message"]);
                    serverZeit = o["server_time"]?.GetValue<long>();
                }
            }
            catch (JsonException) { }
            // The offset is server time minus local time: server 1000 and PC 940 give UhrVersatz
            // 60. The request is then re-signed once, and a second 'zeit' error is thrown.
            if (code == "zeit" && serverZeit is not null && versuch == 0) { UhrVersatz = serverZeit.Value - _pcZeit(); continue; }
            throw new OdooFehler(antwort.StatusCode, code, detail);
        }
    }

    /// <summary>
    /// Numbers come back as their JSON text, so an id of 42 becomes "42". Booleans, objects, arrays
    /// and null give null.
    /// </summary>
    private static string? Text(JsonNode? n) => n?.GetValueKind() switch
    {
        JsonValueKind.String => n.GetValue<string>(),
        JsonValueKind.Number => n.ToJsonString(),
        _                    => null,
    };
}
