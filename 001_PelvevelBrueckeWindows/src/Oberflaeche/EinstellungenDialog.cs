/*
 * Builds the settings window as four tab pages, each bound directly to Konfiguration. Every
 * control reads its current value and its Gesperrt flag when the page is built, and each settings
 * change is written back at once through Konfiguration.Setzen as a value name plus a subkey. The
 * pairing tab redraws itself from app.Dienste every two seconds and passes add, unpair and
 * licence-ID actions to TrayKontext and the Brueckendienst objects. The scan tab fills its scanner
 * list in the background. Testseite writes a one-page PDF by hand for checking direct printing.
 */
using System.Drawing;

namespace Pelvevel.Bruecke.Windows.Oberflaeche;

/// Einstellungen: Kopplungen (mit Trennen), PDF-Ablage je Formular, Scan.
internal sealed class EinstellungenDialog : Form
{
    /// <summary>
    /// reiter picks the tab shown first and is clamped to 0..3, so 7 opens General and -1 opens
    /// Pairings.
    /// </summary>
    public EinstellungenDialog(TrayKontext app, int reiter)
    {
        Text = Texte.T("Einstellungen – " + Texte.ProduktName, "Settings – " + Texte.ProduktName);
        Width = 760; Height = 560; StartPosition = FormStartPosition.CenterScreen;
        Font = SystemFonts.MessageBoxFont;
        AutoScaleMode = AutoScaleMode.Dpi;
        Icon = Symbol.Erzeugen(true, 32); // gefordertes 32px-Element der Multi-Size-.ico
        var reiterControl = new TabControl { Dock = DockStyle.Fill };
        reiterControl.TabPages.Add(Kopplungen(app));
        reiterControl.TabPages.Add(DruckAblage());
        reiterControl.TabPages.Add(Scan());
        reiterControl.TabPages.Add(Allgemein());
        reiterControl.SelectedIndex = Math.Clamp(reiter, 0, reiterControl.TabCount - 1);
        Controls.Add(reiterControl);
    }

    /// <summary>
    /// Each row's Tag holds its Brueckendienst, which is how Unpair and Licence ID find the service
    /// to act on.
    /// </summary>
    private static TabPage Kopplungen(TrayKontext app)
    {
        // Die Liste lebt mit dem Reiter: neu zum Zeigen, Poller läuft mit, endet beim Schließen.
        var seite = new TabPage(Texte.T("Kopplungen", "Pairings"));
        var liste = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false,
        };
        liste.Columns.Add(Texte.T("Gerät", "Device"), 170);
        liste.Columns.Add("Odoo", 190);
        liste.Columns.Add(Texte.T("Zustand", "State"), 200);
        liste.Columns.Add(Texte.T("Lizenz gültig bis", "Licence valid until"), 140);
        void Zeichnen()
        {
            // The list is rebuilt from scratch on every tick; the selected pairing is selected again,
            // so Unpair and Licence ID still act on it.
            var gewaehlt = liste.SelectedItems.Count > 0 ? liste.SelectedItems[0].Tag : null;
            liste.Items.Clear();
            foreach (var d in app.Dienste)
            {
                var z = d.Zustand;
                // With no licence date a dash is shown; otherwise the date is formatted dd.MM.yyyy
                // in German or dd/MM/yyyy otherwise, with a demo suffix only when LizenzArt is
                // exactly "demo".
                var bis = z.LizenzBis is { } datum
                    ? datum.ToString(Texte.Deutsch ? "dd.MM.yyyy" : "dd/MM/yyyy")
                      + (z.LizenzArt == "demo" ? Texte.T(" (Demo)", " (demo)") : "")
                    : "–";
                // The reselect compares object references, so a service that has left app.Dienste
                // just leaves nothing selected.
                liste.Items.Add(new ListViewItem([z.Name, z.Base, z.Text, bis]) { Tag = d }).Selected = d == gewaehlt;
            }
        }
        Zeichnen();
        // A Windows Forms timer ticks on the UI thread, so Zeichnen may touch the ListView
        // directly.
        var t = new System.Windows.Forms.Timer { Interval = 2000 };
        t.Tick += (_, _) => Zeichnen();
        t.Start();
        // Ties the timer to the page's lifetime; without this it would keep redrawing after the
        // dialog is gone.
        seite.Disposed += (_, _) => t.Dispose();

