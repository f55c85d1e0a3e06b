using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Pelvevel.Bruecke.Windows.Oberflaeche;

/// <summary>Oberflächentexte, zweisprachig. Deutsch und Englisch liegen
/// hier nebeneinander.</summary>
public static class Texte
{
    /// <summary>"de" oder "en". Vorrang: die ausdrückliche Einstellung
    /// <c>Konfiguration.Sprache</c> · sonst die Sprache der
    /// Windows-Oberfläche. Ausgewertet einmal bei der Initialisierung:
    /// ein Wechsel greift nach dem Neustart.</summary>
    public static bool Deutsch { get; } = Konfiguration.Sprache.Inhalt switch
    {
        "de" => true,
        "en" => false,
        _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de",
    };

    /// <summary>
    /// Both strings are evaluated by the caller; only the choice depends on Deutsch, which is fixed
    /// at startup, so a running session never switches language.
    /// </summary>
    public static string T(string de, string en) => Deutsch ? de : en;

    // Wert eines AssemblyMetadata-Eintrags der Anwendung, sonst der Ersatz.
    private static string Meta(string schluessel, string ersatz) =>
        typeof(Texte).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .OfType<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == schluessel)?.Value ?? ersatz;

    /// <summary>Der Name des Produkts aus den Assembly-Metadaten, in
    /// Deutsch und in Englisch. Die englische Fassung fällt auf den
    /// deutschen Namen zurück.</summary>
    public static string Produkt { get; } = Meta("ProduktName", "Odoo Druck & Scan");
    /// <summary>
    /// In English this reads the ProduktNameEn metadata on every access instead of caching it. With
    /// no such entry the English UI shows the German product name. With no ProduktName entry
    /// either, it shows "Odoo Druck &amp; Scan".
    /// </summary>
    public static string ProduktName => Deutsch ? Produkt : Meta("ProduktNameEn", Produkt);

    // ------------------------------------------------------- Fehlertexte ---

    /// <summary>Meldung zu einem Fehlergrund. Unbekannte Kennungen werden
    /// unverändert zurückgegeben.</summary>
    public static string Fehlertext(string code) => code switch
    {
        "nicht_gekoppelt" => T("Nicht gekoppelt", "Not paired"),
        "getrennt" => T(
            "Kopplung wurde in Odoo getrennt", "Pairing was removed in Odoo"),
        "lizenz_id_fehlt" or "lizenz_id_erforderlich" => T(
            "Für diese Odoo-Adresse ist eine Lizenz-ID erforderlich. "
            + "Bitte Lizenz-ID eingeben (Einrichtung oder Registry LicenceId).",
            "A licence ID is required for this Odoo address. "
            + "Please enter the licence ID (setup or registry value LicenceId)."),
        "lizenz_fehlt" => T(
            "Für diese Odoo-Adresse gibt es keine Lizenz. "
            + "Bitte Lizenz anfragen (Lizenzseite).",
            "There is no licence for this Odoo address. "
            + "Please request a licence (licence page)."),
        "lizenz_abgelaufen" => T("Lizenz abgelaufen", "Licence expired"),
        "lizenz_grenze" => T(
            "Gerätegrenze der Lizenz erreicht",
            "Licence device limit reached"),
        "kontingent_erschoepft" => T(
            "Kein freier Platz im Kontingent", "No free seat in the licence pool"),
        "selbstaktivierung_aus" => T(
            "Selbstaktivierung für diese Lizenz ausgeschaltet",
            "Self-activation is disabled for this licence"),
        "enroll_token_ungueltig" => T(
            "Einschreibungsschlüssel ungültig",
            "Enrolment token invalid"),
        "lizenz_widerrufen" => T(
            "Lizenz widerrufen", "Licence revoked"),
        "lizenz_pruefung_fehlt" => T(
            "Lizenzserver zu lange nicht erreichbar",
            "Licence server unreachable for too long"),
        "lizenz_server_nicht_erreichbar" => T(
            "Lizenzserver nicht erreichbar",
            "Licence server unreachable"),
        "maschine_falsch" or "maschine_nicht_lizenziert" => T(
            "Die Lizenz ist an einen anderen Rechner gebunden. "
            + "Bitte erneuern Sie die Lizenz bei Pelvevel.",
            "The licence is bound to another computer. "
            + "Please renew the licence with Pelvevel."),
        "adresse_falsch" or "adresse_nicht_lizenziert" => T(
            "Lizenz gilt nicht für diese Odoo-Adresse",
            "Licence is not valid for this Odoo address"),
        "nonce_falsch" or "signatur_ungueltig" => T(
            "Lizenzantwort ungültig (möglicherweise gefälscht)",
            "Licence response invalid (possibly forged)"),
        "uhr_pruefen" or "zeit" => T(
            "Uhr des PCs prüfen", "Check the PC clock"),
        "nachweis_fehlt" => T(
            "Dieser Rechner ist bei Ihrem Odoo-Server nicht gekoppelt. "
            + "Bitte zuerst koppeln.",
            "This computer is not paired with your Odoo server. "
            + "Please pair it first."),
        "nachweis_ungueltig" => T(
            "Der Nachweis Ihres Odoo-Servers wurde nicht akzeptiert. "
            + "Bitte Kopplung prüfen oder neu koppeln.",
            "The proof from your Odoo server was not accepted. "
            + "Please check the pairing or pair again."),
        "adresse_nicht_erreichbar" => T(
            "Der Lizenzserver erreicht Ihren Odoo-Server nicht. "
            + "Bitte Lizenz-ID verwenden.",
            "The licence server cannot reach your Odoo server. "
            + "Please use a licence ID."),
        "lizenz_test" => T(
            "Testlizenz – im Produktivbetrieb nicht gültig",
            "Test licence – not valid in production"),
        "server" => T("Server nicht erreichbar", "Server unreachable"),
        _ => code,
    };

    /// <summary>Die Art eines Auftrags für das Protokoll; Unbekanntes bleibt, wie es ist.</summary>
    public static string Auftragsart(string aktion) => aktion switch
    {
        "drucken" => T("Druck", "print"),
        "scannen" => T("Scan", "scan"),
        _ => aktion,
    };

    // ---------------------------------------------------- Anzeigehilfen ---

    /// <summary>Der letzte gültige Tag einer Frist. Die Frist im Ausweis ist
    /// halboffen — der Zeitpunkt, an dem sie endet, ist <b>nicht mehr</b>
    /// gültig. Wer die Unix-Sekunde roh zeigt, nennt den Folgetag.</summary>
    public static DateTime LetzterTag(long gueltigBisExklusiv) =>
        DateTimeOffset.FromUnixTimeSeconds(gueltigBisExklusiv)
        .UtcDateTime.Date.AddDays(-1);

    /// <summary>Die Kennung in Vierergruppen, durch Leerzeichen
    /// getrennt.</summary>
    public static string Gruppiert(string id) =>
        string.Join(' ', Enumerable.Range(0, (id.Length + 3) / 4)
            .Select(i => id.Substring(i * 4, Math.Min(4, id.Length - i * 4))));
}
