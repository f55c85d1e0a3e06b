/*
 * Holds the bridge's license result; Ok compares Status with "ok" and Art is read from the
 * optional claims.
 */
using System.Text.Json;

namespace Pelvevel.Bruecke.Kern.Lizenz;

/// <summary>
/// Der Lizenzzustand der Brücke.
/// </summary>
public sealed record LizenzZustand(
    string Status,
    string Meldung,
    JsonElement? Claims,
    bool Online,
    string? LizenzseiteUrl = null)
{
    public bool Ok => Status == "ok";

    /// <summary>
    /// Without claims or an "art" property, Art falls back to "voll".
    /// </summary>
    public string Art => Claims is { } c && c.TryGetProperty("art", out var a) ? a.GetString()! : "voll";
}
