/*
 * Turns a user-supplied server address and a JSON claims element into fixed, comparable forms.
 * Adresse.Normalisieren reduces an address to scheme, lowercase host and a port kept only when it
 * differs from the scheme default, and returns null for anything it does not accept.
 * Kanonisch.Bytes serializes a JsonElement deterministically, so equal claims give equal UTF-8
 * bytes to sign.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Pelvevel.Bruecke.Kern.Lizenz;

/// <summary>
/// Normalisierung der Serveradresse fürs Lizenzmerkmal.
/// </summary>
public static class Adresse
{
    // IDN-Umsetzung mit STD3-Regeln, ohne nicht zugewiesene Zeichen.
    private static readonly IdnMapping Idn = new() { AllowUnassigned = false, UseStd3AsciiRules = true };

    /// <summary>Adresse in kanonischer Form (<c>scheme://host[:port]</c>), oder <c>null</c>.</summary>
    public static string? Normalisieren(string? eingabe, bool httpErlaubt = false)
    {
        if (eingabe is null) return null;
        var roh = eingabe.Trim();
        // The 255 limit applies after trimming, so surrounding whitespace does not count against
        // it.
        if (roh.Length == 0 || roh.Length > 255) return null;

        // Leer- oder Steuerzeichen nirgends  zulässig
        if (roh.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))) return null;

        string schema = "https";
        string rest;
        if (roh.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) rest = roh[8..];
        else if (httpErlaubt && roh.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) { schema = "http"; rest = roh[7..]; }
        else return null;
        if (rest.EndsWith('/')) rest = rest[..^1];

        // Ohne Pfad, Suchtext oder Nutzername davor
        if (rest.Length == 0 || rest.IndexOfAny(['/', '?', '#', '@', '\\']) >= 0) return null;

        // Maschine trennen
        string? port   = null;
        string  maschine;
        if (rest.StartsWith('['))         // IPv6 in Klammern, ggf. mit Port danach
        {
            // For bracketed IPv6, whatever follows ']' must be empty or ':port'. Anything else is
            // rejected.
            var ende = rest.IndexOf(']');
            if (ende < 0) return null;
            maschine = rest[1..ende];
            var r    = rest[(ende + 1)..];
            if (r.Length > 0)
            {
                if (!r.StartsWith(':')) return null;
                port = r[1..];
            }
            if (!IPAddress.TryParse(maschine, out var v6) || v6.AddressFamily != AddressFamily.InterNetworkV6) return null;
            // Re-emitting the parsed address gives one spelling for equivalent forms, so [0:0::1]
            // and [::1] both become [::1].
            maschine = "[" + v6.ToString().ToLowerInvariant() + "]";
        }
        else
        {
            // The last colon splits off the port, so 'host:8080' yields '8080'. A trailing colon
            // leaves an empty port, which is rejected below.
            var p = rest.LastIndexOf(':');
            if (p >= 0) { port = rest[(p + 1)..]; rest = rest[..p]; }
            // Dropping one trailing dot makes 'example.com.' and 'example.com' normalize alike.
            if (rest.EndsWith('.')) rest = rest[..^1];        // ein Punkt am Ende
            if (rest.Length == 0) return null;
            // GetAscii turns Unicode labels into their ASCII form and throws ArgumentException for
            // names breaking STD3 rules.
            try { maschine = Idn.GetAscii(rest.ToLowerInvariant()).ToLowerInvariant(); }
            catch (ArgumentException) { return null; }        // ungültiger Name
            if (maschine.Length > 253) return null;
        }

        // Port
        if (port is not null)
        {
            // Allowing at most five ASCII digits keeps int.Parse from overflowing. The range check
            // then rejects 0 and values above 65535.
            if (port.Length == 0 || port.Length > 5 || !port.All(char.IsAsciiDigit)) return null;
            int n = int.Parse(port, CultureInfo.InvariantCulture);
            if (n < 1 || n > 65535) return null;
            if (n != (schema == "https" ? 443 : 80)) maschine += ":" + n.ToString(CultureInfo.InvariantCulture);
        }

        return schema + "://" + maschine;
    }
}

/// <summary>
/// Kanonische JSON-Darstellung der Claims, über die signiert wird: sortierte Schlüssel,
/// dazwischen kein Leerzeichen, ohne BOM.
/// 
/// Zeichenketten nur aus druckbarem ASCII, ohne Anführungszeichen und Backslash.
/// </summary>
public static class Kanonisch
{
    /// <summary>
    /// Any disallowed type, non-integer number or character throws FormatException, so no partial
    /// output is returned.
    /// </summary>
    public static byte[] Bytes(JsonElement element)
    {
        var sb = new StringBuilder();
        Schreiben(element, sb);
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    private static void Schreiben(JsonElement e, StringBuilder sb)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                sb.Append('{');
                bool erstes = true;
                // Keys are ordered by ordinal char value, independent of culture and of their
                // order in the source JSON.
                foreach (var p in e.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    if (!erstes) sb.Append(',');
                    erstes = false;
                    Zeichenkette(p.Name, sb); sb.Append(':'); Schreiben(p.Value, sb);
                }
                sb.Append('}'); break;
            case JsonValueKind.Array:
                sb.Append('[');
                int i = 0;
                // Array elements keep their source order. Only object keys are reordered.
                foreach (var x in e.EnumerateArray()) { if (i++ > 0) sb.Append(','); Schreiben(x, sb); }
                sb.Append(']'); break;
            case JsonValueKind.String:
                Zeichenkette(e.GetString()!, sb); break;
            case JsonValueKind.Number:
                // Nur Ganzzahlen
                var roh = e.GetRawText();
                // The raw text is checked as well, so 1.0, 1e3 or +5 are rejected even where they
                // hold an integral value.
                if (!e.TryGetInt64(out var n) || roh.Contains('.') || roh.Contains('e') || roh.Contains('E') || roh.StartsWith('+'))
                    throw new FormatException("nur Ganzzahlen erlaubt");
                sb.Append(n.ToString(CultureInfo.InvariantCulture)); break;
            default:
                // true, false and null also land here, so claims may hold only objects, arrays,
                // strings and integers.
                throw new FormatException($"Typ {e.ValueKind} in Claims nicht erlaubt");
        }
    }

    private static void Zeichenkette(string s, StringBuilder sb)
    {
        foreach (var c in s)
            if (c is < (char)0x20 or > (char)0x7e or '"' or '\\') throw new FormatException("Zeichen außerhalb des erlaubten ASCII-Bereichs");
        sb.Append('"').Append(s).Append('"');
    }
}
