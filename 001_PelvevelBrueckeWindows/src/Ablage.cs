/*
 * Saves a byte payload under a chosen folder, optionally in year/month subfolders. It writes a
 * temporary file and then moves it into place, records the final path in a ten-entry recent list,
 * and turns IO failures into BrueckenFehler codes.
 */
using Pelvevel.Bruecke.Kern.Ablage;

namespace Pelvevel.Bruecke.Windows;

public static class Ablage
{
    /// <summary>Letzte gespeicherte Dateien (flüchtig, höchstens 10), damit der Benutzer sie wiederfindet. Wird bei
    /// jedem Speichern gefüllt (nur der Pfad, kein Inhalt).</summary>
    public static readonly List<string> Zuletzt = new();

    public static string Speichern(byte[] daten, string ordner, bool unterordnerNachDatum, string dateiname,
        string formular, string endung = ".pdf")
    {
        var jetzt = DateTime.Now;
        // Uses the four-digit year and the two-digit month, so a save in March lands in
        // ordner\<year>\03.
        if (unterordnerNachDatum) ordner = Path.Combine(ordner, jetzt.ToString("yyyy"), jetzt.ToString("MM"));
        try { Directory.CreateDirectory(ordner); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new BrueckenFehler("speichern_fehlt", ex.Message); }
        var name = Dateiname.Bereinigen(dateiname, formular, jetzt);
        var ziel = Dateiname.FreierPfad(ordner, name, endung, File.Exists)
                   ?? throw new BrueckenFehler("speichern_fehlt", "Pfad zu lang");
        // Writing to a uniquely suffixed temp file first, such as name.pdf.1a2b3c4d.tmp, means
        // ziel never holds a half-written file.
        var temp = $"{ziel}.{Guid.NewGuid().ToString("N")[..8]}.tmp";
        try { File.WriteAllBytes(temp, daten); File.Move(temp, ziel); }
        catch (IOException e) when ((e.HResult & 0xFFFF) is 39 or 112)
        { TryDelete(temp); throw new BrueckenFehler("datentraeger_voll", e.Message); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { TryDelete(temp); throw new BrueckenFehler("speichern_fehlt", ex.Message); }
        // The newest path goes first, and an eleventh entry is dropped.
        lock (Zuletzt) { Zuletzt.Insert(0, ziel); if (Zuletzt.Count > 10) Zuletzt.RemoveAt(10); }
        return ziel;
    }

    private static void TryDelete(string p) { try { File.Delete(p); } catch { } }
}
