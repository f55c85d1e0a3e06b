/*
 * Runs the background work of one coupling to an Odoo server: a licence check on its own schedule,
 * a long poll for jobs, and the print or scan jobs that poll returns, each with its result
 * reported back. Starten puts SchleifeAsync on the thread pool. Each round may start a device
 * report, runs LizenzRundeAsync once its due time is reached, and polls only after a licence state
 * exists. Jobs go through AuftragAsync to DruckAsync or ScanAsync and are reported via
 * FertigMeldenAsync, or via SicherMeldenAsync on failure. The loop writes fields such as
 * _lizenzZustand, _letzterErfolg, _takt and _fehler, which Zustand reads for the UI, and Beenden
 * cancels the token that all of this work shares.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Pelvevel.Bruecke.Kern;
using Pelvevel.Bruecke.Kern.Ablage;
using Pelvevel.Bruecke.Kern.Odoo;
using Pelvevel.Bruecke.Windows.Oberflaeche;

namespace Pelvevel.Bruecke.Windows;

/// Der Dienst einer (Web-)Kopplung: Job-Schleife gegen Odoo, Lizenz, Status.
public sealed class Brueckendienst
{
    private readonly OdooKlient _odoo;
    private readonly Kern.Lizenz.LizenzDienst _lizenz;
    /// <summary>
    /// Token source shared by the loop and its background device-report tasks; Beenden cancels it.
    /// </summary>
    private readonly CancellationTokenSource _ende = new();
    private readonly string _appVersion;
    private Kern.Lizenz.LizenzZustand? _lizenzZustand;
    /// <summary>
    /// Due time of the next licence round, on the clock of _lizenz.Jetzt() in seconds; starting at
    /// 0 makes the first loop round check at once.
    /// </summary>
    private long _naechstePruefung;
    /// <summary>
    /// Last gueltig_bis passed to LizenzGueltig, so the event fires only when that value changes.
    /// </summary>
    private long? _gemeldetesEnde;
    private readonly string _maschinenId;
    /// <summary>
    /// Set only while AuftragAsync runs; volatile because Beschaeftigt reads it from other threads.
    /// </summary>
    private volatile bool _auftragLaeuft;
    private volatile bool _wartenLaeuft;
    // Wartung: solange keine NEUEN Aufträge angenommen werden, laufende Arbeit zu Ende führen
    private volatile bool _annahmeGesperrt;
    /// <summary>
    /// Consecutive offline licence rounds; drives the back-off and is reset by any online round.
    /// </summary>
    private int _lizenzOfflineRunden;
    /// <summary>
    /// UTC time of the last returned poll; MinValue means no poll has returned yet.
    /// </summary>
    private DateTime _letzterErfolg = DateTime.MinValue;
    /// <summary>
    /// Clamped poll delay in seconds; the start value 3 gives a freshness window of max(15, 6) = 15
    /// s.
    /// </summary>
    private int _takt = 3;
    private DateTime _naechsterKontingentVersuch = DateTime.MinValue;
    /// <summary>
    /// Last server error code; Zustand shows it only while licensed but not fresh.
    /// </summary>
    private string _fehler = "";
    /// <summary>
    /// Running device-report task, checked so a second report does not start while one is in
    /// progress.
    /// </summary>
    private Task? _erkennung;
    /// <summary>
    /// 0 or 1, switched with Interlocked so Getrennt fires once per outage; a returned poll sets it
    /// back to 0.
    /// </summary>
    private int _getrenntGemeldet;
    private DateTime _getrenntSeit;
    // was gerade zurückgestellt ist (mit Zeitstempel)
    private readonly Dictionary<string, DateTime> _abgebrochen = new();
    /// <summary>
    /// Earliest UTC time for the next scheduled device report; MinValue triggers one on the next
    /// round.
    /// </summary>
    private DateTime _naechsteSuche = DateTime.MinValue;

    /// <summary>
    /// Hash of the last reported device info, or the value the server confirmed; empty until the
    /// first report, and sent with every poll.
    /// </summary>
    private string _faehigkeitenStand = "";
    /// <summary>
    /// 25 MiB, i.e. 26,214,400 bytes; larger scan PDFs are shrunk before use.
    /// </summary>
    private const int ScanGrenze = 25 * 1024 * 1024;

    public Kopplung Kopplung { get; }
    public event Action? Geaendert;
    public event Action<string>? Meldung;
    /// Meldung: eine Kopplung hat die Verbindung zum Server verloren.
    public event Action<Kopplung>? Getrennt;
    /// Meldung für die Oberfläche: aktuelles gemeldetes Ende der Signaturlizenz dieser Kopplung.
    public event Action<long>? LizenzGueltig;
    /// Fordert die Oberfläche auf, die Lizenzseite (Adresse, Status) zu öffnen.
    public event Action<string, string?>? LizenzseiteOeffnen;

    public Brueckendienst(Kopplung k, HttpClient http, Kern.Lizenz.LizenzDienst lizenz, string appVersion, string maschinenId)
    {
        Kopplung = k; _lizenz = lizenz; _appVersion = appVersion; _maschinenId = maschinenId;
        // The client gets the base address and the whole coupling.
        _odoo = new OdooKlient(http, k.Base, k);
    }

    public KopplungsZustand Zustand
    {
        get
        {
            // Freshness window is twice the poll delay but at least 15 s: with _takt 30 a poll
            // older than 60 s counts as disconnected.
            var frisch = TimeSpan.FromSeconds(Math.Max(15, 2 * _takt));
            var ok = _lizenzZustand?.Ok == true;
            var verbunden = ok && DateTime.UtcNow - _letzterErfolg <= frisch;
            // Text priority: licence problem first, then connected, then the last error code, then
            // a generic unreachable text.
            var text = !ok ? Texte.Fehlertext(_lizenzZustand?.Status ?? "lizenz_server_nicht_erreichbar")
                : verbunden ? Texte.T("verbunden", "connected")
                : _fehler.Length > 0 ? Texte.Fehlertext(_fehler)
                : Texte.T("Server nicht erreichbar", "Server unreachable");
            long? tage = null; DateTime? bis = null;
            // Remaining days and the last valid day both come from the gueltig_bis claim, and only
            // when claims exist.
            if (_lizenzZustand?.Claims is { } c) { var gueltigBis = c.GetProperty("gueltig_bis").GetInt64(); tage = Kern.Lizenz.Pruefer.TageRest(gueltigBis, _lizenz.Jetzt()); bis = Texte.LetzterTag(gueltigBis); }
            return new(Kopplung.Base, Kopplung.GeraetName, verbunden, text, _lizenzZustand?.Status,
                _lizenzZustand?.Art, tage, _letzterErfolg == DateTime.MinValue ? null : _letzterErfolg.ToLocalTime(), bis);
        }
    }

    public Kern.Lizenz.LizenzZustand? Lizenz => _lizenzZustand;
    public OdooKlient Odoo => _odoo;
    /// Läuft gerade ein Auftrag oder ein Warten auf den Server?
    public bool Beschaeftigt => _auftragLaeuft || _wartenLaeuft;

    /// Lizenz bei der nächsten Runde neu prüfen lassen.
    public void LizenzNeuPruefen() { _naechstePruefung = 0; _naechsterKontingentVersuch = DateTime.MinValue; }

    /// <summary>
    /// The returned task is not kept, so the loop ends only by cancellation or by its own break.
    /// </summary>
    public void Starten() => Task.Run(() => SchleifeAsync(_ende.Token));
    public void Beenden() => _ende.Cancel();
    /// Sperrt/gibt die Annahme NEUER Aufträge frei (Wartung).
    public void AnnahmeSperren(bool sperren) => _annahmeGesperrt = sperren;

    /// <summary>
    /// Raised when the server answers client_nicht_angemeldet; the loop then stops for good.
    /// </summary>
    public event Action<Kopplung>? AnmeldungAbgelehnt;

    /// <summary>
    /// Runs one licence check, stores the new state and sets _naechstePruefung from the outcome; it
    /// raises events for the UI along the way.
    /// </summary>
    private async Task LizenzRundeAsync(CancellationToken ct)
    {
        // Kontingent erschöpft: erneut erst in 6 Stunden
        if (_lizenzZustand?.Status == "kontingent_erschoepft" && DateTime.UtcNow < _naechsterKontingentVersuch) return;
        // Previous status, so a user message goes out only when the status changes.
        var vorher = _lizenzZustand?.Status;
        var token = Konfiguration.EnrollToken.Inhalt;
        // A configured licence ID wins; otherwise the one in the secret store is used.
        var lizenzId = NullWennLeer(Konfiguration.LizenzIdFuer(Kopplung.Base).Inhalt) ?? GeheimSpeicher.LizenzIdLesen(Kopplung.Base);
        // ohne Lizenz-ID den Lizenz-Nachweis beim Server holen
        string? nachweis = null;
        // The proof is fetched only without a licence ID; if it cannot be fetched, the failure is
        // logged and the round goes on with a null proof.
        if (lizenzId is null)
            try { nachweis = await _odoo.LizenzNachweisAsync(ct); }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            { Protokoll.Info($"Lizenz-Nachweis {Kopplung.Base}: nicht erhalten ({(e as OdooFehler)?.Code ?? e.GetType().Name})"); }

        _lizenzZustand = await _lizenz.RundeAsync(
            Kopplung.Base, Kopplung.GeraetId, lizenzId, NullWennLeer(token), _odoo.Jetzt, ct, nachweis);
        // gueltig_bis is read only when the state is Ok and has claims.
        if (_lizenzZustand.Ok && _lizenzZustand.Claims is { } c
            && c.GetProperty("gueltig_bis").GetInt64() is var gueltigBis && gueltigBis != _gemeldetesEnde)
        { _gemeldetesEnde = gueltigBis; LizenzGueltig?.Invoke(gueltigBis); }
        // The six-hour wait is checked at the top of the next call, and LizenzNeuPruefen clears
        // it.
        if (_lizenzZustand.Status == "kontingent_erschoepft") _naechsterKontingentVersuch = DateTime.UtcNow.AddHours(6);
        if (!_lizenzZustand.Online)
        {
            _lizenzOfflineRunden++;
            var wartung = _lizenzZustand.Meldung?.Contains("vorübergehend") == true;
            // Back-off by offline round: 1 → 300 s, 3 → 1200 s, 5 and later → 300 << 4 = 4800,
            // capped at 3600 s.
            var warten = Math.Min(3600, 300 << Math.Min(4, _lizenzOfflineRunden - 1));  // 5→10→20→40→60 min, gedeckelt
            // If the message contains the marker word checked above, the wait is at least 900 s.
            if (wartung) warten = Math.Max(warten, 900);  // Wartung: dem Server Zeit lassen
            _naechstePruefung = _lizenz.Jetzt() + warten;
        }
        else
        {
            _lizenzOfflineRunden = 0;
            // When online and Ok, the server's naechste_pruefung is used, but never less than 300
            // s from now; when online but not Ok, the wait is one hour.
            _naechstePruefung = _lizenzZustand.Ok ? Math.Max(_lizenzZustand.Claims!.Value.GetProperty("naechste_pruefung").GetInt64(), _lizenz.Jetzt() + 300) : _lizenz.Jetzt() + 3600;
        }

        Protokoll.Info($"Lizenz {Kopplung.Base}: {_lizenzZustand.Status}{(_lizenzZustand.Online ? "" : " (offline)")}");
        // The licence page is requested on every failed round that carries a URL, not only on
        // changes.
        if (!_lizenzZustand.Ok && _lizenzZustand.LizenzseiteUrl is { } seite) LizenzseiteOeffnen?.Invoke(seite, _lizenzZustand.Status);
        // Unreachable licence servers are left out here; Zustand already shows them as the status
        // text.
        if (!_lizenzZustand.Ok && _lizenzZustand.Status != vorher && _lizenzZustand.Status != "lizenz_server_nicht_erreichbar")
            Meldung?.Invoke($"{Kopplung.GeraetName}: {Texte.Fehlertext(_lizenzZustand.Status)}{(_lizenzZustand.Status == "kontingent_erschoepft" && _lizenzZustand.Meldung is { } m ? " – " + m : "")}");
        Geaendert?.Invoke();
    }

    private static string? NullWennLeer(string s) => s.Length == 0 ? null : s;

    /// <summary>
    /// Runs until cancelled or enrolment is rejected; an error in a round is logged and retried
    /// after 5 s instead of ending the loop.
    /// </summary>
    private async Task SchleifeAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Scheduled device report: at most hourly, not during maintenance, and not while
                // one is still running. It is forced while no hash has been reported yet.
                if (!_annahmeGesperrt && DateTime.UtcNow >= _naechsteSuche && (_erkennung is null || _erkennung.IsCompleted))
                {
                    // The next time is set before the task starts; a failed report moves it to one
                    // minute later instead.
                    _naechsteSuche = DateTime.UtcNow.AddHours(1);
                    _erkennung = Task.Run(async () =>
                    {
                        try { await GeraeteInfoSendenAsync(ct, _faehigkeitenStand.Length == 0); }
                        catch (Exception e) when (e is not OperationCanceledException)
                        {
                            Protokoll.Fehler($"geraete-info: {e.Message}");
                            _naechsteSuche = DateTime.UtcNow.AddMinutes(1);
                        }
                    });
                }
                if (_lizenz.Jetzt() >= _naechstePruefung) await LizenzRundeAsync(ct);
                // Without a licence state no poll happens. The wait lasts until the next check is
                // due, but at least 1 s.
                if (_lizenzZustand is null)
                {
                    var wartenLizenz = Math.Max(1, _naechstePruefung - _lizenz.Jetzt());
                    // WhenAny swallows the cancellation of Delay, so shutdown ends through the
                    // while condition and no exception is thrown.
                    _ = await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(wartenLizenz), ct));
                    continue;
                }

                // Long poll: returns when a job arrives or after the server's own waiting time.
                var gemeldet = _faehigkeitenStand;
                // Sends the reported hash so the server can tell whether it needs new device info.
                var warten = await _odoo.WartenAsync(gemeldet, ct);
                // A poll that returned counts as contact with the server for the freshness test in
                // Zustand.
                _letzterErfolg = DateTime.UtcNow;
                if (_getrenntGemeldet != 0)
                {
                    // Outage length measured from _getrenntSeit, e.g. 1 day 2 h 5 min prints as
                    // "1T 2h 5min".
                    var war = DateTime.UtcNow - _getrenntSeit;
                    Protokoll.Info($"Verbindung {Kopplung.Base} wiederhergestellt (getrennt seit {_getrenntSeit.ToLocalTime():HH:mm:ss}, {war.Days}T {war.Hours}h {war.Minutes}min)");
                    Interlocked.Exchange(ref _getrenntGemeldet, 0);
                    // Geräteinfo nach der Wiederverbindung erneut melden
                    _erkennung = GeraeteInfoImHintergrund(ct);
                }
                // The server's poll delay (0..60 s, clamped by OdooKlient) is kept between 2 and
                // 30 s for the freshness test; for example 45 becomes 30.
                _takt = Math.Clamp(warten.NaechsterAufrufIn, 2, 30);
                // Der Server will die Geräte neu gemeldet haben – außer, sie sind seit der Anfrage schon gemeldet.
                if (warten.GeraeteInfoAnfordern && _faehigkeitenStand == gemeldet && (_erkennung is null || _erkennung.IsCompleted))
                    _erkennung = GeraeteInfoImHintergrund(ct);

                // Zurückstellungen nach einer Stunde verwerfen
                foreach (var alt in _abgebrochen.Where(x => DateTime.UtcNow - x.Value > TimeSpan.FromHours(1)).Select(x => x.Key).ToList())
                    _abgebrochen.Remove(alt);
                // Vom Server abgebrochene Aufträge werden nicht mehr ausgeführt.
                foreach (var id in warten.Abgebrochen ?? [])
                    _abgebrochen[id] = DateTime.UtcNow;

                // Each poll handles at most one job.
                if (warten.Auftrag is { } auftrag)
                {
                    // Jobs set aside, for example ones cancelled on the server, are skipped until
                    // their one-hour entry expires.
                    if (_abgebrochen.TryGetValue(auftrag.JobId, out var seit)) Protokoll.Info($"Auftrag {auftrag.JobId}: zurückgestellt (abgebrochen {(seit.ToLocalTime()):HH:mm:ss}, nicht ausgeführt)");
                    else if (_annahmeGesperrt) { Protokoll.Info($"Auftrag {auftrag.JobId} bleibt beim Server (annahme gesperrt); wird zurückgestellt, bis die Abholung wieder öffnet"); _wartenLaeuft = false; }
                    else
                    {
                        // _auftragLaeuft stays true for the whole job and is cleared in finally
                        // even if the job throws.
                        _wartenLaeuft = false;
                        _auftragLaeuft = true;
                        try { await AuftragAsync(auftrag, ct); }
                        finally { _auftragLaeuft = false; }
                    }
                }
                // The server's delay applies after the job too, so a long job is followed by the
                // full wait.
                if (warten.NaechsterAufrufIn > 0) await Task.Delay(TimeSpan.FromSeconds(warten.NaechsterAufrufIn), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (OdooFehler e) when (e.Code == "client_nicht_angemeldet")
            {
                // The coupling is no longer enrolled; AnmeldungAbgelehnt lets the UI react, and
                // break ends this loop.
                Protokoll.Info($"Anmeldung {Kopplung.GeraetName} abgelehnt: {e.Message}");
                AnmeldungAbgelehnt?.Invoke(Kopplung);
                break;
            }
            catch (OdooFehler e)
            {
                // The 5 s pause comes before the error is recorded.
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
                // nicht_erreichbar is mapped to the disconnect code. Other codes are logged as
                // errors; a mapped one instead marks the outage once and raises Getrennt.
                _fehler = e.Code == "nicht_erreichbar" ? "server_nicht_erreichbar" : e.Code;
                if (_fehler == e.Code) Protokoll.Fehler($"{e.Code}: {e.Message}");
                else if (Interlocked.CompareExchange(ref _getrenntGemeldet, 1, 0) == 0) { var seit = DateTime.UtcNow; _getrenntSeit = _letzterErfolg == DateTime.MinValue ? seit - TimeSpan.FromSeconds(5) : _letzterErfolg; Protokoll.Info($"Verbindung {Kopplung.Base} getrennt ({e.Message}, Code={e.Code}, sichtbar seit {seit.ToLocalTime():HH:mm:ss})"); Getrennt?.Invoke(Kopplung); }
                // Raised for every server error, so the UI refreshes its status text.
                Geaendert?.Invoke();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Any other error is logged and the round is retried after 5 s.
                Protokoll.Fehler(e.Message);
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
        }
    }

    /// <summary>
    /// Dispatches by action: scannen scans, anything else prints. A failure is reported as error
    /// with a BrueckenFehler code or job_fehler.
    /// </summary>
    private async Task AuftragAsync(Auftrag a, CancellationToken ct)
    {
        try
        {
            Protokoll.Info($"Auftrag {a.JobId}: {Texte.Auftragsart(a.Aktion)} → Drucker „{a.Drucker}\u201c, Duplex {a.Duplex}, Kopien {a.Kopien}, Formular {a.Formular}"
                + (a.Aktion == "scannen" ? $", Scanner „{a.Scanner}\u201c/Quelle {a.Quelle ?? "-"}/Farbe {a.Farbe}" : ""));
            await (a.Aktion == "scannen" ? ScanAsync(a, ct) : DruckAsync(a, ct));
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Protokoll.Fehler($"job {a.JobId}: {e.Message}");
            // CancellationToken.None keeps the shutdown token from aborting this report.
            await SicherMeldenAsync(a, "error", e is BrueckenFehler b ? b.Code : "job_fehler", e.Message, null, false, CancellationToken.None);
        }
    }

    /// <summary>
    /// A null detail means done. Otherwise codes with the prefix ablage_, ordner_ or speicherort_
    /// send the part before the first colon (e.g. "ablage_x: text" → "ablage_x"), and every other
    /// detail sends "ausgabe".
    /// </summary>
    private async Task FertigMeldenAsync(Auftrag a, string? detail, int seiten, bool gespeichert, CancellationToken ct)
    {
        var ok = detail is null;
        await _odoo.ErgebnisAsync(a, ok ? "done" : "error",
            ok ? "" : detail!.StartsWith("ablage_") || detail.StartsWith("ordner_") || detail.StartsWith("speicherort_")
                ? detail.Split(':')[0]   // Server prüft ablage_*, ordner_*, speicherort_*
                : "ausgabe",              // jeder andere ausgebende Fehler, der den Auftrag fehlschlagen lässt
            ok ? "" : detail, seiten, gespeichert, ct);
        Protokoll.Info($"Auftrag {a.JobId}: {(ok ? "erledigt" : "fehler: " + detail)}");
    }

    private async Task DruckAsync(Auftrag a, CancellationToken ct)
    {
        // Unknown form types fall back to the settings of "sonstiges".
        var formular = Konfiguration.Formulartypen.Contains(a.Formular) ? a.Formular : "sonstiges";
        var modus = Konfiguration.DruckModus(formular).Inhalt;
        // A locally set printer overrides the job's printer when the job is printed.
        var lokalDrucker = Konfiguration.DruckDrucker(formular).Inhalt;

        var pdf = await _odoo.DokumentAsync(a, ct);
        // Pages are counted from the PDF before saving or printing.
        var seiten = await Drucken.SeitenAsync(pdf);
        string? detail = null;
        var gespeichert = false;
        // A save error is caught only in drucken_und_speichern: printing still runs and the job
        // reports error with that detail. In nur_speichern the error reaches AuftragAsync instead.
        if (modus is "drucken_und_speichern" or "nur_speichern")
        {
            try
            {
                Ablage.Speichern(pdf, Konfiguration.DruckOrdner(formular).Inhalt, Konfiguration.DruckUnterordner(formular).Inhalt,
                    a.Dateiname, formular, ".pdf");
                gespeichert = true;
            }
            catch (BrueckenFehler e) when (modus == "drucken_und_speichern")
            { detail = e.Code + ": " + e.Message; }
        }
        if (modus != "nur_speichern")
        {
            var ziel = lokalDrucker.Length > 0 ? lokalDrucker : a.Drucker;
            var erg = await Drucken.AusfuehrenAsync(pdf, ziel, a.Duplex, a.Kopien, a.Dateiname ?? $"Odoo {formular}", ct, null);
            Protokoll.Info($"Auftrag {a.JobId}: gedruckt auf „{erg.Drucker}“, {erg.Seiten} Seite(n), {a.Kopien} Kopie(n)");
        }

        // A saved detail turns the result into error even when the print succeeded.
        await FertigMeldenAsync(a, detail, seiten, gespeichert, ct);
    }

    private async Task ScanAsync(Auftrag a, CancellationToken ct)
    {
        // Scans at 300 dpi; a null duplex value counts as simplex.
        var scan = await Scannen.AusfuehrenAsync(a.Scanner, a.Duplex == true, a.Farbe, 300, ct, a.Quelle);
        // The try makes sure the single-page image files are cleaned up whether saving, upload or
        // reporting fails or not.
        try
        {
            // Über der Grenze wird Stufe für Stufe verkleinert.
            var pdf = scan.Pdf.Length > ScanGrenze ? Scannen.Verkleinern(scan, ScanGrenze) : scan.Pdf;
            var nurLokal = Konfiguration.ScanNurLokal.Inhalt;
            var name = Dateiname.Bereinigen(a.Dateiname, a.Formular, DateTime.Now);
            var gespeichert = false;
            // Saved locally when a copy is configured or when scans stay local only.
            if (Konfiguration.ScanKopie.Inhalt || nurLokal)
            {
                var ordner = Konfiguration.ScanOrdner.Inhalt;
                Ablage.Speichern(pdf, ordner, false, name, a.Formular, ".pdf");
                // Einzelseiten als JPEG daneben: name_1.jpg, name_2.jpg …
                if (Konfiguration.ScanEinzelseiten.Inhalt)
                    for (var i = 0; i < scan.Einzelbilder.Count; i++)
                        Ablage.Speichern(File.ReadAllBytes(scan.Einzelbilder[i]), ordner, false, $"{name}_{i + 1}", a.Formular, ".jpg");
                gespeichert = true;
            }
            // Upload to Odoo is skipped when scans stay local only.
            if (!nurLokal)
                await _odoo.DateiAsync(a, pdf, name + ".pdf", "application/pdf", ct);
            await FertigMeldenAsync(a, null, scan.Seiten, gespeichert, ct);
            Protokoll.Info($"Auftrag {a.JobId}: gescannt, {scan.Seiten} Seite(n){(nurLokal ? ", nur lokal" : "")}");
        }
        finally { Scannen.Aufraeumen(scan.Einzelbilder); }
    }

    /// <summary>
    /// Reports a result and swallows every failure other than cancellation, so an error while
    /// reporting cannot escape AuftragAsync's catch.
    /// </summary>
    private async Task SicherMeldenAsync(Auftrag a, string state, string code, string? detail, int? seiten, bool gespeichert, CancellationToken ct)
    {
        try { await _odoo.ErgebnisAsync(a, state, code, detail, seiten, gespeichert, ct); }
        catch (Exception e) when (e is not OperationCanceledException)
        { Protokoll.Fehler($"ergebnis {a.JobId}: {e.Message}"); }
    }

    /// <summary>
    /// Forced device report off the loop thread; failures are only logged and do not change
    /// _naechsteSuche.
    /// </summary>
    private Task GeraeteInfoImHintergrund(CancellationToken ct) => Task.Run(async () =>
    {
        try { await GeraeteInfoSendenAsync(ct, true); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Protokoll.Fehler($"geraete-info: {e.Message}");
        }
    });

    /// Geräte bei der nächsten Runde neu suchen und melden.
    public void GeraeteNeuSuchen() => _naechsteSuche = DateTime.MinValue;
    /// Drucker und Scanner dieses Rechners an den Server melden; ohne erzwingen nur bei geändertem Stand (Hash).
    private async Task GeraeteInfoSendenAsync(CancellationToken ct, bool erzwingen = true)
    {
        // Printer and scanner lists are built fresh on every call.
        var drucker = new JsonArray();
        foreach (var p in Drucken.Drucker())
            drucker.Add(new JsonObject { ["name"] = p.Name, ["standard"] = p.Standard, ["duplex"] = p.Duplex, ["farbe"] = p.Farbe });
        var scanner = new JsonArray();
        foreach (var s in await Scannen.GeraeteAsync())
            scanner.Add(new JsonObject { ["id"] = s.Id, ["name"] = s.Name, ["einzug"] = s.Einzug, ["duplex"] = s.Duplex, ["flachbett"] = s.Flachbett, ["erreichbar"] = s.Erreichbar });
        var info = new JsonObject
        {
            ["drucker"] = drucker,
            ["scanner"] = scanner,
            ["scan_nur_lokal"] = Konfiguration.ScanNurLokal.Inhalt,
            ["app_version"] = _appVersion,
            ["os"] = "windows",
            ["protokoll"] = new JsonArray { "2.2" },
            ["maschinen_id"] = _maschinenId,
        };
        // Lowercase hex SHA-256 of the serialized JSON; any change in devices, setting, version or
        // machine ID gives a new hash.
        var stand = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(info.ToJsonString()))).ToLowerInvariant();
        // Unchanged hash and no forcing: nothing is sent and _faehigkeitenStand stays as it is.
        if (!erzwingen && stand == _faehigkeitenStand) return;   // unveränderter Stand: nichts senden
        var bestaetigt = await _odoo.GeraeteInfoAsync(info, ct);
        // A non-empty value confirmed by the server replaces the local hash; the next poll reports
        // this value.
        _faehigkeitenStand = (bestaetigt is { Length: > 0 }) ? bestaetigt : stand;   // vom Server bestätigter Stand, sonst der eigene
        Protokoll.Info($"geraete-info {Kopplung.Base}: {drucker.Count} Drucker, {scanner.Count} Scanner");
    }
}

/// <summary>
/// Job error with a code; AuftragAsync sends Code as the result code, and DruckAsync puts it in
/// front of the detail.
/// </summary>
public sealed class BrueckenFehler(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
