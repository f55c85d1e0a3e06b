/*
 * Finds WIA scanners through the Windows scanning API, scans a batch of pages as JPEG files into a
 * fresh temp folder and turns them into PDF bytes via JpegPdf. AusfuehrenAsync first calls
 * GeraeteAsync, which probes every device and caches the list in Zuletzt, then picks a reachable
 * device, lets Quelle choose the paper source, configures it and scans. The returned Ergebnis
 * keeps the page file paths on disk, so Verkleinern, which re-reads them, must run before
 * Aufraeumen deletes them.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Windows.Devices.Enumeration;
using Windows.Devices.Scanners;
using Windows.Storage;
using Pelvevel.Bruecke.Kern;
using Pelvevel.Bruecke.Kern.Ablage;

namespace Pelvevel.Bruecke.Windows;

/// <summary>
/// Scannen über das Windows-Scanning-Framework (WIA-Treiber, Duplex + automatischer
/// Einzug). Seiten werden als JPEG abgelegt, fertige PDF-Bytes zurückgegeben.
/// </summary>
public static class Scannen
{
    /// <summary>
    /// Capability flags come from probing the device; an unreachable device is recorded with all
    /// three flags false and Erreichbar false.
    /// </summary>
    public sealed record Geraet(string Id, string Name, bool Einzug, bool Duplex, bool Flachbett,
        bool Erreichbar = true);
    /// <summary>
    /// Fingerprint of the last logged device list, so the log line is only written when
    /// reachability or capabilities change.
    /// </summary>
    private static string? _letzterStand;
    /// <summary>
    /// Set by each GeraeteAsync call, including the partial list when enumeration itself fails.
    /// </summary>
    public static IReadOnlyList<Geraet> Zuletzt { get; private set; }

    /// <summary>
    /// Opens every enumerated device with a 20-second limit, so one sleeping network scanner cannot
    /// block the search; failing devices stay in the list as unreachable, with a reason used only
    /// for logging.
    /// </summary>
    public static async Task<List<Geraet>> GeraeteAsync()
    {
        var geraete = new List<Geraet>();
        var gruende = new Dictionary<string, string>();
        try
        {
            var sammlung = await DeviceInformation.FindAllAsync(ImageScanner.GetDeviceSelector());
            foreach (var info in sammlung)
            {
                try
                {
                    var ziel = await ImageScanner
                        .FromIdAsync(info.Id)
                        .AsTask()
                        .WaitAsync(TimeSpan.FromSeconds(20));
                    // A null scanner is treated like a failed open, with its own log reason.
                    if (ziel is null)
                    {
                        geraete.Add(new Geraet(info.Id, info.Name, false, false, false, Erreichbar: false));
                        gruende[info.Id] = "kein WIA-Zugriff";
                        continue;
                    }
                    var mitEinzug = ziel.IsScanSourceSupported(ImageScannerScanSource.Feeder);
                    // Duplex is only reported when a feeder exists, since it is read from the
                    // feeder configuration.
                    var duplex = mitEinzug && ziel.FeederConfiguration.CanScanDuplex;
                    var flachbett = ziel.IsScanSourceSupported(ImageScannerScanSource.Flatbed);
                    geraete.Add(new Geraet(info.Id, info.Name, mitEinzug, duplex, flachbett));
                }
                catch (Exception fehler)
                {
                    geraete.Add(new Geraet(info.Id, info.Name, false, false, false, Erreichbar: false));
                    // The reason is either the timeout text or the exception type plus its HResult
                    // as eight hex digits, e.g. "COMException 0x80004005".
                    gruende[info.Id] = fehler is TimeoutException ? "antwortet nicht (20 s)" :
                        fehler.GetType().Name + " 0x" + fehler.HResult.ToString("X8");
                }
            }
        }
        catch (Exception fehler)
        {
            // Enumeration failure returns whatever was collected so far, without touching the
            // fingerprint or running the diagnosis.
            Protokoll.Fehler($"Scanner-Suche (WIA): {fehler.GetType().Name} 0x{fehler.HResult:X8} {fehler.Message}");
            Zuletzt = geraete;
            return geraete;
        }
        // One entry per device, e.g. "id:TrueTrueFalseTrue"; any change in order, flags or
        // reachability yields a new string.
        string stand = string.Join("|", geraete.Select(
            g => $"{g.Id}:{g.Einzug}{g.Duplex}{g.Flachbett}{g.Erreichbar}"));
        Zuletzt = geraete;
        if (stand != _letzterStand)
        {
            _letzterStand = stand;
            Protokoll.Info(geraete.Count == 0
                ? "Scanner (WIA): keiner gefunden"
                : "Scanner (WIA): " + string.Join("; ", geraete.Select(g =>
                    g.Name + (g.Erreichbar
                        ? $" [Einzug {(g.Einzug ? "ja" : "nein")}, Duplex {(g.Duplex ? "ja" : "nein")}, Flachbett {(g.Flachbett ? "ja" : "nein")}]"
                        : " [derzeit nicht erreichbar: " + (gruende.GetValueOrDefault(g.Id) ?? "?") + "; ohne Fähigkeiten gemeldet]"))));
            // The diagnosis runs only when the list is empty and differs from the last logged
            // state, so repeated empty searches do not repeat it.
            if (geraete.Count == 0)
                await DiagnoseAsync();
        }
        return geraete;
    }

    /// <summary>
    /// Gerät ohne WIA-Eintrag: findet Windows das Gerät überhaupt? Meldet „keinen Scanner“ sonst
    /// oft nur die Suche nach der WIA-Geräteklasse ins Leere (Netzwerkgerät ohne WSD/eSCL,
    /// Treiber zeigt sich unter „Bildverarbeitungsgeräte“, aber nicht als Scanner).
    /// </summary>
    private static async Task DiagnoseAsync()
    {
        try
        {
            // Queries all devices of one fixed device class, asking also for the Present property
            // so disconnected devices can be marked.
            var gesamt = await DeviceInformation.FindAllAsync(
                "System.Devices.ClassGuid:=\"{6bdd1fc6-810f-11d0-bec7-08002be2092f}\"",
                (IEnumerable<string>)["System.Devices.Present"],
                DeviceInformationKind.Device);
            // A device is marked as not connected only when Present exists and is false; a missing
            // property leaves it unmarked.
            Protokoll.Info(gesamt.Count == 0
                ? "Scanner-Diagnose: kein Gerät der Klasse „Bildverarbeitungsgeräte“ installiert (kein Scannertreiber; Netzwerkscanner unter Einstellungen → Drucker & Scanner hinzufügen)"
                : "Scanner-Diagnose: Bildverarbeitungsgeräte ohne WIA-Scanfunktion: " +
                  string.Join("; ", gesamt.Select(g =>
                      g.Name + (g.Properties.TryGetValue("System.Devices.Present", out var p) && p is bool a && !a ? " (nicht verbunden)" : ""))));
        }
        catch (Exception fehler) { Protokoll.Info("Scanner-Diagnose nicht möglich: " + fehler.Message); }
    }

    /// <summary>
    /// Dpi is the resolution the scanner actually reported, used later by Verkleinern to compute
    /// scale factors.
    /// </summary>
    public sealed record Ergebnis(byte[] Pdf, int Seiten, List<string> Einzelbilder, double Dpi = 300);

    /// <summary>Scannt einen Stapel; jede Seite ein JPEG im Temp-Ordner, Bilder anschließend löschbar.</summary>
    public static async Task<Ergebnis> AusfuehrenAsync(
        string? scannerId, bool duplex, string farbe, int dpi, CancellationToken ct, string? papierzufuhr = null)
    {
        // A fresh search each time, so the choice reflects the devices currently reachable.
        var geraete = await GeraeteAsync();
        if (geraete.Count == 0) throw new BrueckenFehler("kein_scanner", "Kein WIA-Scanner gefunden");
        string? standard = Konfiguration.StandardScanner.Inhalt;
        // Gemeldet, aber nicht erreichbar (Netzgerät schläft, Ruhezustand). Melden, damit der
        // Aufrufer warten kann — still ausweichen würde das falsche Gerät scannen.
        if (geraete.All(x => !x.Erreichbar))
            throw new BrueckenFehler("scanner_fehler",
                "Scanner antwortet nicht (eingeschaltet? im Netz?)");
        // From here only reachable devices count; a requested device that is known but asleep ends
        // in the error below.
        geraete = geraete.Where(x => x.Erreichbar).ToList();
        // Order of choice: exact Id, then name equal to the requested value, then the configured
        // default by name or Id, then the first reachable device.
        var ausgewaehlt = geraete.FirstOrDefault(x => x.Id == scannerId)
            ?? geraete.FirstOrDefault(x => scannerId is not null && x.Name == scannerId)
            ?? geraete.FirstOrDefault(x => standard.Length > 0 && (x.Name == standard || x.Id == standard))
            ?? geraete[0];
        // A requested scanner that matched neither Id nor name is an error rather than a silent
        // switch to another device.
        if (scannerId is not null && ausgewaehlt.Id != scannerId && geraete.All(x => x.Name != scannerId))
            throw new BrueckenFehler("kein_scanner", "Angeforderter Scanner nicht vorhanden");

        var ziel = await ImageScanner.FromIdAsync(ausgewaehlt.Id)
            ?? throw new BrueckenFehler("scanner_fehler", "Scanner nicht verfügbar");
        // Quelle throws if an explicitly requested source is missing, before any folder is
        // created.
        ImageScannerScanSource quelle = Quelle(papierzufuhr, ausgewaehlt.Einzug, ausgewaehlt.Flachbett, duplex);
        // Any value other than "farbe" or "sw" gives grayscale.
        var modus = farbe switch
        {
            "farbe" => ImageScannerColorMode.Color,
            "sw" => ImageScannerColorMode.Monochrome,
            _ => ImageScannerColorMode.Grayscale,
        };
        // Stays at the requested value for the Default source, which gets no configuration.
        double reellDpi = dpi;
        if (quelle == ImageScannerScanSource.Feeder)
        {
            var zufuhr = ziel.FeederConfiguration;
            // An unsupported colour mode keeps the device's current mode instead of failing.
            if (zufuhr.IsColorModeSupported(modus)) zufuhr.ColorMode = modus;
            zufuhr.DesiredResolution = new ImageScannerResolution { DpiX = dpi, DpiY = dpi };
            zufuhr.Format = ImageScannerFormat.Jpeg;
            if (zufuhr.CanScanDuplex) zufuhr.Duplex = duplex;
            // Zero tells the feeder to scan every page in the stack rather than stopping at a
            // count.
            zufuhr.MaxNumberOfPages = 0;
            // The device may round the requested resolution, e.g. 300 asked and 600 granted, so
            // the granted value is kept for the PDF page size.
            reellDpi = zufuhr.ActualResolution.DpiX;
        }
        else if (quelle == ImageScannerScanSource.Flatbed)
        {
            var flach = ziel.FlatbedConfiguration;
            if (flach.IsColorModeSupported(modus)) flach.ColorMode = modus;
            flach.DesiredResolution = new ImageScannerResolution { DpiX = dpi, DpiY = dpi };
            flach.Format = ImageScannerFormat.Jpeg;
            reellDpi = flach.ActualResolution.DpiX;
        }

        // A new GUID folder per scan keeps concurrent or repeated scans apart; Aufraeumen relies
        // on the "PelvevelHB" part of this path.
        string ordner = Path.Combine(Path.GetTempPath(), "PelvevelHB", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        var ordnerDatei = await StorageFolder.GetFolderFromPathAsync(ordner);
        try
        {
            ImageScannerScanResult ergebnis;
            try
            {
                // Cancellation through ct surfaces as OperationCanceledException and becomes the
                // "abgebrochen" error.
                ergebnis = await ziel.ScanFilesToFolderAsync(quelle, ordnerDatei).AsTask(ct);
            }
            catch (OperationCanceledException)
            {
                throw new BrueckenFehler("abgebrochen", null);
            }
            catch (Exception fehler) when (fehler.HResult == unchecked((int)0x80210003))
            {
                throw new BrueckenFehler("papier_fehlt", "Kein Papier im Einzug");
            }
            catch (Exception fehler) when (fehler.HResult is unchecked((int)0x80210002)
                                                          or unchecked((int)0x80210006))
            {
                throw new BrueckenFehler("scanner_belegt", fehler.Message);
            }
            catch (Exception fehler)
            {
                throw new BrueckenFehler("scanner_fehler", fehler.Message);
            }
            // Zero files after a successful call is reported the same way as an empty feeder.
            var dateien = ergebnis.ScannedFiles.Select(f => f.Path).ToList();
            if (dateien.Count == 0)
                throw new BrueckenFehler("papier_fehlt", "Keine Seite gescannt");
            // A reported resolution of zero falls back to the requested dpi.
            double richtigerDpi = reellDpi > 0 ? reellDpi : dpi;
            return new Ergebnis(BildernZuPdf(dateien, richtigerDpi), dateien.Count, dateien, richtigerDpi);
        }
        catch
        {
            // On any failure the folder and partial pages are removed; on success they stay for
            // the caller.
            try { Directory.Delete(ordner, true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Deletes each page, then each distinct parent folder whose path contains "PelvevelHB", so
    /// folders outside the scan temp area are left in place; errors are ignored.
    /// </summary>
    public static void Aufraeumen(IReadOnlyList<string> bilder)
    {
        foreach (var bild in bilder)
            try { File.Delete(bild); } catch { }
        foreach (var ordner in bilder.Select(Path.GetDirectoryName).Distinct())
            try { if (ordner is not null && ordner.Contains("PelvevelHB")) Directory.Delete(ordner, true); }
            catch { }
    }

    /// <summary>
    /// Baut aus dem Ergebnis ein PDF unter der Grenze: Stufe für Stufe Qualität und DPI senken
    /// und alle Bilder neu kodieren, bis es passt (sonst bleibt die letzte Stufe).
    /// </summary>
    public static byte[] Verkleinern(Ergebnis e, int grenze)
    {
        // If every stage stays above grenze, the result of the last stage is returned, not the
        // original.
        byte[] pdf = e.Pdf;
        (long q, double dpi)[] versuche =
        [
            (75, e.Dpi),
            (55, e.Dpi),
            (60, Math.Min(e.Dpi, 200)),
            (50, Math.Min(e.Dpi, 150)),
        ];
        // Each stage re-encodes all pages from the original files, so the losses of earlier stages
        // do not add up.
        foreach (var (qualitaet, dpi) in versuche)
        {
            // Scale relative to the scan, e.g. a 300 dpi scan at the 150 stage gives 0.5; a scan
            // already below 150 gives 1 and only quality drops.
            double faktor = dpi / e.Dpi;
            pdf = JpegPdf.Erzeugen(e.Einzelbilder.Select(b => NeuKodieren(b, qualitaet, faktor)).ToList(), dpi);
            if (pdf.Length <= grenze) break;
        }
        return pdf;
    }

    private static byte[] NeuKodieren(string datei, long qualitaet, double faktor)
    {
        using var quelle = Image.FromFile(datei);
        // Rounded and kept at least one pixel, e.g. 2480×3508 at factor 0.5 gives 1240×1754.
        int breite = Math.Max(1, (int)Math.Round(quelle.Width * faktor));
        int hoehe = Math.Max(1, (int)Math.Round(quelle.Height * faktor));
        using var bild = new Bitmap(quelle, breite, hoehe);
        // Uses the installed JPEG encoder so that the quality parameter can be passed.
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var args = new EncoderParameters(1);
        args.Param[0] = new EncoderParameter(Encoder.Quality, qualitaet);
        using var ausgabe = new MemoryStream();
        bild.Save(ausgabe, codec, args);
        return ausgabe.ToArray();
    }

    /// <summary>
    /// Welche Papierzufuhr der Scanner bekommt. „einzug“ und „flachbett“ verlangen die jeweilige
    /// Zufuhr; sonst der Einzug, wenn einer da ist und beidseitig gescannt wird oder kein
    /// Flachbett vorhanden ist, andernfalls das Flachbett.
    /// </summary>
    public static ImageScannerScanSource Quelle(string? papierzufuhr, bool einzug, bool flachbett, bool duplex)
    {
        // An unknown or null value falls through to the automatic choice.
        switch (papierzufuhr)
        {
            case "einzug":
                if (!einzug) throw new BrueckenFehler("scanner_fehler", "Der Scanner hat keinen automatischen Einzug");
                return ImageScannerScanSource.Feeder;
            case "flachbett":
                if (!flachbett) throw new BrueckenFehler("scanner_fehler", "Der Scanner hat kein Flachbett");
                return ImageScannerScanSource.Flatbed;
            default:
                // E.g. feeder and flatbed without duplex picks the flatbed, a feeder without
                // flatbed picks the feeder, and a device with neither gets Default.
                return einzug && (duplex || !flachbett) ? ImageScannerScanSource.Feeder
                     : flachbett ? ImageScannerScanSource.Flatbed
                     : ImageScannerScanSource.Default;
        }
    }

    /// <summary>Bilddateien → PDF aus den fertigen JPEG-Streams, DPI wie gescannt, Seite passend zum Bild.</summary>
    public static byte[] BildernZuPdf(IEnumerable<string> bilder, double dpi = 200) =>
        JpegPdf.Erzeugen(bilder.Select(File.ReadAllBytes), dpi);
}
