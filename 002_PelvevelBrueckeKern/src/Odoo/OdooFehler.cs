/*
 * An exception that carries an HTTP status and a string code along with its message.
 */
using System.Net;

namespace Pelvevel.Bruecke.Kern.Odoo;

public sealed class OdooFehler(HttpStatusCode status, string code, string message)
    : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
    public string Code { get; } = code;
}