        var werkzeuge = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        var koppeln = new Button
        {
            Text = Texte.T("Hinzufügen …", "Add …"), AutoSize = true,
            Enabled = Konfiguration.WeitereServer.Inhalt || app.Dienste.Count == 0,
        };
        // Redraws right after the modal setup dialog closes instead of waiting up to two seconds
        // for the next tick.
        koppeln.Click += (_, _) => { using (var einrichtung = new EinrichtungDialog(app, false)) einrichtung.ShowDialog(); Zeichnen(); };
        var trennen = new Button { Text = Texte.T("Trennen", "Unpair"), AutoSize = true };
        trennen.Click += async (_, _) =>
        {
            // Does nothing when no row is selected.
            if (liste.SelectedItems.Count == 0 || liste.SelectedItems[0].Tag is not Brueckendienst d) return;
            if (MessageBox.Show(
                    Texte.T("Kopplung mit " + d.Kopplung.Base + " trennen?", "Unpair from " + d.Kopplung.Base + "?"),
                    "", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                // The list is redrawn only after unpairing has finished.
                await app.TrennenAsync(d);
                Zeichnen();
            }
        };
        // Disabled when the licence ID is a locked value.
        var licenceId = new Button { Text = Texte.T("Lizenz-ID …", "Licence ID …"), AutoSize = true, Enabled = !Konfiguration.LizenzId.Gesperrt };
        licenceId.Click += (_, _) =>
        {
            if (liste.SelectedItems.Count == 0 || liste.SelectedItems[0].Tag is not Brueckendienst d) return;
            using var dialog = new Form
            {
                Text = Texte.T("Lizenz-ID", "Licence ID"), Width = 420, Height = 170,
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, Font = SystemFonts.MessageBoxFont,
            };
            var flaeche = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                Padding = new Padding(12),
            };
            // new Uri needs Base to be an absolute address; only its host name is shown in the
            // prompt.
            flaeche.Controls.Add(new Label
            {
                Text = Texte.T("Lizenz-ID für", "Licence ID for") + " " + new Uri(d.Kopplung.Base).Host + ":",
                AutoSize = true,
            });
            var feld = new TextBox { Width = 360, UseSystemPasswordChar = true };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
            flaeche.Controls.AddRange([feld, ok]);
            dialog.Controls.Add(flaeche);
            dialog.AcceptButton = ok;
            // Blank or whitespace-only input is ignored; otherwise the text is stored as typed and
            // the service is asked to check its licence again.
            if (dialog.ShowDialog() == DialogResult.OK && feld.Text.Trim().Length > 0)
            {
                Konfiguration.LizenzIdSetzen(d.Kopplung.Base, feld.Text);
                d.LizenzNeuPruefen();
            }
        };
        werkzeuge.Controls.AddRange([koppeln, trennen, licenceId]);
        // When further servers are not allowed, a note says the setting is managed.
        if (!Konfiguration.WeitereServer.Inhalt)
            werkzeuge.Controls.Add(Gestaltung.Hinweis(Gestaltung.VerwaltetText, 500));
        seite.Controls.Add(liste);
        seite.Controls.Add(werkzeuge);
        return seite;
    }

    /// <summary>
    /// One table row per form type: name, mode, read-only folder path and browse button.
    /// </summary>
    private static TabPage DruckAblage()
    {
        // Grid statt Flow: ein Formular mit langem Namen kann sonst Spalten aus dem Raster schieben.
        var seite = new TabPage(Texte.T("PDF-Ablage", "PDF storage"));
        var zellen = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 4, AutoScroll = true,
            Padding = new Padding(8),
        };
        zellen.Controls.Add(new Label { Text = Texte.T("Formular", "Form"), AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) });
        zellen.Controls.Add(new Label { Text = Texte.T("Modus", "Mode"), AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) });
        zellen.Controls.Add(new Label { Text = Texte.T("Ordner", "Folder"), AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) });
        // The empty fourth header cell keeps the column count at four, so every form row starts in
        // the first column.
        zellen.Controls.Add(new Label());
        // modi and anzeigen are parallel: combo index i stores modi[i].
        string[] modi = ["nur_drucken", "drucken_und_speichern", "nur_speichern"];
        string[] anzeigen = [Texte.T("Nur drucken", "Print only"), Texte.T("Drucken und speichern", "Print and save"), Texte.T("Nur speichern", "Save only")];
        foreach (var typ in Konfiguration.Formulartypen)
        {
            var modus = Konfiguration.DruckModus(typ);
            var ordner = Konfiguration.DruckOrdner(typ);
            zellen.Controls.Add(new Label { Text = Konfiguration.Anzeige(typ), AutoSize = true, Anchor = AnchorStyles.Left });
            var auswahl = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170, Enabled = !modus.Gesperrt };
            auswahl.Items.AddRange(anzeigen);
            // An unknown or missing mode gives IndexOf -1, so Max selects index 0, Print only;
            // this is set before the handler is attached, so building the page writes nothing.
            auswahl.SelectedIndex = Math.Max(0, Array.IndexOf(modi, modus.Inhalt));
            // Choosing the second entry stores "drucken_und_speichern" as Mode under Print\
            // followed by the form type.
            auswahl.SelectedIndexChanged += (_, _) => Konfiguration.Setzen("Mode", modi[auswahl.SelectedIndex], @"Print\" + typ);
            // The path changes only through the folder dialog below.
            var pfad = new TextBox { Text = ordner.Inhalt, Width = 300, ReadOnly = true };
            var waehlen = new Button { Text = "…", Width = 32, Enabled = !ordner.Gesperrt };
            waehlen.Click += (_, _) =>
            {
                using var dialog = new FolderBrowserDialog { SelectedPath = pfad.Text, Description = Konfiguration.Anzeige(typ) };
                if (dialog.ShowDialog() == DialogResult.OK) { pfad.Text = dialog.SelectedPath; Konfiguration.Setzen("Folder", dialog.SelectedPath, @"Print\" + typ); }
            };
            zellen.Controls.AddRange([auswahl, pfad, waehlen]);
            // The tooltip goes on the mode box when either the mode or the folder is locked.
            if (modus.Gesperrt || ordner.Gesperrt)
                new ToolTip().SetToolTip(auswahl, Gestaltung.VerwaltetText);
        }
        seite.Controls.Add(zellen);
        return seite;
    }

    private static TabPage Scan()
    {
        // Checked is set before the handler is attached, so only user toggles write the value name
        // under Scan.
        static CheckBox Schalter(string text, Wert<bool> w, string name)
        {
            var c = new CheckBox { Text = text + (w.Gesperrt ? " (" + Gestaltung.VerwaltetText + ")" : ""), Checked = w.Inhalt, AutoSize = true, Enabled = !w.Gesperrt };
            c.CheckedChanged += (_, _) => Konfiguration.Setzen(name, c.Checked, "Scan");
            return c;
        }
        var seite = new TabPage(Texte.T("Scan", "Scan"));
        var scanzellen = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12), WrapContents = false };
        scanzellen.Controls.Add(Schalter(Texte.T("Gescannte Seiten zusätzlich lokal speichern", "Also save scanned pages locally"), Konfiguration.ScanKopie, "Copy"));
        scanzellen.Controls.Add(Schalter(Texte.T("Nur lokal speichern, nicht zu Odoo hochladen", "Save locally only, do not upload to Odoo"), Konfiguration.ScanNurLokal, "OnlyLocal"));
        scanzellen.Controls.Add(Schalter(Texte.T("Zusätzlich Einzelseiten als JPEG", "Additionally single pages as JPEG"), Konfiguration.ScanEinzelseiten, "SinglePages"));
        var scanOrdner = Konfiguration.ScanOrdner;
        var scanzeile = new FlowLayoutPanel { AutoSize = true };
        var scanpfad = new TextBox { Text = scanOrdner.Inhalt, Width = 420, ReadOnly = true };
        var scanwahl = new Button { Text = "…", Width = 32, Enabled = !scanOrdner.Gesperrt };
        scanwahl.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = scanpfad.Text };
            // Same value name Folder as the print folders, but under the Scan subkey.
            if (dialog.ShowDialog() == DialogResult.OK) { scanpfad.Text = dialog.SelectedPath; Konfiguration.Setzen("Folder", dialog.SelectedPath, "Scan"); }
        };
        scanzeile.Controls.AddRange([new Label { Text = Texte.T("Ordner:", "Folder:"), AutoSize = true, Anchor = AnchorStyles.Left }, scanpfad, scanwahl]);
        scanzellen.Controls.Add(scanzeile);
        var standard = Konfiguration.StandardScanner;
        // Die Scanner werden im Hintergrund ermittelt und danach in die Auswahl eingetragen.
        var scanner = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420, Enabled = !standard.Gesperrt };
        scanzellen.Controls.Add(new Label { Text = Texte.T("Standard-Scanner:", "Default scanner:"), AutoSize = true, Margin = new Padding(3, 10, 3, 0) });
        scanzellen.Controls.Add(scanner);
        // Erst suchen, wenn die Auswahl ein Fenster hat: ohne es wirft BeginInvoke, und die Liste bliebe leer.
        EventHandler? suchen = null;
        // The handler removes itself on first use, so a recreated handle cannot start a second
        // search and add the entries twice; the search runs on the thread pool and BeginInvoke
        // returns to the UI thread.
        scanner.HandleCreated += suchen = (_, _) => { scanner.HandleCreated -= suchen; _ = Task.Run(async () =>
        {
            var geraete = await Scannen.GeraeteAsync();
            scanner.BeginInvoke(() =>
            {
                // Index 0 is the placeholder for the first scanner found and is stored as an empty
                // string.
                scanner.Items.Add(Texte.T("(erster gefundener)", "(first found)"));
                foreach (var g in geraete) scanner.Items.Add(g.Name);
                // A stored default that is not among the devices found falls back to the
                // placeholder.
                scanner.SelectedItem = geraete.Any(s => s.Name == standard.Inhalt) ? standard.Inhalt : scanner.Items[0];
                // Attached only after filling and the first selection, so loading the list does
                // not write the setting.
                scanner.SelectedIndexChanged += (_, _) => Konfiguration.Setzen("DefaultScanner", scanner.SelectedIndex == 0 ? "" : (string)scanner.SelectedItem, "Scan");
            });
        }); };
        seite.Controls.Add(scanzellen);
        return seite;
    }

    /// <summary>
    /// Autostart and Language are written with an empty subkey, unlike the Print and Scan values.
    /// </summary>
    private static TabPage Allgemein()
    {
        var seite = new TabPage(Texte.T("Allgemein", "General"));
        var allgemeinzellen = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12), WrapContents = false };
        var autostart = Konfiguration.Autostart;
        var autostartschalter = new CheckBox
        {
            Text = Texte.T("Mit der Windows-Anmeldung starten", "Start with Windows sign-in") + (autostart.Gesperrt ? " (" + Gestaltung.VerwaltetText + ")" : ""),
            Checked = autostart.Inhalt, AutoSize = true, Enabled = !autostart.Gesperrt,
        };
        autostartschalter.CheckedChanged += (_, _) => Konfiguration.Setzen("Autostart", autostartschalter.Checked, "");
        allgemeinzellen.Controls.Add(autostartschalter);
        var sprache = Konfiguration.Sprache;
        string[] sprachen = ["auto", "de", "en"];
        var sprachauswahl = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Enabled = !sprache.Gesperrt };
        sprachauswahl.Items.AddRange([Texte.T("Systemsprache", "System language"), "Deutsch", "English"]);
        // An unknown stored language gives index 0, the system language.
        sprachauswahl.SelectedIndex = Math.Max(0, Array.IndexOf(sprachen, sprache.Inhalt));
        sprachauswahl.SelectedIndexChanged += (_, _) => Konfiguration.Setzen("Language", sprachen[sprachauswahl.SelectedIndex], "");
        allgemeinzellen.Controls.Add(new Label { Text = Texte.T("Sprache (wirkt nach Neustart):", "Language (after restart):"), AutoSize = true, Margin = new Padding(3, 10, 3, 0) });
        allgemeinzellen.Controls.Add(sprachauswahl);
        allgemeinzellen.Controls.Add(Gestaltung.Hinweis(Texte.T("Weitere Einstellungen (Proxy, erlaubte Adressen, Protokollstufe) setzt Ihre IT per Gruppenrichtlinie.", "Further settings (proxy, allowed addresses, log level) are set by your IT via group policy."), 500));
        seite.Controls.Add(allgemeinzellen);
        return seite;
    }
}

