/*
 * Groups Base with a device's id, name and secret in one immutable value.
 */
namespace Pelvevel.Bruecke.Kern.Odoo;

public sealed record Kopplung(string Base, string GeraetId, string GeraetName, string GeraetSecret);
