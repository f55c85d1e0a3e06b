using System.Diagnostics;
using Pelvevel.Bruecke.Kern.Odoo;
using Pelvevel.Bruecke.Kern.Update;

namespace Pelvevel.Bruecke.Windows;

internal sealed class Aktualisierung
{
    readonly HttpClient _http;
    readonly Func<IReadOnlyList<Brueckendienst>> _dienste;
    readonly Action _beenden;
    /// <summary>
    /// 1 while an install runs, 0 otherwise; changed only through Interlocked.
    /// </summary>
    int _laeuft;

    /// <summary>Zuletzt gefundenes Update-Angebot.</summary>
    public UpdateInfo? Verfuegbar { get; private set; }

    /// <summary>Feuert, sobald ein neues oder geändertes Update-Angebot gefunden ist.</summary>
    public event Action<UpdateInfo>? Gefunden;

    /// <summary>Arbeitsordner für Download, Helfer-Skript und Merker.</summary>
    public static string Ordner => Path.Combine(LizenzDatei.Ordner, "update");
    /// <summary>Merker: Ziel-Version, fürs einmalige "Aktualisiert"-Hinweisfenster nach dem Neustart.</summary>
    static string ZielDatei => Path.Combine(Ordner, "ziel.txt");

    /// <summary>Läuft die App aus einem Programme-Ordner (Installation für alle Benutzer)?</summary>
    public static bool JeComputer => Environment.ProcessPath is { } exe && new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
    }.Any(p => p.Length > 0 && exe.StartsWith(p.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));

    /// <summary>Automatische Installation nur, wenn eingeschaltet und nicht für alle Benutzer installiert.</summary>
    public static bool InstallationErlaubt =>
        Konfiguration.UpdateInstallieren.Inhalt && !JeComputer;

    /// <summary>Eine Version darf installiert werden, wenn sie in einer von ihrem Hersteller
    /// unterschriebenen Versionsdatei steht.</summary>
    public static bool Belegt(UpdateInfo info) => info.Hersteller;

    public Aktualisierung(HttpClient http, Func<IReadOnlyList<Brueckendienst>> dienste, Action beenden)
        { _http = http; _dienste = dienste; _beenden = beenden; }

    /// <summary>Merker: letzte fehlgeschlagene Ziel-Version (sonst Update-Endlosschleife).</summary>
    static string FehlschlagDatei => Path.Combine(Ordner, "fehlgeschlagen.txt");

    /// <summary>
    /// Waits 2 minutes after start, then checks once a day until cancelled.
    /// </summary>
    public void Starten(CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromMinutes(2), ct);
                while (!ct.IsCancellationRequested)
                {
                    await PruefenAsync(automatisch: true, ct);
                    await Task.Delay(TimeSpan.FromHours(24), ct);
                }
            }
            catch (OperationCanceledException) { }
        }, ct);
    }

    public async Task PruefenAsync(bool automatisch, CancellationToken ct)
    {
        // When update checking is switched off, nothing is queried and Verfuegbar stays unchanged.
        if (!Konfiguration.UpdatePruefung.Inhalt) return;
        var angebote = new List<UpdateInfo>();
        foreach (var d in _dienste())
            try
            {
                var info = UpdateDienst.Lesen(await d.Odoo.UpdateAsync(ct),
                    d.Kopplung.Base, TrayKontext.AppVersion, null);
                if (info != null) angebote.Add(info);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            { Protokoll.Info("Update-Abfrage " + d.Kopplung.Base + ": " + (ex is UpdateFehler u
                ? u.Code : (ex is OdooFehler o ? o.Code : ex.GetType().Name))); }
        // Belegte Angebote gehen vor (Hersteller-URL auf einem Dienst darf kein anderes Update maskieren),
        // sonst die höchste Version; Ties → deterministisch nach Reihenfolge der Dienste (stabile Anzeige).
        var angebot = angebote
            .OrderByDescending(a => a.Hersteller)
            .ThenByDescending(a => a.Version, Comparer<string>.Create(
                (x, y) => Versionen.Neuer(x, y) ? 1 : Versionen.Neuer(y, x) ? -1 : 0))
            .FirstOrDefault();
        if (angebot is null) return;
        // Gefunden fires only when version or manufacturer proof differs from the last offer, not
        // on every daily check.
        var neu = Verfuegbar?.Version != angebot.Version || Verfuegbar?.Hersteller != angebot.Hersteller;
        Verfuegbar = angebot;
        if (neu)
        {
            Protokoll.Info($"Update verfügbar: {angebot.Version} ({new Uri(angebot.Base).Host})" +
                (angebot.Hersteller ? ", Herstellerbeleg ok" : ", ohne Herstellerbeleg (nur Anzeige)"));
            Gefunden?.Invoke(angebot);
        }
        // A version recorded as failed is not installed automatically again, which would loop;
        // manual installation still works.
        var fehlgeschlagen = File.Exists(FehlschlagDatei)
                             && File.ReadAllText(FehlschlagDatei).Trim() == angebot.Version;
        if (automatisch && InstallationErlaubt && Belegt(angebot) && !fehlgeschlagen)
            await InstallierenAsync(ct);
    }

    public async Task InstallierenAsync(CancellationToken ct)
    {
        var info = Verfuegbar;
        if (info is null || !InstallationErlaubt) return;
        if (!Belegt(info)) { Protokoll.Fehler($"Update {info.Version}: kein Herstellerbeleg (signierte Versionsdatei fehlt), nicht installiert"); return; }
        // A second call while a download or install runs returns at once.
        if (Interlocked.Exchange(ref _laeuft, 1) == 1) return; // lädt schon
        var gesperrt = false;
        try
        {
            // Zeitplan nicht unterbrechen: bis zu ~10 Minuten auf einen laufenden Auftrag warten.
            for (var i = 0; i < 120 && _dienste().Any(x => x.Beschaeftigt); i++) await Task.Delay(5000, ct);
            Directory.CreateDirectory(Ordner);
            // Leftover installers from earlier attempts are removed; files still locked are
            // skipped.
            foreach (var alt in Directory.GetFiles(Ordner, "*.msi*")) try { File.Delete(alt); } catch (IOException) { }
            var dateiname = "OdooDruckUndScan-" +
                            new string(info.Version.Where(c => char.IsAsciiDigit(c) || c == '.').ToArray()) + ".msi";
            string msi;
            using (var frist = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The download gets its own 30-minute limit in addition to the caller's token.
                frist.CancelAfter(TimeSpan.FromMinutes(30));
                msi = await UpdateDienst.HerunterladenAsync(_http, info,
                    Path.Combine(Ordner, dateiname), frist.Token);
            }
            // Signature is checked after download and before anything is locked or stopped; a
            // rejected file is deleted.
            if (!Signatur.Zulaessig(msi, Environment.ProcessPath, out var grund))
            { Protokoll.Fehler($"Update {info.Version}: Signatur abgelehnt ({grund})"); File.Delete(msi); return; }
            // Set before locking so finally unlocks services if anything below throws or returns
            // early.
            gesperrt = true;
            foreach (var d in _dienste()) d.AnnahmeSperren(true);
            // Zwischen Vorabprüfung (oben) und Sperre kann ein Auftrag begonnen haben:
            // erneut bis zu ~10 Minuten warten, dann prüfen.
            for (var i = 0; i < 120 && _dienste().Any(x => x.Beschaeftigt); i++) await Task.Delay(5000, ct);
            // Still busy after the second wait: give up this round, finally reopens job intake.
            if (_dienste().Any(x => x.Beschaeftigt)) { Protokoll.Info($"Update {info.Version}: Auftrag läuft noch, später erneut"); return; }
            Protokoll.Info($"Update {info.Version}: SHA-256 ok, {(info.Hersteller ? "Herstellerbeleg ok" : "")}, {grund}; Installation startet");
            // Written before the app quits so NachNeustart can compare it with the running
            // version.
            File.WriteAllText(ZielDatei, info.Version); // nach dem Neustart bestätigen
            HelferStarten(msi);
            // Cleared so finally leaves intake locked, since the app is about to end.
            gesperrt = false; // Helfer übernimmt den Verkehr
            _beenden();
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        { Protokoll.Fehler($"Update {info.Version}: {(ex is UpdateFehler u ? u.Code + " " + u.Message : ex.Message)}"); }
        finally
        { if (gesperrt) foreach (var d in _dienste()) d.AnnahmeSperren(false); Interlocked.Exchange(ref _laeuft, 0); }
    }

    // msiexec verweigert, wenn die App noch läuft. Daher skriptgesteuert warten, dann updaten und neu starten.
    // Vorher die Einstellungen (HKCU) sichern und nach msiexec wiederherstellen.
    static void HelferStarten(string msi)
    {
        // Exits the process through an external script because the installer cannot replace the
        // running executable.
        var exe = Environment.ProcessPath!;
        var einstellungen = Path.Combine(Ordner, "einstellungen.reg");
        var log = Path.Combine(Ordner, "msiexec.log");
        // Pfade gehen über die Umgebung statt direkt ins Skript: %...% wird in einem Batchskript auch
        // innerhalb von Anführungszeichen ausgedehnt. Pfade mit Anführungszeichen, % oder ! werden abgelehnt.
        foreach (var p in new[] { exe, msi, einstellungen, log, Path.Combine(Ordner, "update.cmd") })
            if (p.Contains('"') || p.Contains('%') || p.Contains('!'))
                throw new UpdateFehler("pfad", "Pfad nicht verwendbar");
        var cmd = Path.Combine(Ordner, "update.cmd");
        // ping -n 4 waits about three seconds so the app has exited before msiexec starts.
        File.WriteAllText(cmd, string.Join("\r\n",
            "@echo off",
            "ping -n 4 127.0.0.1 >nul",
            "reg export \"HKCU\\SOFTWARE\\Pelvevel\\HardwareBridge\" \"%HB_SICHERUNG%\" /y >nul 2>&1",
            "msiexec /i \"%HB_MSI%\" /qn /norestart ALLUSERS=2 MSIINSTALLPERUSER=1 AUTOSTART=1 /l*v \"%HB_LOG%\"",
            "if exist \"%HB_SICHERUNG%\" reg import \"%HB_SICHERUNG%\" >nul 2>&1",
            "if exist \"%HB_SICHERUNG%\" del /q \"%HB_SICHERUNG%\"",
            "del /q \"%HB_MSI%\"",
            "start \"\" \"%HB_EXE%\"",
            ""), System.Text.Encoding.ASCII);
        // /d skips AutoRun commands; the doubled quotes keep cmd's quote stripping from breaking a
        // path with spaces.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/d /c \"\"{cmd}\"\"")
        {
            CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden,
            Environment = { ["HB_EXE"] = exe, ["HB_MSI"] = msi, ["HB_SICHERUNG"] = einstellungen,
                ["HB_LOG"] = log }
        });
    }

    /// <summary>Nach dem Neustart: Version bestätigen oder Fehlschlag merken.</summary>
    public static string? NachNeustart()
    {
        try
        {
            if (!File.Exists(ZielDatei)) return null;
            var ziel = File.ReadAllText(ZielDatei).Trim();
            // The marker is removed first so the notice or failure entry occurs only once per
            // update.
            File.Delete(ZielDatei);
            if (ziel == TrayKontext.AppVersion)
            { try { File.Delete(FehlschlagDatei); } catch (IOException) { } Protokoll.Info("Aktualisiert auf " + ziel);
              return Oberflaeche.Texte.T("Aktualisiert auf " + ziel, "Updated to " + ziel); }
            // A different running version means the install failed; recording it stops automatic
            // retries of that version.
            File.WriteAllText(FehlschlagDatei, ziel);
            Protokoll.Fehler($"Update auf {ziel} nicht installiert (läuft {TrayKontext.AppVersion}), siehe {Path.Combine(Ordner, "msiexec.log")}");
        }
        catch (IOException) { }
        return null;
    }
}
