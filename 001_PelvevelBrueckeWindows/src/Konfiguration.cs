using System.Text.Json;

using Microsoft.Win32;

namespace Pelvevel.Bruecke.Windows;

/// <summary>
/// Ein Wert mit seiner Herkunft.
///
/// <para>
/// <see cref="Herkunft"/> ist nicht nur Anzeige: ein gesperrter Wert kommt aus der Richtlinie,
/// und die Anwendung muss das sehen.
/// </para>
/// </summary>
public sealed record Wert<T>(T Inhalt, Herkunft Herkunft)
{
    /// <summary>
    /// Gesperrt = von der Richtlinie vorgegeben.
    /// </summary>
    public bool Gesperrt => Herkunft is Herkunft.PolicyBenutzer or Herkunft.PolicyComputer;
}

public sealed class Konfiguration
{
    //
    // Registry-Pfade der HardwareBridge
    //

    private const string Pfad = @"SOFTWARE\Pelvevel\HardwareBridge";
    private const string PolicyPfad = @"SOFTWARE\Policies\Pelvevel\HardwareBridge";

    /// <summary>Platzhalter für eine Liste, die sich nicht lesen ließ.</summary>
    public const string Unlesbar = "\0unlesbar";

    //
    // Rangfolge: Richtlinie (Computer, Benutzer) vor Benutzer vor Installation.
    //

    private static readonly (RegistryKey Wurzel, string Pfad, Herkunft Herkunft)[] Orte =
    [
        (Registry.LocalMachine, PolicyPfad, Herkunft.PolicyComputer),
        (Registry.CurrentUser, PolicyPfad, Herkunft.PolicyBenutzer),
        (Registry.CurrentUser, Pfad, Herkunft.Benutzer),
        (Registry.LocalMachine, Pfad, Herkunft.Installation),
    ];

    /// <summary>
    /// The report writes the four Print lines for each of these types in this order.
    /// </summary>
    public static readonly string[] Formulartypen =
    [
        "rechnung", "gutschrift", "lieferschein", "angebot", "auftrag", "bestellung", "etikett", "sonstiges",
    ];

    /// <summary>
    /// Holds the setting names whose wrong type has already been logged.
    /// </summary>
    private static readonly HashSet<string> Gemeldet = new();

    /// <summary>
    /// Der erste Wert in der Rangfolge (Richtlinie vor Benutzer). Seine Herkunft sagt, woher er kommt.
    /// </summary>
    private static (object? Wert, Herkunft Herkunft) Roh(string unterschluessel, string name)
    {
        foreach (var (wurzel, pfad, herkunft) in Orte)
        {
            // An empty subkey reads the base path itself; otherwise the subkey is appended, e.g.
            // "Print\rechnung".
            using var k = wurzel.OpenSubKey(unterschluessel.Length == 0 ? pfad : $@"{pfad}\{unterschluessel}");
            // Environment names stay unexpanded, so a REG_EXPAND_SZ comes back as raw text; only
            // Ordner expands it.
            var w = k?.GetValue(name, null,
                RegistryValueOptions.DoNotExpandEnvironmentNames); // Typ prüfen wir selbst
            // The first non-null value wins. An empty string in a higher-ranked place still wins
            // and hides the lower places.
            if (w is not null) return (w, herkunft);
        }
        return (null, Herkunft.Standard);
    }

    /// <summary>
    /// Einen falschen Registry-Typ ins Protokoll schreiben – je Einstellung nur einmal.
    /// </summary>
    private static void FalscherTyp(string name, object? wert, string erwartet)
    {
        // The set is static and shared by every caller, so access is locked; a name is reported
        // only once for the whole process, even if its type changes later.
        lock (Gemeldet)
            if (!Gemeldet.Add(name)) return;
        Protokoll.Fehler(
            $"Einstellung {name}: falscher Registry-Typ ({wert!.GetType().Name}, erwartet {erwartet})");
    }

    //
    // Lesen
    //