/// Testseite (1-seitiges PDF) zum Prüfen des Direktdrucks.
internal static class Testseite
{
    /// <summary>
    /// Builds a PDF 1.4 of five objects: catalog, page list, one page, content stream and font,
    /// followed by a cross-reference table of byte offsets and a trailer. The text is kept to plain
    /// ASCII.
    /// </summary>
    public static byte[] Pdf()
    {
        string[] zeilen =
        [
            Texte.Produkt.Replace("&", "+") + " - Testseite / test page",
            $"Version {TrayKontext.AppVersion}  {DateTime.Now:yyyy-MM-dd HH:mm}",
            "Rechner / computer: " + System.Environment.MachineName,
            "Wenn Sie diese Seite lesen koennen, funktioniert der Direktdruck.",
            "If you can read this page, direct printing works.",
        ];
        // BT opens a text block with font F1 at 20 pt, the start point 60,780 and a line spacing
        // of 24.
        var stream = new System.Text.StringBuilder("BT /F1 20 Tf 60 780 Td 24 TL\n");
        for (int i = 0; i < zeilen.Length; i++)
        {
            // From the second line on, font size 12 and spacing 16 are used, so only the title is
            // large.
            if (i == 1) stream.Append("/F1 12 Tf 16 TL\n");
            // Each line is shown with Tj and T* moves to the next line. Text goes through PdfMaskieren
            // so that brackets and backslashes in names cannot end the PDF string early.
            stream.Append($"({PdfMaskieren(zeilen[i])}) Tj T*\n");
        }
        // ET closes the text. The frame is stroked with width 4: on the 595 by 842 page, 50+495 =
        // 545 and 50+742 = 792 leave 50 points on every side.
        stream.Append("ET\n0.44 0.29 0.4 RG 4 w 50 50 495 742 re S\n"); // Rahmen
        var inhalt = stream.ToString();
        // Objekte 1..5; Schriftart = eine der vierzehn Standardschriften (Helvetica/WinAnsi).
        string[] objekte =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Count 1 /Kids [3 0 R] >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
            $"<< /Length {inhalt.Length} >>\nstream\n{inhalt}endstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        ];
        var pdf = new System.Text.StringBuilder("%PDF-1.4\n");
        var versaetze = new List<int>();
        for (int i = 0; i < objekte.Length; i++)
        {
            // Since every character becomes one ASCII byte, the builder's length is the byte
            // offset: object 1 starts at 9, after "%PDF-1.4\n".
            versaetze.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objekte[i]}\nendobj\n");
        }
        var querverweis = pdf.Length;
        // Six entries for five objects. Entry 0 is the free list head with generation 65535, and
        // every entry is exactly 20 bytes, as the xref format requires.
        pdf.Append($"xref\n0 {objekte.Length + 1}\n0000000000 65535 f \n");
        foreach (var v in versaetze) pdf.Append($"{v:D10} 00000 n \n");
        // startxref gives the byte offset of the xref keyword recorded just before it was written.
        pdf.Append($"trailer\n<< /Size {objekte.Length + 1} /Root 1 0 R >>\nstartxref\n{querverweis}\n%%EOF\n");
        return System.Text.Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added before brackets are not doubled
    /// again; "a(b" becomes "a\(b".
    /// </summary>
    internal static string PdfMaskieren(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
}
