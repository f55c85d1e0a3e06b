/*
 * Builds the tray application's setup dialog and its about dialog on top of shared Windows Forms
 * styling helpers. The setup dialog collects the Odoo server address and an optional licence ID,
 * saves the ID first, then pairs through the app context while a status label shows progress. The
 * about dialog is filled once from the app context's services, update information, machine ID and
 * the last scanner search. It then offers links and clipboard copies of that data. Both dialogs
 * read the static configuration and text helpers, and every visible string is given to Texte.T as
 * a German text followed by an English text.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using Pelvevel.Bruecke.Kern.Odoo;

namespace Pelvevel.Bruecke.Windows.Oberflaeche;

/// <summary>
/// Layout helpers that keep the program's windows and hint labels alike.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Gestaltung
{
    /// <summary>
    /// German half of the "managed" hint shown under fields that configuration has preset or
    /// locked.
    /// </summary>
    public const string Verwaltet = "Von Ihrer Organisation verwaltet";

    /// <summary>Einheitliches Fenster: Kachelsymbol, zentriert, Standardschrift.</summary>
    public static Form Fenster(string titel, int breite, int hoehe) => new()
    {
        Text = titel,
        Width = breite,
        Height = hoehe,
        StartPosition = FormStartPosition.CenterScreen,
        FormBorderStyle = FormBorderStyle.FixedDialog,
        MaximizeBox = false,
        MinimizeBox = false,
        ShowInTaskbar = true,
        Font = SystemFonts.MessageBoxFont!,
        AutoScaleMode = AutoScaleMode.Dpi,
        Icon = Symbol.Erzeugen(verbunden: true, groesse: 32)
    };

    /// <summary>Hinweis-Zeile unter einem Eingabefeld, mit Abstand.</summary>
    public static Label Hinweis(string text, int breite = 500) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(breite, 0),
        ForeColor = SystemColors.GrayText,
        Margin = new Padding(3, 0, 3, 8)
    };

    /// <summary>
    /// Used wherever a field is read-only or disabled because configuration supplies or locks its
    /// value.
    /// </summary>
    public static string VerwaltetText => Texte.T(Verwaltet, "Managed by your organisation");
}

[SupportedOSPlatform("windows")]
internal sealed class EinrichtungDialog : Form
{
    /// <summary>
    /// With automatisch set and a preset address, pairing starts by itself once the window is
    /// shown.
    /// </summary>
    public EinrichtungDialog(TrayKontext app, bool automatisch = false) 
    {
        // A template form from Gestaltung.Fenster supplies the shared settings, which are copied
        // one property at a time because this dialog is itself a Form and cannot take on that
        // instance.
        var fenster = Gestaltung.Fenster(Texte.T(Texte.ProduktName + " einrichten", "Set up " + Texte.ProduktName), 560, 430);
        Text = fenster.Text;
        Width = fenster.Width;
        Height = fenster.Height;
        StartPosition = fenster.StartPosition;
        FormBorderStyle = fenster.FormBorderStyle;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = fenster.Font;
        Icon = fenster.Icon;
        AutoScaleMode = AutoScaleMode.Dpi;

        // The panel stacks controls top-down without wrapping, and AutoScroll adds a vertical
        // scrollbar when the content is taller than the 430-pixel window.
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(16),
            WrapContents = false,
            AutoScroll = true
        };
        panel.Controls.Add(new Label
        {
            Text = Texte.T("Mit welchem Odoo-Server soll dieser Rechner drucken und scannen?",
                           "Which Odoo server should this computer print and scan for?"),
            AutoSize = true,
            MaximumSize = new Size(500, 0)
        });

        var vorgabe = Konfiguration.VorgegebeneAdresse();
        var adresse = new TextBox { Text = vorgabe?.Inhalt ?? "https://", Width = 500, ReadOnly = vorgabe is not null };
        panel.Controls.Add(adresse);
        if (vorgabe is not null)
            panel.Controls.Add(Gestaltung.Hinweis(Gestaltung.VerwaltetText));
        panel.Controls.Add(Gestaltung.Hinweis(vorgabe is not null
            ? Texte.T("Nach dem Koppeln öffnet sich der Browser – dort in Odoo anmelden und bestätigen (bei Firmenrechnern mit Rollout-Schlüssel ohne Browser).",
                      "After pairing starts your browser opens – sign in to Odoo there and confirm (company computers with a rollout key need no browser).")
            : Texte.T("Die Adresse muss mit https:// beginnen. Nach Klick auf „Koppeln“ öffnet sich der Browser – dort in Odoo anmelden und bestätigen.",
                      "The address must start with https://. After clicking \"Pair\" your browser opens – sign in to Odoo there and confirm.")));

        panel.Controls.Add(new Label { Text = Texte.T("Lizenz-ID (falls Ihre Lizenz sie verlangt):", "Licence ID (if your licence requires it):"), AutoSize = true });
        // The licence ID is masked like a password. The field is disabled when configuration locks
        // the ID, and in that case the managed hint goes above it.
        var lizenzId = new TextBox { Width = 300, UseSystemPasswordChar = true, Enabled = !Konfiguration.LizenzId.Gesperrt };
        if (Konfiguration.LizenzId.Gesperrt) panel.Controls.Add(Gestaltung.Hinweis(Gestaltung.VerwaltetText));
        panel.Controls.Add(lizenzId);
        // Closing the form cancels this token, so a pairing still running ends in
        // OperationCanceledException. The click handler swallows that exception and does not
        // report it.
        var cts = new CancellationTokenSource();
        FormClosing += (_, _) => cts.Cancel();

        var status = new Label { AutoSize = true, MaximumSize = new Size(500, 0) };
        var koppeln = new Button { Text = Texte.T("Koppeln", "Pair"), AutoSize = true };
        var spaeter = new Button { Text = Texte.T("Später", "Later"), AutoSize = true, DialogResult = DialogResult.Cancel };
        var schaltflaechen = new FlowLayoutPanel { AutoSize = true };
        schaltflaechen.Controls.AddRange([koppeln, spaeter]);
        panel.Controls.Add(schaltflaechen);
        panel.Controls.Add(status);
        Controls.Add(panel);
        // Escape triggers the Later button, which closes the dialog with DialogResult.Cancel.
        CancelButton = spaeter;

        // PerformClick runs only when Shown fires. By then the Click handler attached below is in
        // place, so the automatic start reaches it.
        if (automatisch && vorgabe is not null)
            Shown += (_, _) => koppeln.PerformClick();

        koppeln.Click += async (_, _) =>
        {
            if (!adresse.Text.Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && !OdooKlient.HttpErlaubt) { status.Text = Texte.T("Bitte eine Adresse mit https:// eingeben.", "Please enter an address starting with https://."); return; }
            // Both inputs are disabled so that a second click cannot start a concurrent pairing.
            // They are enabled again only on failure.
            koppeln.Enabled = false;
            adresse.Enabled = false;
            try
            {
                // Lizenz-ID vor dem Koppeln sichern, sie gehört zum selben Server
                var id = lizenzId.Text.Trim();
                if (id.Length > 0 && Uri.TryCreate(adresse.Text.Trim(), UriKind.Absolute, out var zielUri))
                    Konfiguration.LizenzIdSetzen(zielUri.GetLeftPart(UriPartial.Authority), lizenzId.Text);

                // KoppelnAsync receives the trimmed address, a callback that writes each progress
                // message into the status label, and the close token. Its result supplies the
                // paired device name.
                var ergebnis = await app.KoppelnAsync(adresse.Text.Trim(), s => status.Text = s, cts.Token);
                status.Text = Texte.T($"Gekoppelt als „{ergebnis.GeraetName}“.", $"Paired as \"{ergebnis.GeraetName}\".");
                // The dialog waits 1.5 seconds so the success message can be read before the
                // window closes.
                await Task.Delay(1500);
                Close();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other failure shows its message and re-enables the inputs, so the user can
                // correct the address and try again.
                status.Text = ex.Message;
                koppeln.Enabled = true;
                adresse.Enabled = true;
            }
        };
    }

}

/// <summary>
/// Read-only summary of version, update, licence, scanner and machine data, with links to web and
/// support contacts.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class InfoDialog : Form
{
    public InfoDialog(TrayKontext app)
    {
        // These are the same window settings as Gestaltung.Fenster, set directly here with a
        // larger 620x720 size.
        Text = Texte.T("Info", "About");
        Width = 620;
        Height = 720;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = SystemFonts.MessageBoxFont!;
        AutoScaleMode = AutoScaleMode.Dpi;
        Icon = Symbol.Erzeugen(verbunden: true, groesse: 32);


        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(16),
            WrapContents = false,
            AutoScroll = true
        };

        panel.Controls.Add(new PictureBox { Image = Symbol.Logo(), SizeMode = PictureBoxSizeMode.Zoom, Width = 300, Height = 121 });
        // The assembly version's Revision is shown as the build number next to
        // TrayKontext.AppVersion. If the Version is null, the build part is empty.
        var version = typeof(InfoDialog).Assembly.GetName().Version;
        panel.Controls.Add(new Label
        {
            Text = $"{Texte.ProduktName}\n{Texte.T("Version", "Version")} {TrayKontext.AppVersion} (Build {version?.Revision})\n{Texte.T("Hersteller", "Manufacturer")}: Pelvevel IT Services GmbH",
            AutoSize = true,
            Font = new Font(Font.FontFamily, 10)
        });
        // The update line appears only when app.Update is set. It either points to the tray menu
        // or says IT installs the update, depending on InstallationErlaubt.
        if (app.Update is { } upd)
            panel.Controls.Add(new Label
            {
                Text = Texte.T("Neue Version verfügbar: " + upd.Version, "New version available: " + upd.Version)
                    + (upd.InstallationErlaubt ? Texte.T(" (Taskleistenmenü „Update verfügbar“)", " (tray menu \"Update available\")") : Texte.T(" – Installation durch Ihre IT", " – installed by your IT")),
                AutoSize = true,
                MaximumSize = new Size(560, 0),
                ForeColor = Color.DarkOrange,
                Font = new Font(Font, FontStyle.Bold),
                Margin = new Padding(3, 6, 3, 6)
            });

        foreach (var (anzeige, url) in Seiten)
            panel.Controls.Add(Link(anzeige, url));

        panel.Controls.Add(new Label
        {
            Text = Texte.T("Lizenz", "Licence"),
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(3, 12, 3, 3)
        });
        // The licence section gets one line per service and a second, indented line when that
        // service has licence claims. With no services, a single "no pairing" line appears
        // instead.
        var zustaende = new StringBuilder();
        if (app.Dienste.Count == 0) zustaende.AppendLine(Texte.T("Keine Kopplung – keine Lizenz geprüft.", "No pairing – no licence checked."));
        foreach (var dienst in app.Dienste)
        {
            var z = dienst.Zustand;
            // z.Base must be an absolute URI, because only its host is shown. A status of "ok"
            // reads as valid. Any other code goes through Texte.Fehlertext, and a null status
            // falls back to "lizenz_fehlt".
            zustaende.AppendLine($"{z.Name} ({new Uri(z.Base).Host}): {(z.LizenzStatus == "ok" ? Texte.T("gültig", "valid") : Texte.Fehlertext(z.LizenzStatus ?? "lizenz_fehlt"))}");
            if (dienst.Lizenz?.Claims is { } claims)
            {
                // The claims must contain gueltig_bis, lizenz_id, produkt and geraete_grenze.
                // GetProperty throws for a missing key. The end date is printed in the short date
                // format.
                var ende = Texte.LetzterTag(claims.GetProperty("gueltig_bis").GetInt64());
                // Only the last five characters of the licence ID are shown, so "ABCDE12345"
                // appears as "…12345". The ID needs at least five characters. Demo licences also
                // get the remaining days.
                zustaende.AppendLine("  " + Texte.T("Lizenz", "Licence") + $" …{claims.GetProperty("lizenz_id").GetString()![^5..]}, {claims.GetProperty("produkt").GetString()}, "
                                    + Texte.T("gültig bis", "valid until") + $" {ende:d}, " + Texte.T("Geräte", "devices") + $" {claims.GetProperty("geraete_grenze").GetInt64()}"
                                    + (z.LizenzArt == "demo" ? Texte.T($", Demo – noch {z.TageRest} Tage", $", demo – {z.TageRest} days left") : ""));
            }
        }
        panel.Controls.Add(new Label { Text = zustaende.ToString(), AutoSize = true, MaximumSize = new Size(560, 0) });
        // The machine warning appears once even when several services report either of the two
        // machine codes, and both codes share the text of "maschine_falsch".
        if (app.Dienste.Any(d => d.Zustand.LizenzStatus is "maschine_falsch" or "maschine_nicht_lizenziert"))
            panel.Controls.Add(new Label
            {
                Text = Texte.Fehlertext("maschine_falsch"),
                AutoSize = true,
                MaximumSize = new Size(560, 0),
                ForeColor = Color.Firebrick
            });
        // The general licence page comes from the app context and is not tied to a particular
        // service.
        panel.Controls.Add(Link(Texte.T("Lizenzseite öffnen", "Open licence page"), app.LizenzseiteAllgemein));
        // Gefundene Scanner im Abschnitt Info – so sieht man sofort, ob
        // Windows die Geräte erreicht.
        panel.Controls.Add(new Label
        {
            Text = Scannen.Zuletzt is null ? Texte.T("Scanner: noch nicht gesucht", "Scanner: not searched yet")
                : Scannen.Zuletzt.Count == 0 ? Texte.T("Kein Scanner gefunden (WIA). Details in der Protokolldatei.", "No scanner found (WIA). Details in the log file.")
                : Texte.T("Scanner: ", "Scanner: ") + string.Join(", ", Scannen.Zuletzt.Select(g =>
                    g.Erreichbar ? $"{g.Name} ({string.Join("/", new[] { g.Einzug ? Texte.T("Einzug", "feeder") : null, g.Duplex ? "Duplex" : null, g.Flachbett ? Texte.T("Flachbett", "flatbed") : null }.Where(x => x is not null))})"
                                 : g.Name + Texte.T(" (derzeit nicht erreichbar)", " (currently unreachable)"))),
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Margin = new Padding(3, 8, 3, 0)
        });
        // After the scanner label comes the machine ID, shown grouped for reading in a monospaced
        // read-only box.
        panel.Controls.Add(new Label { Text = Texte.T("Maschinen-ID dieses Rechners", "Machine ID of this computer"), AutoSize = true, Margin = new Padding(3, 8, 3, 0) });
        var idReihe = new FlowLayoutPanel { AutoSize = true };
        var idFeld = new TextBox { Text = Texte.Gruppiert(app.MaschinenIdAnzeige), ReadOnly = true, Width = 360, Font = new Font(FontFamily.GenericMonospace, 10) };
        var kopieren = new Button { Text = Texte.T("Kopieren", "Copy"), AutoSize = true };
        // Copy places the ungrouped ID on the clipboard, not the grouped text in the box.
        kopieren.Click += (_, _) => Clipboard.SetText(app.MaschinenIdAnzeige);
        idReihe.Controls.AddRange([idFeld, kopieren]);
        panel.Controls.Add(idReihe);
        panel.Controls.Add(new Label { Text = Texte.T("Kontakt / Support", "Contact / support"), AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 12, 3, 3) });
        foreach (var (anzeige, url) in Support)
            panel.Controls.Add(Link(anzeige, url));
        panel.Controls.Add(Gestaltung.Hinweis(Texte.T("Odoo ist eine Marke der Odoo S.A.; diese Anwendung ist kein Produkt von Odoo S.A.",
            "Odoo is a trademark of Odoo S.A.; this application is not a product of Odoo S.A.")));
        // Datenschutz-Hinweis: welche Daten, wohin, wozu.
        panel.Controls.Add(Gestaltung.Hinweis(Texte.T("Die App sendet nur zur Lizenzprüfung Lizenz-ID, Odoo-Adresse, Geräte-ID, Maschinen-ID, Version und Betriebssystem an Pelvevel, nie Dokumentinhalte.",
            "Only for licence checks the app sends licence ID, Odoo address, device ID, machine ID, version and operating system to Pelvevel – never document contents.")));

        var schaltflaechen = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(3, 12, 3, 3) };
        var kopie = new Button { Text = Texte.T("Lizenz kopieren", "Copy licence"), AutoSize = true };
        // The licence text is built at click time, so it reflects the services as they are when
        // the button is pressed.
        kopie.Click += (_, _) => Clipboard.SetText(LizenzText(app));
        var schliessen = new Button { Text = Texte.T("Schließen", "Close"), AutoSize = true, DialogResult = DialogResult.OK };
        schaltflaechen.Controls.AddRange([kopie, schliessen]);
        panel.Controls.Add(schaltflaechen);
        Controls.Add(panel);
        // Enter triggers Close, which closes the dialog with DialogResult.OK.
        AcceptButton = schliessen;
    }

    /// <summary>
    /// Creates a LinkLabel whose whole text is the link. A click hands the target, whether a web,
    /// mailto or tel URI, to TrayKontext.Oeffnen.
    /// </summary>
    private static LinkLabel Link(string anzeige, string url)
    {
        var link = new LinkLabel { Text = anzeige, AutoSize = true, Margin = new Padding(3, 1, 3, 1) };
        link.LinkClicked += (_, _) => TrayKontext.Oeffnen(url);
        return link;
    }

    /// <summary>Lizenzstatus für Service-Desk-Anfragen – ohne Dokumentinhalte.</summary>
    private static string LizenzText(TrayKontext app)
    {
        // The header holds the product, app version, Windows version and ungrouped machine ID. Its
        // labels are plain German strings whatever the display language.
        var zeilen = new StringBuilder($"{Texte.Produkt} {TrayKontext.AppVersion}, Windows {Environment.OSVersion.Version}\nMaschinen-ID: {app.MaschinenIdAnzeige}\n");
        foreach (var dienst in app.Dienste)
        {
            // Each service line carries the raw status code rather than translated text, so the
            // recipient sees the exact value.
            zeilen.Append($"Odoo: {dienst.Kopplung.Base}, Status: {dienst.Zustand.LizenzStatus}");
            // Unlike the dialog view, this text includes the full licence ID and an ISO-style
            // yyyy-MM-dd end date.
            if (dienst.Lizenz?.Claims is { } claims)
                zeilen.Append($", Lizenz-ID: {claims.GetProperty("lizenz_id").GetString()}, Produkt: {claims.GetProperty("produkt").GetString()}, "
                             + $"gültig bis: {Texte.LetzterTag(claims.GetProperty("gueltig_bis").GetInt64()):yyyy-MM-dd}, Geräte: {claims.GetProperty("geraete_grenze").GetInt64()}");
            // Each service ends its own line, even when it has no claims to append.
            zeilen.AppendLine();
        }
        return zeilen.ToString();
    }

    /// <summary>
    /// Pairs of display text and target URL for the web links placed below the version block.
    /// </summary>
    private static readonly (string Anzeige, string Url)[] Seiten =
    [
        ("www.anbieter-at.example", "https://www.anbieter-at.example"),
        ("www.anbieter-eu.example", "https://www.anbieter-eu.example"),
        ("www.netzdienst.example", "https://www.netzdienst.example"),
        ("www.schutzloesung.example", "https://www.schutzloesung.example"),
        ("www.flottendienst.example", "https://www.flottendienst.example")
    ];

    /// <summary>
    /// Support contacts given as mailto and tel URIs, so clicking them hands off to the system's
    /// mail or phone handler.
    /// </summary>
    private static readonly (string Anzeige, string Url)[] Support =
    [
        ("support@anbieter-eu.example", "mailto:support@anbieter-eu.example"),
        ("AT +43 1 000 00 00", "tel:+4310000000"),
        ("DE +49 30 000 000 000", "tel:+4930000000000"),
        ("UK +44 0000 00 00 00", "tel:+440000000000")
    ];
}
