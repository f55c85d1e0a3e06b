/*
 * Runs the tray application that owns all pairings: the constructor builds one shared HttpClient,
 * licence service and update checker, then turns each stored and permitted pairing into a
 * Brueckendienst kept in _dienste. Service and update events arrive on other threads, so their
 * handlers post work through the captured SynchronizationContext _ui before touching the icon,
 * menu or dialogs. A two-second timer and every service change call Aktualisieren, which redraws
 * the icon and tooltip from a locked snapshot of _dienste. Network changes, session unlock and
 * resume make each service search for devices again, and Beenden cancels _ende, stops the services
 * and ends the message loop.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Pelvevel.Bruecke.Kern.Lizenz;
using Pelvevel.Bruecke.Kern.Odoo;
using Pelvevel.Bruecke.Kern.Update;
using Pelvevel.Bruecke.Windows.Oberflaeche;
using Microsoft.Win32;

namespace Pelvevel.Bruecke.Windows;

/// <summary>
/// Derives from ApplicationContext, so the process lives as long as the message loop and not as
/// long as a form; ExitThread in Beenden ends it.
/// </summary>
internal sealed class TrayKontext : ApplicationContext
{
    public static readonly string AppVersion = typeof(TrayKontext).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    private readonly NotifyIcon _symbol = new();
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so Aktualisieren called from it needs no
    /// posting.
    /// </summary>
    private readonly System.Windows.Forms.Timer _takt = new() { Interval = 2000 };
    /// <summary>
    /// Shared between the UI thread and event handlers; every access locks the list itself, and
    /// readers iterate a copy from DiensteKopie.
    /// </summary>
    private readonly List<Brueckendienst> _dienste = [];
    private readonly HttpClient _http;
    private readonly LizenzDienst _lizenz;
    private readonly SynchronizationContext _ui;
    private readonly string _maschinenId;

    /// <summary>
    /// Null at start, so the first Aktualisieren always sets the icon, since null differs from both
    /// true and false.
    /// </summary>
    private bool? _letzterStatus;
    private readonly Aktualisierung _update;
    private readonly ToolStripMenuItem _updateEintrag = new() { Visible = false };
    /// <summary>
    /// Cancelled once in Beenden; its token is handed to update checks, pairing, unpairing, test
    /// print and test scan.
    /// </summary>
    private readonly CancellationTokenSource _ende = new();
    /// <summary>
    /// Set once the startup silent pairing has been tried, so KoppelnAsync does not repeat it.
    /// </summary>
    private bool _stillVersucht;
    /// <summary>
    /// MinValue lets the first rejected sign-in try a silent re-pairing at once; later tries wait
    /// 24 hours.
    /// </summary>
    private DateTime _letzteNeuKopplung = DateTime.MinValue;

    public TrayKontext(string[] args)
    {
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        var proxy = Konfiguration.Proxy.Inhalt;
        // An empty proxy setting means no explicit proxy. The infinite timeout leaves time limits
        // to the callers' cancellation tokens.
        _http = new HttpClient(new HttpClientHandler { Proxy = proxy.Length > 0 ? new System.Net.WebProxy(proxy) : null, UseProxy = true })
        { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("PelvevelHardwareBridge/" + AppVersion + " (Windows)");

        // Falls back to the machine name when the MachineGuid value is missing or not a string;
        // the result, with the fixed purpose "hardware-bridge", gives the id sent to licence and
        // pairing calls.
        var guid = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                   ?? Environment.MachineName;
        _maschinenId = MaschinenId.Berechnen("hardware-bridge", guid);
        var adresse = LizenzDienst.PelvevelLizenzserver;
        var pruefer = new Pruefer(Schluesselliste.Produktion);
        _lizenz = new LizenzDienst(_http, adresse, pruefer, new LizenzDatei(), _maschinenId, AppVersion);
        // The update checker gets a callback for a snapshot of the services and one that posts
        // Beenden to the UI thread.
        _update = new Aktualisierung(_http, () => DiensteKopie(), () => _ui.Post(_ => Beenden(), null));
        // Gefunden can fire off the UI thread, so revealing the hidden menu entry is posted.
        _update.Gefunden += info => _ui.Post(_ =>
        {
            _updateEintrag.Text = Texte.T("Update verfügbar: " + info.Version, "Update available: " + info.Version);
            _updateEintrag.Visible = true;
        }, null);

        // Menue also wires the Click of _updateEintrag, so it is called only here.
        _symbol.ContextMenuStrip = Menue();
        _symbol.DoubleClick += (_, _) => EinstellungenZeigen();
        _symbol.Icon = Symbol.Erzeugen(false);
        _symbol.Text = Texte.ProduktName;
        _symbol.Visible = true;
        _takt.Tick += (_, _) => Aktualisieren();
        _takt.Start();
        AutostartAbgleichen();
        // NetworkAddressChanged is raised on a pool thread; Netzwerkwechsel only reads a locked
        // snapshot, so it is not posted.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (_, _) => Netzwerkwechsel();
        SystemEvents.SessionSwitch += (_, e) => { if (e.Reason is SessionSwitchReason.SessionUnlock or SessionSwitchReason.ConsoleConnect) Netzwerkwechsel(); };
        SystemEvents.PowerModeChanged += (_, e) => { if (e.Mode == PowerModes.Resume) Netzwerkwechsel(); };

        // A stored pairing is skipped and logged when its base address cannot be normalised or the
        // organisation's allowed list rejects it.
        foreach (var kp in GeheimSpeicher.Alle())
        {
            var geprueft = Adresse.Normalisieren(kp.Base, OdooKlient.HttpErlaubt);
            if (geprueft == null || !Konfiguration.AdresseErlaubt(geprueft))
            {
                Protokoll.Fehler($"Kopplung {kp.Base}: Adresse von der Organisation nicht freigegeben (AllowedBaseUrls), nicht gestartet");
                continue;
            }
            DienstStarten(kp);
        }
        Protokoll.Info($"Start {AppVersion}, {_dienste.Count} Kopplung(en)");
        // Posted so the first pairing, which can open a modal dialog, runs once the message loop
        // is up and not inside the constructor.
        if (_dienste.Count == 0) _ui.Post(async _ => await ErstkopplungAsync(), null);
        // A non-null message after an update restart is shown as a balloon once the loop runs.
        var meldung = Aktualisierung.NachNeustart();
        if (meldung != null) _ui.Post(_ => _symbol.ShowBalloonTip(6000, Texte.ProduktName, meldung, ToolTipIcon.Info), null);
        _update.Starten(_ende.Token);
    }

    /// <summary>
    /// Null when no update is known; the flag is true only when policy allows installing and the
    /// release carries the vendor's signed file.
    /// </summary>
    public UpdateInfoAnzeige? Update
    {
        get
        {
            var info = _update.Verfuegbar;
            return info == null ? null : new UpdateInfoAnzeige(info.Version, Aktualisierung.InstallationErlaubt && Aktualisierung.Belegt(info));
        }
    }

    /// <summary>
    /// Copy taken under the lock, so callers can iterate while other threads add or remove
    /// services.
    /// </summary>
    private IReadOnlyList<Brueckendienst> DiensteKopie()
    {
        lock (_dienste) return _dienste.ToList();
    }

    /// <summary>
    /// Silent pairing is tried only with an organisation address, a non-empty rollout key and
    /// silent pairing enabled. Success starts the service and returns; a null result or a logged
    /// error falls through to the setup dialog, while cancellation returns without it. The dialog
    /// is marked automatic when an address was preset.
    /// </summary>
    private async Task ErstkopplungAsync()
    {
        var vorgabe = Konfiguration.VorgegebeneAdresse();
        if (vorgabe != null && Konfiguration.RolloutKey.Inhalt.Length > 0 && Konfiguration.StilleKopplung.Inhalt)
        {
            // Set before the attempt, so even a failed try keeps KoppelnAsync from trying silently
            // again.
            _stillVersucht = true;
            try
            {
                var k = await Kopplungsablauf.StillKoppelnAsync(_http, vorgabe.Inhalt, AppVersion, _maschinenId, _ => { }, _ende.Token);
                if (k != null)
                {
                    _symbol.ShowBalloonTip(6000, Texte.ProduktName, Texte.T("Als Firmenrechner gekoppelt mit " + new Uri(k.Base).Host, "Paired as company computer with " + new Uri(k.Base).Host), ToolTipIcon.Info);
                    DienstStarten(k);
                    return;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { Protokoll.Fehler("Stille Kopplung: " + ex.Message); }
            catch (OperationCanceledException) { return; }
        }
        EinrichtungZeigen(vorgabe != null);
    }

    /// <summary>
    /// Three cases end here: installing blocked by policy, release without signed file, or
    /// installation starts; each tells the user by balloon.
    /// </summary>
    private void UpdateKlick()
    {
        var info = _update.Verfuegbar;
        if (info == null) return;
        if (!Aktualisierung.InstallationErlaubt)
        {
            _symbol.ShowBalloonTip(8000, Texte.ProduktName, Aktualisierung.JeComputer
                ? Texte.T($"Version {info.Version} ist verfügbar. Die Installation je Computer aktualisiert Ihre IT über die Softwareverteilung.", $"Version {info.Version} is available. Your IT updates the per-machine installation via software distribution.")
                : Texte.T($"Version {info.Version} ist verfügbar. Die Installation ist von Ihrer Organisation gesperrt.", $"Version {info.Version} is available. Installation is blocked by your organisation."), ToolTipIcon.Info);
            return;
        }
        if (!Aktualisierung.Belegt(info))
        {
            _symbol.ShowBalloonTip(8000, Texte.ProduktName, Texte.T(
                $"Version {info.Version} ist verfügbar, aber ohne Herstellerbeleg von Pelvevel. Bitte Odoo-Modul aktualisieren oder das Installationspaket von pelvevel.eu verwenden.",
                $"Version {info.Version} is available but without Pelvevel's signed release file. Please update the Odoo module or use the installer from pelvevel.eu."), ToolTipIcon.Warning);
            return;
        }
        _symbol.ShowBalloonTip(5000, Texte.ProduktName, Texte.T($"Update {info.Version} wird geladen und installiert …", $"Downloading and installing update {info.Version} …"), ToolTipIcon.Info);
        // Runs with the shutdown token, so Beenden cancels a running download or install.
        _update.InstallierenAsync(_ende.Token);
    }

    public string MaschinenIdAnzeige => _maschinenId;
    public IReadOnlyList<Brueckendienst> Dienste => DiensteKopie();

    private ContextMenuStrip Menue()
    {
        var m = new ContextMenuStrip();
        _updateEintrag.Click += (_, _) => UpdateKlick();
        _updateEintrag.Font = new Font(m.Font, FontStyle.Bold);
        m.Items.Add(_updateEintrag);
        m.Items.Add(Texte.T("Einstellungen", "Settings"), null, (_, _) => EinstellungenZeigen()).Font = new Font(m.Font, FontStyle.Bold);
        m.Items.Add(Texte.T("Info", "About"), null, (_, _) => { using var info = new Oberflaeche.InfoDialog(this); info.ShowDialog(); });
        m.Items.Add(Texte.T("Lizenzseite öffnen", "Open licence page"), null, (_, _) => Oeffnen(LizenzseiteAllgemein));
        m.Items.Add(Texte.T("Lizenz jetzt prüfen", "Check licence now"), null, (_, _) =>
        {
            foreach (var d in DiensteKopie()) d.LizenzNeuPruefen();
        });
        m.Items.Add(Texte.T("Status/Kopplungen", "Status/Pairings"), null, (_, _) => EinstellungenZeigen());
        var letzte = new ToolStripMenuItem(Texte.T("Letzte Dateien / Ordner öffnen", "Recent files / open folder"));
        // The list is rebuilt on every opening from Ablage.Zuletzt, read under its lock; an empty
        // list gets a disabled placeholder.
        letzte.DropDownOpening += (_, _) =>
        {
            letzte.DropDownItems.Clear();
            lock (Ablage.Zuletzt)
                foreach (var p in Ablage.Zuletzt) letzte.DropDownItems.Add(Path.GetFileName(p), null, (_, _) => Oeffnen(p));
            if (letzte.DropDownItems.Count == 0) letzte.DropDownItems.Add(Texte.T("(noch keine)", "(none yet)")).Enabled = false;
            letzte.DropDownItems.Add(new ToolStripSeparator());
            letzte.DropDownItems.Add(Texte.T("Ablageordner öffnen", "Open storage folder"), null, (_, _) =>
            {
                // The storage folder is the directory of the configured print path for "rechnung",
                // created first so opening never points to a missing folder.
                var ordner = Path.GetDirectoryName(Konfiguration.DruckOrdner("rechnung").Inhalt)!;
                Directory.CreateDirectory(ordner);
                Oeffnen(ordner);
            });
        };
        // Gives the item a drop-down before its first opening, so DropDownOpening fires; the entry
        // is cleared there.
        letzte.DropDownItems.Add("…");
        m.Items.Add(letzte);
        var test = new ToolStripMenuItem(Texte.T("Test drucken / Testscan", "Test print / test scan"));
        // Async event handlers; both test methods catch their own exceptions and report them by
        // balloon.
        test.DropDownItems.Add(Texte.T("Testseite drucken", "Print test page"), null, async (_, _) => await TestdruckAsync());
        test.DropDownItems.Add(Texte.T("Testscan (in Ablageordner)", "Test scan (to storage folder)"), null, async (_, _) => await TestscanAsync());
        m.Items.Add(test);
        m.Items.Add(Texte.T("Protokolldatei öffnen", "Open log file"), null, (_, _) => { if (File.Exists(Protokoll.Datei)) Oeffnen(Protokoll.Datei); });
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add(Texte.T("Beenden", "Exit"), null, (_, _) => Beenden());
        return m;
    }

    /// <summary>
    /// Language code chosen from the UI language, "de" or "en".
    /// </summary>
    public string LizenzseiteAllgemein => _lizenz.Lizenzseite(Texte.Deutsch ? "de" : "en");

    /// <summary>
    /// Opens the licence page at most once per six hours for each pair of code and base address,
    /// and not while a Lizenzhinweis window is open. Times live in a file of key, tab, ISO
    /// timestamp lines. Example: opened at 08:00 UTC, a call at 13:00 is skipped, one at 14:01
    /// opens. Lines without exactly two parts or with bad timestamps are dropped on rewrite.
    /// </summary>
    private void LizenzseiteAutomatisch(string url, string code, string basis)
    {
        if (System.Windows.Forms.Application.OpenForms.OfType<Oberflaeche.Lizenzhinweis>().Any()) return;
        var datei = Path.Combine(LizenzDatei.Ordner, "lizenzseite.txt");
        var schluessel = code + "|" + basis;
        var zuletzt = new Dictionary<string, DateTime>();
        try
        {
            foreach (var zeile in File.ReadAllLines(datei))
            {
                var teile = zeile.Split('\t');
                // RoundtripKind keeps the UTC kind written by the "O" format, so the age is
                // measured against UtcNow correctly.
                if (teile.Length == 2 && DateTime.TryParse(teile[1], null, System.Globalization.DateTimeStyles.RoundtripKind, out var wann))
                    zuletzt[teile[0]] = wann;
            }
        }
        catch (IOException) { /* nicht lesbar: öffnen ist akzeptabler als ein Fehler */ }
        if (zuletzt.TryGetValue(schluessel, out var letzte) && DateTime.UtcNow - letzte < TimeSpan.FromHours(6)) return;
        // The new time is recorded before writing, so a failed write still lets the page open.
        zuletzt[schluessel] = DateTime.UtcNow;
        try
        {
            Directory.CreateDirectory(LizenzDatei.Ordner);
            File.WriteAllLines(datei, zuletzt.Select(e => $"{e.Key}\t{e.Value:O}"));
        }
        catch (IOException) { /* ohne Ablage: maximal einmal mehr öffnen, nie gar nicht */ }
        Protokoll.Info("Lizenzseite geöffnet (" + code + ")");
        Oeffnen(url);
    }

    /// <summary>Öffnet Datei, Ordner oder Link wie die Shell; außerhalb von Windows über xdg-open (mit „/“ statt „\“).</summary>
    internal static void Oeffnen(string pfad)
    {
        // Errors are logged, never thrown, so menu handlers can call this without their own catch.
        try { System.Diagnostics.Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT ? new System.Diagnostics.ProcessStartInfo(pfad) { UseShellExecute = true } : new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + pfad.Replace('\\', '/') + "\"")); }
        catch (Exception ex) { Protokoll.Fehler("Öffnen " + pfad + ": " + ex.Message); }
    }

    /// <summary>
    /// All handlers are attached and the service is listed before Starten, so no early event is
    /// lost and Getrennt finds the service to remove.
    /// </summary>
    public void DienstStarten(Kopplung k)
    {
        var d = new Brueckendienst(k, _http, _lizenz, AppVersion, _maschinenId);
        d.Geaendert += () => _ui.Post(_ => Aktualisieren(), null);
        d.Meldung += text => _ui.Post(_ => _symbol.ShowBalloonTip(8000, Texte.ProduktName, text, ToolTipIcon.Warning), null);
        d.LizenzseiteOeffnen += (url, code) => _ui.Post(_ => LizenzseiteAutomatisch(url, code, d.Kopplung.Base), null);
        d.LizenzGueltig += ende => _ui.Post(_ => Oberflaeche.Lizenzhinweis.Zeigen(ende), null);
        d.Getrennt += kp => _ui.Post(_ =>
        {
            GeheimSpeicher.Entfernen(kp);
            lock (_dienste) _dienste.Remove(d);
            Aktualisieren();
        }, null);
        // Posted as async so the possible silent re-pairing awaits on the UI thread.
        d.AnmeldungAbgelehnt += kp => _ui.Post(async _ => await AnmeldungAbgelehntAsync(d), null);
        lock (_dienste) _dienste.Add(d);
        d.Starten();
    }

    /// <summary>
    /// The local service stops first; a failed server-side unpairing is only logged, and the stored
    /// secret and list entry are removed anyway.
    /// </summary>
    public async Task TrennenAsync(Brueckendienst d)
    {
        d.Beenden();
        try { await new OdooKlient(_http, d.Kopplung.Base, d.Kopplung).TrennenAsync(_ende.Token); }
        catch (Exception ex) { Protokoll.Fehler("trennen: " + ex.Message); }
        GeheimSpeicher.Entfernen(d.Kopplung);
        lock (_dienste) _dienste.Remove(d);
        Aktualisieren();
    }

    /// <summary>
    /// Tries silent pairing first unless the startup attempt already did; a null result falls back
    /// to interactive pairing. Exceptions reach the caller, and no balloon is shown on a terminal
    /// server.
    /// </summary>
    public async Task<Kopplung> KoppelnAsync(string baseUrl, Action<string> status, CancellationToken ct)
    {
        var still = _stillVersucht ? null : await Kopplungsablauf.StillKoppelnAsync(_http, baseUrl, AppVersion, _maschinenId, status, ct);
        var k = still ?? await Kopplungsablauf.KoppelnAsync(_http, baseUrl, AppVersion, status, ct, _maschinenId);
        if (!Kopplungsablauf.Terminalserver) _symbol.ShowBalloonTip(8000, Texte.ProduktName, Texte.T("Gekoppelt mit " + k.GeraetName + " @ " + new Uri(k.Base).Host, "Paired with " + k.GeraetName + " @ " + new Uri(k.Base).Host), ToolTipIcon.Info);
        DienstStarten(k);
        return k;
    }

    /// <summary>
    /// Silent re-pairing replaces the rejected service only on success; the old secret is removed
    /// only when the new pairing has another device id. Null or an error leads to the warning
    /// balloon, cancellation ends quietly.
    /// </summary>
    private async Task AnmeldungAbgelehntAsync(Brueckendienst d)
    {
        // Stiller Neuaufbau der Kopplung, leise.
        // Nur bei der Organisationsadresse – beliebige explizit gekoppelte Adressen dürften an
        // dieser Stelle nicht angerührt werden.
        var vorgabe = Konfiguration.VorgegebeneAdresse();
        if (vorgabe != null && Adresse.Normalisieren(vorgabe.Inhalt, OdooKlient.HttpErlaubt) == d.Kopplung.Base
            && Konfiguration.RolloutKey.Inhalt.Length > 0 && Konfiguration.StilleKopplung.Inhalt
            && DateTime.UtcNow - _letzteNeuKopplung > TimeSpan.FromHours(24))
        {
            _letzteNeuKopplung = DateTime.UtcNow;
            try
            {
                var neu = await Kopplungsablauf.StillKoppelnAsync(_http, d.Kopplung.Base, AppVersion, _maschinenId, _ => { }, _ende.Token);
                if (neu != null)
                {
                    d.Beenden();
                    if (neu.GeraetId != d.Kopplung.GeraetId) GeheimSpeicher.Entfernen(d.Kopplung);
                    lock (_dienste) _dienste.Remove(d);
                    DienstStarten(neu);
                    Protokoll.Info($"Kopplung {neu.Base}: nach abgelehnter Anmeldung still neu gekoppelt, Gerät {neu.GeraetId}");
                    return;
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { Protokoll.Fehler("Stille Neukopplung: " + ex.Message); }
        }
        _symbol.ShowBalloonTip(10000, Texte.ProduktName, Texte.T(d.Kopplung.GeraetName + ": Odoo lehnt die Anmeldung ab. Die Kopplung wurde vermutlich ersetzt – bitte in den Einstellungen neu koppeln.", d.Kopplung.GeraetName + ": Odoo rejects the sign-in. The pairing was probably replaced – please pair again in the settings."), ToolTipIcon.Warning);
    }

    /// <summary>
    /// Recomputes icon and tooltip from a snapshot; the icon is rebuilt only when the overall state
    /// changes, and the old one is disposed after the swap.
    /// </summary>
    private void Aktualisieren()
    {
        var aktuell = DiensteKopie();
        var zustaende = aktuell.Select(d => d.Zustand).ToList();
        // Kopplung steht und alle Lizenzen sind gültig: der Sicherheitsschlüssel wird nicht mehr gebraucht.
        if (aktuell.Count > 0 && aktuell.All(d => d.Lizenz?.Ok == true) && Konfiguration.EnrollToken.Inhalt.Length > 0)
            Konfiguration.EnrollTokenEntfernen();
        // True only with at least one service and all connected; with none it is false.
        var alle = zustaende.Count > 0 && zustaende.All(z => z.Verbunden);
        if (_letzterStatus != alle)
        {
            var alt = _symbol.Icon;
            // Size from small icon width: 16 px gives 32 > 40 false, so 32; 24 px gives 48, so 48.
            _symbol.Icon = Symbol.Erzeugen(alle, SystemInformation.SmallIconSize.Width * 2 > 40 ? 48 : 32);
            alt?.Dispose();
            _letzterStatus = alle;
        }
        var text = zustaende.Count == 0 ? Texte.T("Nicht gekoppelt", "Not paired") : string.Join("\n", zustaende.Select(z =>
        {
            var art = z.LizenzArt == "demo" ? Texte.T($" · Demo, noch {z.TageRest} Tage", $" · demo, {z.TageRest} days left") : "";
            // A licence that is not a demo, with TageRest 2, shows " · Lizenz endet in 2 Tagen";
            // with TageRest null the pattern is false, so the end date below is shown when known.
            var restTage = z.LizenzArt != "demo" && z.TageRest is <= 3 ? Texte.T($" · Lizenz endet in {z.TageRest} Tagen", $" · licence ends in {z.TageRest} days") : "";
            var bis = z.LizenzBis is { } b && z.LizenzArt != "demo" && z.TageRest is not <= 3 ? Texte.T($" · Lizenz bis {b:dd.MM.yyyy}", $" · licence until {b:dd/MM/yyyy}") : "";
            return $"{z.Name}: {z.Text}{art}{restTage}{bis}";
        }));
        var titel = $"{Texte.ProduktName} {AppVersion}\n{text}";
        // NotifyIcon.Text accepts at most 63 characters in .NET Framework 4.8, and Windows Forms
        // throws above that. Longer text is cut to 60 characters plus "…", for example a
        // 200-character status becomes 61 characters.
        _symbol.Text = titel.Length > 63 ? titel[..60] + "…" : titel;
    }

    /// <summary>
    /// Keeps the per-user Run entry in line with the Autostart setting, holding the quoted process
    /// path. Runs at startup and when the settings window closes; errors are only logged.
    /// </summary>
    private void AutostartAbgleichen()
    {
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            using var lokal = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (lokal?.GetValue("PelvevelHardwareBridge") != null)
            { run.DeleteValue("PelvevelHardwareBridge", false); return; } // systemweit gewinnt
            if (Konfiguration.Autostart.Inhalt)
                run.SetValue("PelvevelHardwareBridge", "\"" + Environment.ProcessPath + "\"");
            else
                run.DeleteValue("PelvevelHardwareBridge", false);
        }
        catch (Exception ex) { Protokoll.Fehler("Autostart: " + ex.Message); }
    }

    // Eintrag mehrfach öffnen bringt das Fenster nur nach vorne.
    private Form? _einstellungen;

    /// <summary>
    /// reiter selects the opening tab; an existing, undisposed window is only activated and keeps
    /// its tab.
    /// </summary>
    private void EinstellungenZeigen(int reiter = 0)
    {
        if (_einstellungen is { IsDisposed: false })
        {
            _einstellungen.Activate();
            return;
        }
        _einstellungen = new Oberflaeche.EinstellungenDialog(this, reiter);
        _einstellungen.FormClosed += (_, _) => AutostartAbgleichen();
        _einstellungen.Show();
    }

    /// <summary>
    /// Modal, so the caller waits until setup closes.
    /// </summary>
    private void EinrichtungZeigen(bool automatisch = false)
    {
        new Oberflaeche.EinrichtungDialog(this, automatisch).ShowDialog();
    }

    private async Task TestdruckAsync()
    {
        try
        {
            var erg = await Drucken.AusfuehrenAsync(Oberflaeche.Testseite.Pdf(), null, null, 1, Texte.Produkt + " – Testseite", _ende.Token);
            _symbol.ShowBalloonTip(5000, Texte.ProduktName, Texte.T($"Testseite an „{erg.Drucker}“ gesendet", $"Test page sent to \"{erg.Drucker}\""), ToolTipIcon.Info);
        }
        catch (Exception ex) { _symbol.ShowBalloonTip(8000, Texte.ProduktName, ex is BrueckenFehler f ? Texte.Fehlertext(f.Code) + " – " + f.Message : ex.Message, ToolTipIcon.Error); }
    }

    private async Task TestscanAsync()
    {
        try
        {
            var erg = await Scannen.AusfuehrenAsync(null, false, "grau", 300, _ende.Token);
            var pfad = Ablage.Speichern(erg.Pdf, Konfiguration.ScanOrdner.Inhalt, false, $"Testscan_{DateTime.Now:yyyy-MM-dd_HHmmss}", "scan", ".pdf");
            Scannen.Aufraeumen(erg.Einzelbilder);
            _symbol.ShowBalloonTip(5000, Texte.ProduktName, Texte.T($"{erg.Seiten} Seite(n) gescannt: {Path.GetFileName(pfad)}", $"{erg.Seiten} page(s) scanned: {Path.GetFileName(pfad)}"), ToolTipIcon.Info);
        }
        catch (Exception ex) { _symbol.ShowBalloonTip(8000, Texte.ProduktName, ex is BrueckenFehler f ? Texte.Fehlertext(f.Code) + " – " + f.Message : ex.Message, ToolTipIcon.Error); }
    }

    /// <summary>
    /// Cancelling first stops running async work before the services stop; the icon is hidden
    /// before disposal so it does not stay in the tray, and ExitThread ends the loop.
    /// </summary>
    private void Beenden()
    {
        _ende.Cancel();
        foreach (var d in DiensteKopie()) d.Beenden();
        _symbol.Visible = false;
        _symbol.Dispose();
        Protokoll.Info("Beendet");
        ExitThread();
    }

    /// <summary>
    /// Can run on a pool or system event thread, so it works from a snapshot.
    /// </summary>
    private void Netzwerkwechsel()
    {
        foreach (var d in DiensteKopie()) d.GeraeteNeuSuchen();
    }
}

/// <summary>Ein Update-Angebot für die Anzeige: Version und ob es installiert werden darf.</summary>
public sealed record UpdateInfoAnzeige(string Version, bool InstallationErlaubt);
