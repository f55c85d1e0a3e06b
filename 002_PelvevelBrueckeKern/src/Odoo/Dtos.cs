/*
 * Immutable records that System.Text.Json reads from and writes to JSON. Each constructor
 * parameter is bound through JsonPropertyName, so the JSON keys stay fixed even if the C# names
 * change.
 */
using System.Text.Json.Serialization;

namespace Pelvevel.Bruecke.Kern.Odoo;

public sealed record KopplungStart(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("pollToken")] string PollToken,
    [property: JsonPropertyName("expiresIn")] int ExpiresIn);

/// <summary>
/// LizenzId defaults to null, so the record still deserializes when the JSON has no lizenzId key.
/// </summary>
public sealed record KopplungFertig(
    [property: JsonPropertyName("geraetId")] string GeraetId,
    [property: JsonPropertyName("geraetName")] string GeraetName,
    [property: JsonPropertyName("geraetSecret")] string GeraetSecret,
    [property: JsonPropertyName("base")] string Base,
    [property: JsonPropertyName("lizenzId")] string? LizenzId = null);

/// <summary>
/// Auftrag may be null, and both lizenz fields are kept as plain strings.
/// </summary>
public sealed record WartenAntwort(
    [property: JsonPropertyName("auftrag")] Auftrag? Auftrag,
    [property: JsonPropertyName("naechsterAufrufIn")] int NaechsterAufrufIn,
    [property: JsonPropertyName("geraeteInfoAnfordern")] bool GeraeteInfoAnfordern,
    [property: JsonPropertyName("abgebrochen")] IReadOnlyList<string> Abgebrochen,
    [property: JsonPropertyName("lizenzStatus")] string LizenzStatus,
    [property: JsonPropertyName("lizenzGueltigBis")] string LizenzGueltigBis);

/// <summary>
/// Versionsdatei and VersionsdateiSig default to null when their keys are missing.
/// </summary>
public sealed record UpdateAntwort(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("datei")] string Datei,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("signatur")] string Signatur,
    [property: JsonPropertyName("versionsdatei")] string? Versionsdatei = null,
    [property: JsonPropertyName("versionsdateiSig")] string? VersionsdateiSig = null);
