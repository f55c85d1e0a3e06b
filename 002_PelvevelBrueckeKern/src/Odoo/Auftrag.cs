/*
 * Holds one job's fields as an immutable record, where only Quelle is optional and defaults to
 * null.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pelvevel.Bruecke.Kern.Odoo;

public sealed record Auftrag(
    string JobId, string Aktion, string Formular, string Drucker, bool? Duplex, int Kopien,
    string Scanner, string Farbe, string Dateiname, string Ziel, long Exp, string? Quelle = null);