    public static Wert<string> Text(string name, string standard, string unter = "")
    {
        var (w, herkunft) = Roh(unter, name);
        switch (w)
        {
            case string s: return new Wert<string>(s, herkunft);
            case string[] zeilen:
                // REG_MULTI_SZ angekommen, wo REG_SZ steht: die Zeilen zusammensetzen statt wegwerfen
                FalscherTyp(name, w, "REG_SZ");
                // REG_MULTI_SZ lines are joined with ";", e.g. ["a", "b"] gives "a;b".
                return new Wert<string>(string.Join(";", zeilen), herkunft);
            case int or long:
                // unsere Textfelder sind REG_SZ; eine Zahl an ihrer Stelle ist falsch,
                // aber sie steckt in der Registry – wir zeigen sie, statt sie unsichtbar zu überschreiben.
                FalscherTyp(name, w, "REG_SZ");
                // A DWORD or QWORD is shown as its decimal text but keeps its origin.
                return new Wert<string>(w.ToString()!, herkunft);
            case null: return new Wert<string>(standard, Herkunft.Standard);
            default:
                FalscherTyp(name, w, "REG_SZ");
                // Other types, such as binary values, are logged and replaced by the default, and
                // the origin becomes Standard.
                return new Wert<string>(standard, Herkunft.Standard);
        }
    }

    public static Wert<string> Ordner(string name, string standard, string unter = "")
    {
        var v = Text(name, standard, unter);
        // Expansion happens only after the ranked read, so %USERPROFILE% in a stored value or a
        // default resolves for the current user.
        return v with { Inhalt = Environment.ExpandEnvironmentVariables(v.Inhalt) };
    }

    public static Wert<bool> Schalter(string name, bool standard, string unter = "")
    {
        var (w, herkunft) = Roh(unter, name);
        switch (w)
        {
            case int d: return new Wert<bool>(d != 0, herkunft);
            case long d:
                // REG_QWORD angekommen, wo REG_DWORD stehen soll: lesen und melden
                FalscherTyp(name, w, "REG_DWORD");
                return new Wert<bool>(d != 0, herkunft);
            // Only these exact spellings, after trimming, are accepted; e.g. " 1 " reads as true,
            // while "yes" falls to the default case.
            case string s when s.Trim() is "0" or "1" or "true" or "false" or "True" or "False":
                // REG_SZ angekommen, wo REG_DWORD stehen soll: lesen und melden
                FalscherTyp(name, w, "REG_DWORD");
                // Trimming again is needed because the pattern tested s.Trim(), not s itself.
                s = s.Trim();
                return new Wert<bool>(s is "1" or "true" or "True", herkunft);
            case null: return new Wert<bool>(standard, Herkunft.Standard);
            default:
                // fehlkonfiguriert → Standardwert; der Fehler bleibt im Protokoll
                FalscherTyp(name, w, "REG_DWORD");
                return new Wert<bool>(standard, Herkunft.Standard);
        }
    }

