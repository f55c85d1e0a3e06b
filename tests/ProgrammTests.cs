/*
 * These tests cover the bridge's registry-backed settings, its credential store, PDF filing and
 * the tray and settings windows. Every registry write goes through Setze, which records what it
 * creates so that Dispose, run by xUnit after each test, can undo it. Dispose also sweeps the HKCU
 * trees and the Run value that the program writes itself. Settings are read back through
 * Konfiguration as Wert pairs of value and origin, which shows the ranking: computer policy, then
 * user policy, then user, then installation, then default. UI tests install Verwerfer first, so
 * callbacks posted by the tray context are dropped.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;
using Pelvevel.Bruecke.Kern.Odoo;
using Pelvevel.Bruecke.Windows;
using Pelvevel.Bruecke.Windows.Oberflaeche;
using Xunit;

namespace Pelvevel.Bruecke.Tests;

/// <summary>Verwirft bis Dispose alles, was der Tray-Kontext auf die Oberfläche legt (sonst öffnet sich die Ersteinrichtung modal).</summary>
internal sealed class Verwerfer : SynchronizationContext, IDisposable
{
    /// <summary>
    /// The field initializer runs before the constructor body, so this captures the context that
    /// was current before the constructor replaces it with this instance.
    /// </summary>
    private readonly SynchronizationContext? _vorher = Current;

    // Mono setzt sonst beim ersten Steuerelement seinen eigenen Kontext an die Stelle des Verwerfers
    public Verwerfer() { WindowsFormsSynchronizationContext.AutoInstall = false; SetSynchronizationContext(this); }

    /// <summary>
    /// Post does nothing, so every asynchronous callback queued through this context is discarded.
    /// Send is not overridden and keeps the base synchronous behaviour.
    /// </summary>
    public override void Post(SendOrPostCallback d, object? state) { }

    /// <summary>
    /// The synchronization context belongs to a thread, so Dispose must run on the thread that
    /// constructed the instance to restore the earlier context.
    /// </summary>
    public void Dispose() { SetSynchronizationContext(_vorher); WindowsFormsSynchronizationContext.AutoInstall = true; }
}

/// <summary>
/// xUnit creates a new instance for each test and disposes it afterwards, so _gesetzt and the
/// cleanup in Dispose apply to one test at a time.
/// </summary>
public class ProgrammTests : IDisposable
{
    private const string Pfad = @"SOFTWARE\Pelvevel\HardwareBridge", Policy = @"SOFTWARE\Policies\Pelvevel\HardwareBridge";
    private static readonly RegistryKey Hkcu = Registry.CurrentUser, Hklm = Registry.LocalMachine;
    /// <summary>
    /// An entry with a null Name marks a key that Setze newly created, and Dispose deletes it as a
    /// whole tree. An entry with a name removes only that value.
    /// </summary>
    private readonly List<(RegistryKey Wurzel, string Pfad, string? Name)> _gesetzt = [];

    /// <summary>Setzt einen Wert und merkt sich den ersten neu angelegten Schlüssel, damit Dispose ihn wieder löscht.</summary>
    private void Setze(RegistryKey wurzel, string pfad, string name, object wert, RegistryValueKind art = RegistryValueKind.Unknown)
    {
        // Prefixes are walked from shortest to longest, and the first missing one is the topmost
        // key CreateSubKey will create. For example, if only SOFTWARE exists for
        // SOFTWARE\Policies\X, then i=2 records SOFTWARE\Policies with a null name and the loop
        // stops.
        var teile = pfad.Split('\\');
        for (var i = 1; i <= teile.Length; i++)
        {
            var vor = string.Join(@"\", teile.Take(i));
            using var da = wurzel.OpenSubKey(vor);
            if (da is null) { _gesetzt.Add((wurzel, vor, null)); break; }
        }
        // The value is always recorded as well, so if every key already existed, only this value
        // is removed afterwards. Duplicate records are harmless because the deletes tolerate
        // missing targets.
        _gesetzt.Add((wurzel, pfad, name));
        using var k = wurzel.CreateSubKey(pfad);
        // Unknown is the default: SetValue then derives the kind from the object (string as
        // REG_SZ, int as DWORD). QWORD, MULTI_SZ and binary values need the explicit kind.
        if (art == RegistryValueKind.Unknown) k.SetValue(name, wert); else k.SetValue(name, wert, art);
        // Flush writes the change to the backing store before Konfiguration or the spawned program
        // reads it.
        k.Flush();
    }

    public void Dispose()
    {
        // Entries are undone in reverse, so later values are removed before an earlier recorded
        // key tree is deleted. The false arguments and k? let already-missing keys or values pass
        // silently.
        foreach (var (wurzel, pfad, name) in Enumerable.Reverse(_gesetzt))
            if (name is null) wurzel.DeleteSubKeyTree(pfad, false);
            else using (var k = wurzel.OpenSubKey(pfad, true)) k?.DeleteValue(name, false);
        // Was das Programm selbst in HKCU schreibt (eigenes HOME je Lauf)
        Hkcu.DeleteSubKeyTree(@"SOFTWARE\Pelvevel", false);
        // HKLM is not swept here: only the entries recorded by Setze are removed from it.
        Hkcu.DeleteSubKeyTree(@"SOFTWARE\Policies\Pelvevel", false);
        // TrayKontext writes this Run value, which the UI test asserts. Registry paths are
        // case-insensitive, so Software matches SOFTWARE.
        using var run = Hkcu.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        run?.DeleteValue("PelvevelHardwareBridge", false);
    }

    /// <summary>
    /// Builds one report line with the name left-aligned to 28 characters. For example,
    /// Z("ProxyUrl", "x", "Standard") gives ProxyUrl, 20 spaces, " = x  [Standard]".
    /// </summary>
    private static string Z(string name, string wert, string herkunft) => $"{name,-28} = {wert}  [{herkunft}]";

    [Fact]
    public void ShowConfigZeigtWerteMitHerkunftUndGeheimnisseNurAlsGesetzt()
    {
        Setze(Hkcu, Pfad, "ProxyUrl", "http://127.0.0.1:3128");
        Setze(Hkcu, Policy, "Autostart", 0, RegistryValueKind.DWord);
        Setze(Hklm, Policy, "AllowedBaseUrls", new[] { "https://a.example", "https://b.example" }, RegistryValueKind.MultiString);
        Setze(Hklm, Pfad, "OdooAddress", "https://odoo.example");
        Setze(Hklm, Pfad, "RolloutKey", "rollout-geheim");
        Setze(Hkcu, Pfad, "EnrollToken", "token-geheim");
        Setze(Hkcu, Pfad, "LicenceId", "ABCDE12345");
        Setze(Hkcu, Pfad + @"\Print\rechnung", "Mode", "nur_speichern");

        // The report also contains settings nobody set, such as the gutschrift mode with its
        // default nur_drucken and origin Standard.
        var bericht = Konfiguration.Bericht().ToList();
        Assert.Contains(Z("ProxyUrl", "http://127.0.0.1:3128", "Benutzer (HKCU)"), bericht);
        Assert.Contains(Z("Autostart", "False", "Policy HKCU"), bericht);
        Assert.Contains(Z("AllowedBaseUrls", "https://a.example; https://b.example", "Policy HKLM"), bericht);
        Assert.Contains(Z("OdooAddress", "https://odoo.example", "Installation (HKLM)"), bericht);
        // With no Servers subkeys, the single OdooAddress becomes the server list, with the
        // address used as both name and URL.
        Assert.Contains(Z("Servers", "https://odoo.example: https://odoo.example", "Installation (HKLM)"), bericht);
        Assert.Contains(Z("RolloutKey", "gesetzt", "Installation (HKLM)"), bericht);
        Assert.Contains(Z("EnrollToken", "gesetzt", "Benutzer (HKCU)"), bericht);
        // Only the last five characters of the licence id appear: ABCDE12345 is shown as …12345.
        Assert.Contains(Z("LicenceId", "gesetzt (…12345)", "Benutzer (HKCU)"), bericht);
        Assert.Contains(Z(@"Print\rechnung\Mode", "nur_speichern", "Benutzer (HKCU)"), bericht);
        Assert.Contains(Z(@"Print\gutschrift\Mode", "nur_drucken", "Standard"), bericht);
        // No line may contain the secret texts or the hidden licence prefix.
        Assert.DoesNotContain(bericht, z => z.Contains("geheim") || z.Contains("ABCDE"));

        // Das Programm selbst mit --show-config
        using var p = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "PelvevelHardwareBridge.exe")}\" --show-config")
        { RedirectStandardOutput = true, UseShellExecute = false })!;
        // The output is read to the end before waiting, so a full output pipe cannot stall the
        // child. The exit must then come within 60 seconds with code 0.
        var ausgabe = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60_000));
        Assert.Equal(0, p.ExitCode);
        Assert.Contains(Z("ProxyUrl", "http://127.0.0.1:3128", "Benutzer (HKCU)"), ausgabe);
        Assert.Matches(@"Kopplungen: \d+ \(Secrets werden nie angezeigt\)", ausgabe);
        Assert.DoesNotContain("geheim", ausgabe);
    }

    [Fact]
    public void KopplungUndLizenzIdImAnmeldespeicher()
    {
        var k = new Kopplung("https://odoo.example:8443", "7", "Kasse", "s3cret");
        // The 300-character name exceeds what the store accepts, and the port differs from k, so
        // the store keeps a separate entry.
        var lang = new Kopplung("https://odoo.example:8444", "8", new string('ä', 300), "x");
        GeheimSpeicher.Speichern(k);
        GeheimSpeicher.Speichern(lang);
        try
        {
            Assert.Contains(k, GeheimSpeicher.Alle());
            // Gleicher Rechner, anderer Port: eigener Eintrag; der zu lange Name wird gekürzt, bis der Kopf passt
            var gekuerzt = GeheimSpeicher.Alle().Single(x => x.Base == lang.Base);
            // The with-expression requires every field except GeraetName to survive unchanged. The
            // next line checks that the name was shortened but kept at least 150 characters.
            Assert.Equal(lang with { GeraetName = gekuerzt.GeraetName }, gekuerzt);
            Assert.InRange(gekuerzt.GeraetName.Length, 150, 299);

            // The licence is stored under a mixed-case host and read back with lower case and a
            // trailing slash. This shows the base URL is normalised for the lookup, while a
            // different port finds nothing.
            GeheimSpeicher.LizenzIdSpeichern("https://Odoo.Example:8443", "ABCDE12345");
            Assert.Equal("ABCDE12345", GeheimSpeicher.LizenzIdLesen("https://odoo.example:8443/"));
            Assert.Null(GeheimSpeicher.LizenzIdLesen("https://odoo.example:8444"));
        }
        finally { GeheimSpeicher.Entfernen(k); GeheimSpeicher.Entfernen(lang); }
        // Checked after the finally block, so removal of both ports is verified even though the
        // try block succeeded.
        Assert.DoesNotContain(GeheimSpeicher.Alle(), x => x.Base.StartsWith("https://odoo.example:84"));
    }

    [Fact]
    public void AblageMitFreiemNamenDatumsordnerUndLetztenDateien()
    {
        // The folder is unique per run, using the first 8 hex digits of a new GUID, and is deleted
        // recursively at the end.
        var ordner = Path.Combine(Path.GetTempPath(), "hbablage-" + Guid.NewGuid().ToString("N")[..8]);
        // Zuletzt is a shared static list guarded by locking on itself. It is cleared so the count
        // below starts from zero.
        lock (Ablage.Zuletzt) Ablage.Zuletzt.Clear();
        try
        {
            // The third argument false stores directly in the folder, and the extension defaults
            // to .pdf. A second save under the same name gets the suffix " (2)".
            Assert.Equal(Path.Combine(ordner, "Rechnung 1.pdf"), Ablage.Speichern([1, 2], ordner, false, "Rechnung 1", "rechnung"));
            var zweite = Ablage.Speichern([3], ordner, false, "Rechnung 1", "rechnung");
            Assert.Equal(Path.Combine(ordner, "Rechnung 1 (2).pdf"), zweite);
            // The concatenated contents 1,2,3 prove the first file was not overwritten by the
            // second save.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(ordner, "Rechnung 1.pdf")).Concat(File.ReadAllBytes(zweite)));
            var jetzt = DateTime.Now;
            // With the third argument true, the file goes into year and month subfolders of the
            // current date.
            Assert.Equal(Path.Combine(ordner, jetzt.ToString("yyyy"), jetzt.ToString("MM"), "Scan.jpg"),
                Ablage.Speichern([4], ordner, true, "Scan", "scan", ".jpg"));
            // The nine saves produce Lieferschein.pdf and then (2) through (9). Twelve saves in
            // total, capped at ten, drop the two Rechnungen and leave Scan.jpg as the oldest
            // entry.
            for (var i = 0; i < 9; i++) Ablage.Speichern([5], ordner, false, "Lieferschein", "lieferschein");
            // Neueste zuerst, höchstens zehn: die beiden Rechnungen sind herausgefallen
            Assert.Equal(10, Ablage.Zuletzt.Count);
            Assert.Equal(Path.Combine(ordner, "Lieferschein (9).pdf"), Ablage.Zuletzt[0]);
            Assert.EndsWith("Scan.jpg", Ablage.Zuletzt[^1]);

            // Ordner ist eine Datei: speichern_fehlt
            var f = Assert.Throws<BrueckenFehler>(() => Ablage.Speichern([1], Path.Combine(ordner, "Rechnung 1.pdf"), false, "x", "rechnung"));
            // The target folder path is an existing file, so the save fails with BrueckenFehler
            // code speichern_fehlt instead of an I/O exception.
            Assert.Equal("speichern_fehlt", f.Code);
        }
        finally { Directory.Delete(ordner, true); }
    }

    /// <summary>
    /// Depth-first over all descendants, each control listed before its own children. The index
    /// positions used below depend on this order.
    /// </summary>
    private static IEnumerable<Control> Alle(Control c) => c.Controls.Cast<Control>().SelectMany(x => Alle(x).Prepend(x));

    [Fact]
    public void EinstellungenUndInfoFensterSchreibenInDieRegistry()
    {
        // Keine gespeicherte Kopplung startet (fremde Tests könnten welche hinterlassen haben)
        Setze(Hkcu, Policy, "AllowedBaseUrls", new[] { "https://niemand.example" }, RegistryValueKind.MultiString);
        // A user policy forces the angebot mode to drucken_und_speichern, so the dialog must show
        // it and lock it.
        Setze(Hkcu, Policy + @"\Print\angebot", "Mode", "drucken_und_speichern");
        using (new Verwerfer())
        {
            // The empty argument array starts the tray normally. Its startup posts are discarded
            // by Verwerfer, and the allowed-address policy keeps stored pairings from starting.
            using var app = new TrayKontext([]);
            Assert.Empty(app.Dienste);
            // Creating the tray context registers the autostart Run value.
            Assert.NotNull(Hkcu.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("PelvevelHardwareBridge"));

            using var dialog = new EinstellungenDialog(app, 0);
            // The pause lets the scanner search started by the dialog finish before the window is
            // shown.
            Thread.Sleep(500);     // die Scannersuche (Stand-in) ist fertig, bevor das Fenster steht
            dialog.Show();
            var seiten = dialog.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>().ToList();
            Assert.Equal([Texte.T("Kopplungen", "Pairings"), Texte.T("PDF-Ablage", "PDF storage"), "Scan", Texte.T("Allgemein", "General")],
                seiten.Select(s => s.Text));

            // In this order, index 0 is the rechnung combo and index 3 is angebot. Mode index 1 is
            // drucken_und_speichern and index 2 is nur_speichern.
            var modi = Alle(seiten[1]).OfType<ComboBox>().ToList();
            Assert.Equal(1, modi[3].SelectedIndex);     // angebot: von der Richtlinie vorgegeben, gesperrt
            Assert.False(modi[3].Enabled);
            // Changing the selection writes to HKCU at once, which Konfiguration then reports with
            // origin Benutzer.
            modi[0].SelectedIndex = 2;
            Assert.Equal(new Wert<string>("nur_speichern", Herkunft.Benutzer), Konfiguration.DruckModus("rechnung"));

            var kopie = Alle(seiten[2]).OfType<CheckBox>().First();
            kopie.Checked = true;
            Assert.Equal(new Wert<bool>(true, Herkunft.Benutzer), Konfiguration.ScanKopie);

            // Die Scannerliste füllt sich, sobald der Reiter zu sehen ist
            dialog.Controls.OfType<TabControl>().Single().SelectedIndex = 2;
            var scanner = Alle(seiten[2]).OfType<ComboBox>().Single();
            for (var i = 0; i < 100 && scanner.Items.Count == 0; i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.True(scanner.Items.Count >= 2, "Scannerliste leer");
            Assert.Equal(0, scanner.SelectedIndex);
            // Filling selects the first scanner without writing it, so the setting keeps its
            // default origin.
            Assert.Equal(Herkunft.Standard, Konfiguration.StandardScanner.Herkunft);   // das Füllen schreibt nichts
            dialog.Close();

            using var info = new InfoDialog(app);
            var schliessen = Alle(info).OfType<Button>().Single(b => b.Text == Texte.T("Schließen", "Close"));
            // ShowDialog blocks, but its message loop runs this Forms timer. After 300 ms the
            // timer stops itself, so it fires once, and clicks Close.
            using var takt = new System.Windows.Forms.Timer { Interval = 300 };
            takt.Tick += (_, _) => { takt.Stop(); schliessen.PerformClick(); };
            takt.Start();
            Assert.Equal(DialogResult.OK, info.ShowDialog());
            Assert.Contains(Alle(info), c => c.Text.Contains(Texte.T("Keine Kopplung", "No pairing")));
            // The machine id is shown grouped, in the form produced by Texte.Gruppiert.
            Assert.Contains(Alle(info).OfType<TextBox>(), t => t.Text == Texte.Gruppiert(app.MaschinenIdAnzeige));
        }
    }

    [Fact]
    public void TrayTextMitZweiKopplungenBleibtUnterDerGrenze()
    {
        // Zwei Kopplungen ergeben einen Tray-Text über 63 Zeichen, die Grenze von NotifyIcon.Text unter .NET Framework 4.8
        var a = new Kopplung("https://localhost:9", "1", "Kasse vorne", "x");
        // Two stored pairings start two services, and with the names above the combined tray text
        // exceeds 63 characters.
        var b = new Kopplung("https://localhost:19", "2", "Lager hinten", "y");
        GeheimSpeicher.Speichern(a);
        GeheimSpeicher.Speichern(b);
        try
        {
            using var verwerfer = new Verwerfer();
            using var app = new TrayKontext([]);
            Assert.Equal(2, app.Dienste.Count);
            // Die Einstellungen zeichnen die Kopplungen ebenfalls alle 2 s neu; die Auswahl bleibt dabei stehen
            using var dialog = new EinstellungenDialog(app, 0);
            dialog.Show();
            var liste = Alle(dialog).OfType<ListView>().Single();
            liste.Items[1].Selected = true;
            // The Tag object is kept so Assert.Same can prove the refresh reselected the same
            // pairing, not just the same row position.
            var gewaehlt = liste.Items[1].Tag;
            // Der Takt frischt den Tray alle 2 s auf
            for (var i = 0; i < 30; i++) { Application.DoEvents(); Thread.Sleep(100); }
            Assert.Same(gewaehlt, liste.SelectedItems.Cast<ListViewItem>().Single().Tag);
        }
        finally { GeheimSpeicher.Entfernen(a); GeheimSpeicher.Entfernen(b); }
    }

    [Fact]
    public void FalscheRegistryTypenUndErlaubteAdressen()
    {
        // Text: REG_MULTI_SZ zusammengesetzt, DWORD als Zahl, Binärwert fällt auf den Standard
        Setze(Hkcu, Pfad, "ProxyUrl", new[] { "a", "b" }, RegistryValueKind.MultiString);
        Setze(Hkcu, Pfad, "OdooAddress", 42, RegistryValueKind.DWord);
        // A binary value cannot be read as text, so the printer falls back to "" with origin
        // Standard.
        Setze(Hkcu, Pfad + @"\Print\etikett", "Printer", new byte[] { 1 }, RegistryValueKind.Binary);
        Assert.Equal(new Wert<string>("a;b", Herkunft.Benutzer), Konfiguration.Proxy);
        Assert.Equal(new Wert<string>("42", Herkunft.Benutzer), Konfiguration.Text("OdooAddress", ""));
        Assert.Equal(new Wert<string>("", Herkunft.Standard), Konfiguration.DruckDrucker("etikett"));

        // Schalter: Text "1" und QWORD gelesen, anderer Text → Standard
        Setze(Hkcu, Pfad + @"\Scan", "Copy", " 1 ");
        Setze(Hkcu, Pfad + @"\Scan", "SinglePages", 1L, RegistryValueKind.QWord);
        Setze(Hkcu, Pfad + @"\Scan", "OnlyLocal", "ja");
        Assert.Equal(new Wert<bool>(true, Herkunft.Benutzer), Konfiguration.ScanKopie);
        Assert.Equal(new Wert<bool>(true, Herkunft.Benutzer), Konfiguration.ScanEinzelseiten);
        Assert.Equal(new Wert<bool>(false, Herkunft.Standard), Konfiguration.ScanNurLokal);

        // Leere Liste erlaubt alle
        Assert.Empty(Konfiguration.ErlaubteAdressen.Inhalt);
        Assert.True(Konfiguration.AdresseErlaubt("https://irgendwer.example"));
        // Einträge werden normalisiert, leere Zeilen fallen weg
        Setze(Hkcu, Pfad, "AllowedBaseUrls", new[] { " HTTPS://Odoo.Example:443/ ", "", " " }, RegistryValueKind.MultiString);
        Assert.Single(Konfiguration.ErlaubteAdressen.Inhalt);
        Assert.True(Konfiguration.AdresseErlaubt("https://odoo.example"));
        Assert.False(Konfiguration.AdresseErlaubt("https://andere.example"));
        // REG_SZ wird getrennt
        Setze(Hkcu, Pfad, "AllowedBaseUrls", "https://a.example; https://b.example,https://odoo.example");
        Assert.Equal(["https://a.example", "https://b.example", "https://odoo.example"], Konfiguration.ErlaubteAdressen.Inhalt);
        // Unlesbar (leerer Text, falscher Typ) erlaubt keine
        Setze(Hkcu, Pfad, "AllowedBaseUrls", " ; ");
        Assert.Equal([Konfiguration.Unlesbar], Konfiguration.ErlaubteAdressen.Inhalt);
        Assert.False(Konfiguration.AdresseErlaubt("https://odoo.example"));
        // The wrong-typed policy value outranks the user value and also yields Unlesbar.
        Setze(Hkcu, Policy, "AllowedBaseUrls", 1, RegistryValueKind.DWord);
        Assert.Equal([Konfiguration.Unlesbar], Konfiguration.ErlaubteAdressen.Inhalt);
        Assert.False(Konfiguration.AdresseErlaubt("https://odoo.example"));
    }

    [Fact]
    public void RichtlinieVorBenutzerVorInstallationAuchBeiServern()
    {
        // Each write adds a higher-ranked source, and the reported origin moves with it.
        Setze(Hklm, Pfad, "ProxyUrl", "http://installation");
        Assert.Equal(new Wert<string>("http://installation", Herkunft.Installation), Konfiguration.Proxy);
        Setze(Hkcu, Pfad, "ProxyUrl", "http://benutzer");
        Assert.Equal(new Wert<string>("http://benutzer", Herkunft.Benutzer), Konfiguration.Proxy);
        // Ein leerer Text der Richtlinie gewinnt
        Setze(Hkcu, Policy, "ProxyUrl", "");
        Assert.Equal(new Wert<string>("", Herkunft.PolicyBenutzer), Konfiguration.Proxy);
        Setze(Hklm, Policy, "ProxyUrl", "http://computer");
        Assert.Equal(new Wert<string>("http://computer", Herkunft.PolicyComputer), Konfiguration.Proxy);

        // Server: alle Orte nach Rang, gleiche Adresse nur einmal (der höhere), ohne BaseUrl übersprungen
        Setze(Hkcu, Pfad, "OdooAddress", "https://einzeln.example");
        Assert.Equal([("https://einzeln.example", "https://einzeln.example", Herkunft.Benutzer)], Konfiguration.Server());
        // The a and z addresses differ only in case, so the higher-ranked HKCU entry is kept with
        // its own spelling. The b key has no BaseUrl and is skipped, and in this setup the
        // OdooAddress entry no longer appears.
        Setze(Hklm, Pfad + @"\Servers\a", "BaseUrl", "https://odoo.example");
        Setze(Hklm, Pfad + @"\Servers\a", "Name", "Zentrale");
        Setze(Hkcu, Pfad + @"\Servers\z", "BaseUrl", "https://ODOO.example");
        Setze(Hkcu, Pfad + @"\Servers\b", "Name", "ohne Adresse");
        Setze(Hkcu, Policy + @"\Servers\x", "BaseUrl", "https://richtlinie.example");
        Assert.Equal([("https://richtlinie.example", "https://richtlinie.example", Herkunft.PolicyBenutzer),
            ("https://ODOO.example", "https://ODOO.example", Herkunft.Benutzer)], Konfiguration.Server());
        // The preset address is the first server in rank order, here the user-policy one.
        Assert.Equal(new Wert<string>("https://richtlinie.example", Herkunft.PolicyBenutzer), Konfiguration.VorgegebeneAdresse());
    }

    [Fact]
    public void SchreibenGehtInDenBenutzerschluessel()
    {
        Setze(Hkcu, Policy + @"\Scan", "Copy", 0, RegistryValueKind.DWord);
        // Setzen writes the user key even while a policy overrides it, storing true as DWORD 1.
        Konfiguration.Setzen("Copy", true, "Scan");
        Assert.Equal(new Wert<bool>(false, Herkunft.PolicyBenutzer), Konfiguration.ScanKopie);   // Richtlinie gewinnt weiter
        using (var k = Hkcu.OpenSubKey(Pfad + @"\Scan")!) Assert.Equal(1, k.GetValue("Copy"));

        // Ordner als REG_EXPAND_SZ, erst beim Lesen aufgelöst
        Konfiguration.Setzen("Folder", "%HOME%/Scans", "Scan");
        using (var k = Hkcu.OpenSubKey(Pfad + @"\Scan")!) Assert.Equal(RegistryValueKind.ExpandString, k.GetValueKind("Folder"));
        Assert.Equal(new Wert<string>(Environment.GetEnvironmentVariable("HOME") + "/Scans", Herkunft.Benutzer), Konfiguration.ScanOrdner);

        // Lizenz je Server, sonst die allgemeine
        Setze(Hklm, Pfad, "LicenceId", "ALLGEMEIN1");
        // The server-specific id is trimmed and upper-cased. Another base URL falls back to the
        // general id from HKLM.
        Konfiguration.LizenzIdSetzen("https://Odoo.Example:8443", " abcde12345 ");
        Assert.Equal(new Wert<string>("ABCDE12345", Herkunft.Benutzer), Konfiguration.LizenzIdFuer("https://odoo.example:8443/"));
        Assert.Equal(new Wert<string>("ALLGEMEIN1", Herkunft.Installation), Konfiguration.LizenzIdFuer("https://odoo.example"));

        // Token entfernen: Benutzer und Installation, die Richtlinie bleibt
        Setze(Hkcu, Pfad, "EnrollToken", "t1");
        Setze(Hklm, Pfad, "EnrollToken", "t2");
        // Removal clears both the user and installation tokens, leaving only the default.
        Konfiguration.EnrollTokenEntfernen();
        Assert.Equal(Herkunft.Standard, Konfiguration.EnrollToken.Herkunft);
        Setze(Hklm, Policy, "EnrollToken", "t3");
        // A policy token is not touched by the removal and still wins.
        Konfiguration.EnrollTokenEntfernen();
        Assert.Equal(new Wert<string>("t3", Herkunft.PolicyComputer), Konfiguration.EnrollToken);
    }
}
