/*
 * Appends timestamped lines to one log file under a lock, rotates it to a single .1 backup once it
 * passes five million bytes, and filters lines by the configured level.
 */
namespace Pelvevel.Bruecke.Windows;

public static class Protokoll
{
    static readonly object Sperre = new();
    /// <summary>
    /// This is read once when the type initialises, while the error-only filter below is re-read on
    /// every call.
    /// </summary>
    static readonly bool Ausfuehrlich = Konfiguration.Protokollstufe.Inhalt == "debug";
    public static string Datei => Path.Combine(LizenzDatei.Ordner, "protokoll.log");

    public static void Info(string text) => Schreiben("INFO", text);
    public static void Fehler(string text) => Schreiben("FEHLER", text);
    public static void Debug(string text) { if (Ausfuehrlich) Schreiben("DEBUG", text); }

    static void Schreiben(string stufe, string text)
    {
        if (stufe == "INFO" && Konfiguration.Protokollstufe.Inhalt == "error") return;
        lock (Sperre)
        {
            try
            {
                Directory.CreateDirectory(LizenzDatei.Ordner);
                var info = new FileInfo(Datei);
                // The move overwrites any older .1 copy, so at most two log files exist.
                if (info.Exists && info.Length > 5_000_000) File.Move(Datei, Datei + ".1", true);
                File.AppendAllText(Datei, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {stufe} {text}{Environment.NewLine}");
            }
            catch (IOException) { }
        }
    }
}