    public static Wert<string[]> Liste(string name, string unter = "")
    {
        var (w, herkunft) = Roh(unter, name);
        switch (w)
        {
            case string[] zeilen:
                return new Wert<string[]>(zeilen.Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim()).ToArray(), herkunft);
            case string s:
                FalscherTyp(name, w, "REG_MULTI_SZ");
                var teile = s.Split([';', ',', ' ', '\r', '\n', '\t'],
                    StringSplitOptions.RemoveEmptyEntries);
                // A text that splits into nothing becomes the placeholder instead of an empty
                // list. An empty list would mean "all addresses allowed" in AdresseErlaubt.
                return new Wert<string[]>(teile.Length > 0 ? teile : [Unlesbar], herkunft);
            // Nothing set anywhere gives an empty list, which AdresseErlaubt treats as "all
            // allowed".
            case null: return new Wert<string[]>([], Herkunft.Standard);
            default:
                FalscherTyp(name, w, "REG_MULTI_SZ");
                // Unknown types also give the placeholder and keep their origin, so a locked but
                // unreadable policy list does not turn into "allow all".
                return new Wert<string[]>([Unlesbar], herkunft);
        }
    }

    /// <summary>
    /// Gilt die HardwareBridge für diese Adresse? Eine leere Liste erlaubt alle; sonst wird jeder
    /// Eintrag normalisiert mit der Adresse verglichen.
    /// </summary>
    public static bool AdresseErlaubt(string norm)
    {
        var erlaubt = ErlaubteAdressen.Inhalt;
        // Entries are normalized on every call with the same HttpErlaubt setting as the address,
        // so spelling differences in the registry do not block a match.
        return erlaubt.Length == 0 || erlaubt.Any(e =>
            Kern.Lizenz.Adresse.Normalisieren(e, Kern.Odoo.OdooKlient.HttpErlaubt) == norm);
    }

    //
    // Die Einstellungen
    //

    /// <summary>Sprache; <c>auto</c> folgt der Windows-Anzeigesprache.</summary>
    public static Wert<string> Sprache { get => Text("Language", "auto"); }

    /// <summary>Autostart nach der Anmeldung.</summary>
    public static Wert<bool> Autostart { get => Schalter("Autostart", true); }

    /// <summary>Auf Updates prüfen.</summary>
    public static Wert<bool> UpdatePruefung { get => Schalter("UpdateCheck", true); }

    /// <summary>Updates installieren.</summary>
    public static Wert<bool> UpdateInstallieren { get => Schalter("UpdateInstall", true); }

    /// <summary>Ohne Rückfrage koppeln.</summary>
    public static Wert<bool> StilleKopplung { get => Schalter("SilentEnroll", true); }

    /// <summary>
    /// Der Rollout-Schlüssel. Der Bericht zeigt nur, ob er gesetzt ist.
    /// </summary>
    public static Wert<string> RolloutKey { get => Text("RolloutKey", ""); }

    /// <summary>Protokollstufe; der Standard ist <c>info</c>.</summary>
    public static Wert<string> Protokollstufe { get => Text("LogLevel", "info"); }

    /// <summary>Proxy als URL; leer = System-Proxy.</summary>
    public static Wert<string> Proxy { get => Text("ProxyUrl", ""); }

    /// <summary>Automatische Kopplung.</summary>
    public static Wert<bool> AutoKopplung { get => Schalter("AutoPairing", true); }

    /// <summary>Weitere Server dürfen von Hand eingetragen werden.</summary>
    public static Wert<bool> WeitereServer { get => Schalter("ManualServers", true); }

    /// <summary>
    /// Nur diese Server sind erlaubt. Leer = alle.
    /// </summary>
    public static Wert<string[]> ErlaubteAdressen { get => Liste("AllowedBaseUrls"); }

    /// <summary>Seriennummer (Benutzerwert gewinnt; HKLM am Gerät nur Vorlage).</summary>
    public static Wert<string> LizenzId { get => Text("LicenceId", ""); }

    /// <summary>
    /// Die Lizenz für diesen Server: der eigene Eintrag unter <c>Licences\{host}</c>,
    /// ohne ihn <see cref="LizenzId"/>.
    /// </summary>
    public static Wert<string> LizenzIdFuer(string baseUrl)
    {
        var host = new Uri(baseUrl).Authority.ToLowerInvariant();
        var eigene = Text("LicenceId", "", $@"Licences\{host}");
        // An empty own entry counts as missing and falls back to the general LicenceId.
        return eigene.Inhalt.Length > 0 ? eigene : LizenzId;
    }

    /// <summary>
    /// Die eigene Lizenz für diesen Server eintragen (Benutzerschlüssel).
    /// </summary>
    public static void LizenzIdSetzen(string baseUrl, string id) =>
        Setzen("LicenceId", id.Trim().ToUpperInvariant(),
            $@"Licences\{new Uri(baseUrl).Authority.ToLowerInvariant()}");

    /// <summary>
    /// Eine Lizenz für den Bericht maskieren: nur die letzten fünf Zeichen bleiben sichtbar.
    /// </summary>
    public static string Maskiert(string id)
    {
        if (id.Length == 0) return "–";
        // Five characters or fewer show nothing of the id; e.g. "ABCDEFGH" gives "gesetzt
        // (…DEFGH)".
        return id.Length <= 5 ? "gesetzt" : $"gesetzt (…{id[^5..]})";
    }

    /// <summary>Nach dem Start selbst aktivieren.</summary>
    public static Wert<bool> Selbstaktivierung { get => Schalter("AutoActivate", true); }

    /// <summary>Das Hinweisfenster zur Lizenz zeigen.</summary>
    public static Wert<bool> LizenzhinweisZeigen { get => Schalter("ShowLicenceNotice", true); }

    /// <summary>
    /// Die genutzten Server, deren Anzeigenamen und Herkunft. Ohne benannte Schlüssel gilt die
    /// einzelne Zeile <c>OdooAddress</c>.
    /// </summary>
    public static List<(string Adresse, string Name, Herkunft Herkunft)> Server()
    {
        var server = ServerAusSchluesseln();
        // The single OdooAddress line applies only when no named server key exists in any place.
        if (server.Count == 0 && Text("OdooAddress", "") is { Inhalt.Length: > 0 } einzeln)
            server.Add((einzeln.Inhalt, einzeln.Inhalt, einzeln.Herkunft));
        return server;
    }

    /// <summary>
    /// Alle benannten Schlüssel aus allen Orten in der Rangfolge; die Ordnung innerhalb
    /// eines Ortes folgt den Schlüsselnamen.
    /// </summary>
    private static List<(string Adresse, string Name, Herkunft Herkunft)> ServerAusSchluesseln()
    {
        var server = new List<(string Adresse, string Name, Herkunft Herkunft)>();
        foreach (var (wurzel, pfad, herkunft) in Orte)
        {
            using var k = wurzel.OpenSubKey(pfad + @"\Servers");
            if (k is null) continue;
            // Ordinal sorting makes the order within one place independent of culture and of
            // registry enumeration order.
            foreach (var name in k.GetSubKeyNames().OrderBy(x => x, StringComparer.Ordinal))
            {
                using var s = k.OpenSubKey(name);
                // Subkeys without a string BaseUrl are skipped entirely.
                if (s?.GetValue("BaseUrl") is not string url) continue;
                // Gleiche Adresse aus mehreren Orten zeigt der ranghöhere: nur einmal.
                if (server.Any(x => string.Equals(x.Adresse, url, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // Without a Name value the address itself is the display name.
                server.Add((url, s.GetValue("Name") as string ?? url, herkunft));
            }
        }
        return server;
    }

    /// <summary>
    /// Die vorgegebene Adresse: der erste bekannte Server, sonst der Eintrag <c>base</c> aus
    /// <c>hb-config.json</c> neben dem Programm.
    /// </summary>
    public static Wert<string>? VorgegebeneAdresse()
    {
        var aus = Server().FirstOrDefault();
        // With no servers the default tuple has a null address, so this test means "list is
        // empty".
        if (aus.Adresse is not null) return new(aus.Adresse, aus.Herkunft);

        try
        {
            var vorlage = Path.Combine(AppContext.BaseDirectory, "hb-config.json");
            if (File.Exists(vorlage))
            {
                using var dok = JsonDocument.Parse(File.ReadAllText(vorlage));
                if (dok.RootElement.TryGetProperty("base", out var b)
                    && b.GetString() is { Length: > 0 } adresse)
                    return new(adresse, Herkunft.Installation);
            }
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            // keine vorgegebene Adresse
        }
        return null;
    }

    //
    // Drucken und Scannen
    //

    public static Wert<string> DruckModus(string formular) =>
        Text("Mode", "nur_drucken", $@"Print\{formular}");

    /// <summary>
    /// The default folder uses the display name, so "auftrag" ends in "Auftragsbestätigung".
    /// </summary>
    public static Wert<string> DruckOrdner(string formular) =>
        Ordner("Folder", $@"%USERPROFILE%\Documents\Pelvevel\{Anzeige(formular)}",
            $@"Print\{formular}");

    public static Wert<bool> DruckUnterordner(string formular) =>
        Schalter("SubfolderByDate", false, $@"Print\{formular}");

    public static Wert<string> DruckDrucker(string formular) =>
        Text("Printer", "", $@"Print\{formular}");

    public static Wert<bool> ScanKopie { get => Schalter("Copy", false, "Scan"); }

    public static Wert<string> ScanOrdner
    {
        get => Ordner("Folder", @"%USERPROFILE%\Documents\Pelvevel\Scans", "Scan");
    }

    public static Wert<bool> ScanNurLokal { get => Schalter("OnlyLocal", false, "Scan"); }

    public static Wert<bool> ScanEinzelseiten { get => Schalter("SinglePages", false, "Scan"); }

    public static Wert<string> StandardScanner { get => Text("DefaultScanner", "", "Scan"); }

    public static string Anzeige(string formular) => formular switch
    {
        "rechnung" => "Rechnung",
        "gutschrift" => "Gutschrift",
        "lieferschein" => "Lieferschein",
        "angebot" => "Angebot",
        "auftrag" => "Auftragsbestätigung",
        "bestellung" => "Bestellung",
        "etikett" => "Etikett",
        _ => "Sonstiges",
    };

    /// <summary>Der Enrollment-Token. Der Bericht zeigt nur, ob er gesetzt ist.</summary>
    public static Wert<string> EnrollToken { get => Text("EnrollToken", ""); }

    /// <summary>
    /// Den Enrollment-Token löschen – im Benutzer- und im Maschinenschlüssel.
    /// </summary>
    public static void EnrollTokenEntfernen()
    {
        // Only the user and installation keys are cleared; a token under a policy path is not
        // touched and still wins in Roh.
        foreach (var wurzel in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var k = wurzel.OpenSubKey(Pfad, writable: true);
                k?.DeleteValue("EnrollToken", throwOnMissingValue: false);
            }
            catch (Exception e) when (e is UnauthorizedAccessException
                or System.Security.SecurityException)
            {
                // fehlende Rechte: der Wert bleibt stehen
            }
        }
    }

    //
    // Schreiben
    //

    public static void Setzen(string name, object wert, string unter = "")
    {
        // Writes always go to the user key. A policy value for the same name keeps outranking what
        // is written here.
        using var k = Registry.CurrentUser.CreateSubKey(
            unter.Length == 0 ? Pfad : $@"{Pfad}\{unter}");

        switch (wert)
        {
            case bool b:
                k.SetValue(name, b ? 1 : 0, RegistryValueKind.DWord);
                break;
            case string s:
                // Folder values are written as REG_EXPAND_SZ so placeholders such as %USERPROFILE%
                // survive and expand on reading.
                k.SetValue(name, s, name == "Folder"
                    ? RegistryValueKind.ExpandString : RegistryValueKind.String);
                break;
            // Only bool and string are supported; an int has to be passed as bool.
            default: throw new ArgumentException("Typ nicht unterstützt");
        }
    }

    /// <summary>Alle Einstellungen mit ihrer Herkunft; Geheimnisse nur maskiert.</summary>
    public static IEnumerable<string> Bericht()
    {
        yield return Zeile("Language", Sprache);
        yield return Zeile("Autostart", Autostart);
        yield return Zeile("UpdateCheck", UpdatePruefung);
        yield return Zeile("UpdateInstall", UpdateInstallieren);
        yield return Zeile("SilentEnroll", StilleKopplung);
        var rollout = RolloutKey;
        // The rollout key is a secret: only whether it is set is shown, never its content.
        yield return $"{"RolloutKey",-28} = {(rollout.Inhalt.Length > 0 ? "gesetzt" : "–")}  [{HerkunftText(rollout.Herkunft)}]";
        yield return Zeile("LogLevel", Protokollstufe);
        yield return Zeile("ProxyUrl", Proxy);
        yield return Zeile("AutoPairing", AutoKopplung);
        yield return Zeile("ManualServers", WeitereServer);
        yield return Zeile("AllowedBaseUrls", ErlaubteAdressen);
        var lizenz = LizenzId;
        // The licence is masked via Maskiert; only its last five characters can appear.
        yield return $"{"LicenceId",-28} = {Maskiert(lizenz.Inhalt)}  [{HerkunftText(lizenz.Herkunft)}]";
        yield return Zeile("AutoActivate", Selbstaktivierung);
        yield return Zeile("ShowLicenceNotice", LizenzhinweisZeigen);
        var token = EnrollToken;
        yield return $"{"EnrollToken",-28} = {(token.Inhalt.Length > 0 ? "gesetzt" : "–")}  [{HerkunftText(token.Herkunft)}]";
        // The raw OdooAddress is shown even when named server keys take precedence over it.
        yield return Zeile("OdooAddress", Text("OdooAddress", ""));
        foreach (var (adresse, name, herkunft) in Server())
            yield return $"{"Servers",-28} = {name}: {adresse}  [{HerkunftText(herkunft)}]";
        foreach (var f in Formulartypen)
        {
            yield return Zeile($@"Print\{f}\Mode", DruckModus(f));
            yield return Zeile($@"Print\{f}\Folder", DruckOrdner(f));
            yield return Zeile($@"Print\{f}\SubfolderByDate", DruckUnterordner(f));
            yield return Zeile($@"Print\{f}\Printer", DruckDrucker(f));
        }
        yield return Zeile(@"Scan\Copy", ScanKopie);
        yield return Zeile(@"Scan\Folder", ScanOrdner);
        yield return Zeile(@"Scan\OnlyLocal", ScanNurLokal);
        yield return Zeile(@"Scan\SinglePages", ScanEinzelseiten);
        yield return Zeile(@"Scan\DefaultScanner", StandardScanner);
    }

    internal static string HerkunftText(Herkunft h) => h switch
    {
        Herkunft.PolicyComputer => "Policy HKLM",
        Herkunft.PolicyBenutzer => "Policy HKCU",
        Herkunft.Benutzer => "Benutzer (HKCU)",
        Herkunft.Installation => "Installation (HKLM)",
        _ => "Standard",
    };

    /// <summary>
    /// Names are padded to 28 characters so the values line up; arrays are joined with "; ".
    /// </summary>
    internal static string Zeile<T>(string n, Wert<T> w) =>
        $"{n,-28} = {(w.Inhalt is string[] l ? string.Join("; ", l) : (object?)w.Inhalt)}  [{HerkunftText(w.Herkunft)}]";
}
