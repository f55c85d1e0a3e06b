/*
 * Immutable snapshot of one coupling's connection and license state, compared by value.
 */
namespace Pelvevel.Bruecke.Windows;

public sealed record KopplungsZustand(
    string Base,
    string Name,
    bool Verbunden,
    string Text,
    string LizenzStatus,
    string LizenzArt,
    long? TageRest,
    DateTime? LetzteAktivitaet,
    DateTime? LizenzBis = null);
