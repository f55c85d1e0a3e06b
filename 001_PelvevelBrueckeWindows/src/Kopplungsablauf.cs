/*
 * Pairs this computer with an Odoo server in one of two ways. StillKoppelnAsync sends the
 * configured rollout key in a single request and returns null whenever that key cannot be used, so
 * the caller can fall back to the browser. KoppelnAsync starts a pairing, opens the pairing link
 * with a code, and polls every three seconds until the server reports completion or the code
 * expires. While it waits, LokalerHelfer may listen on a loopback port and hand a random local
 * token to a page from the paired origin that posts the right code. Both paths check the returned
 * base address and store the pairing through GeheimSpeicher.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Pelvevel.Bruecke.Kern.Lizenz;
using Pelvevel.Bruecke.Kern.Odoo;
using Pelvevel.Bruecke.Windows.Oberflaeche;

namespace Pelvevel.Bruecke.Windows;

public static class Kopplungsablauf
{
    /// <summary>
    /// Metric index for GetSystemMetrics; a nonzero result means the process runs in a remote
    /// desktop session.
    /// </summary>
    private const int SM_REMOTESESSION = 0x1000;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int i);

    /// <summary>
    /// Counts as remote when Windows reports a remote session or the session name starts with
    /// "RDP-". KoppelnAsync then skips the loopback listener and relies on polling alone.
    /// </summary>
    public static bool Terminalserver =>
        GetSystemMetrics(SM_REMOTESESSION) != 0 ||
        Environment.GetEnvironmentVariable("SESSIONNAME")?.StartsWith("RDP-", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Adresse normalisieren und prüfen, ob die Organisation sie freigegeben hat.</summary>
    private static string Pruefen(string baseUrl)
    {
        // The normalised form is what every later comparison uses: the server's returned base and
        // the browser's Origin header both go through the same Normalisieren call with the same
        // HttpErlaubt flag.
        var norm = Adresse.Normalisieren(baseUrl, OdooKlient.HttpErlaubt);
        if (norm is null) throw new ArgumentException(Texte.T("Ungültige Odoo-Adresse (nur https://)", "Invalid Odoo address (https:// only)"));
        if (!Konfiguration.AdresseErlaubt(norm))
            throw new ArgumentException(Texte.T("Diese Odoo-Adresse ist von Ihrer Organisation nicht freigegeben.", "This Odoo address is not allowed by your organisation."));
        return norm;
    }

    private static class LokalerHelfer
    {
        /// <summary>Lauscht auf einem freien lokalen Port, bis der richtige Code kommt, fünf Fehlversuche erreicht sind oder die Zeit um ist.</summary>
        public static async Task LauschenAsync(string code, string lokalToken, string origin, CancellationToken ct)
        {
            TcpListener? listener = null;
            int port = 0;
            // Tries the ten ports 47810 to 47819 in order and keeps the first one that binds on
            // loopback. If all ten are taken, the method returns without listening and pairing
            // continues by polling.
            for (int p = 47810; p <= 47819; p++)
            {
                try { listener = new TcpListener(IPAddress.Loopback, p); listener.Start(); port = p; break; }
                catch (SocketException) { listener = null; }
            }
            if (listener is null) { Protokoll.Info("Weg A: kein freier Port"); return; }
            // Stopping the listener on cancellation ends a pending AcceptTcpClientAsync with an
            // exception. The catch blocks below swallow that exception.
            using var abmeldung = ct.Register(listener.Stop);
            Protokoll.Info($"Weg A: lausche auf 127.0.0.1:{port}");
            int fehlversuche = 0;
            try
            {
                // The loop ends on cancellation, on the first "ok", or after five "falsch"
                // results. Only wrong codes count as failures; forbidden requests, pings,
                // preflights and timeouts do not.
                while (!ct.IsCancellationRequested && fehlversuche < 5)
                {
                    TcpClient tcp = await listener.AcceptTcpClientAsync(ct);
                    using (tcp)
                    using (var frist = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // Each connection gets three seconds to deliver its request. If that time
                        // runs out, or the exchange fails for another reason while the outer token
                        // is still live, the result becomes "abbruch" and the next client is
                        // accepted.
                        frist.CancelAfter(3000);
                        string was;
                        try { was = await AnfrageAsync(tcp.GetStream(), port, code, lokalToken, origin, frist.Token); }
                        catch (Exception) when (!ct.IsCancellationRequested) { was = "abbruch"; }
                        if (was == "falsch") fehlversuche++;
                        if (was == "ok") break;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            finally { listener.Stop(); Protokoll.Info("Weg A: Port geschlossen"); }
        }

        private static async Task<string> AnfrageAsync(NetworkStream s, int port, string code, string lokalToken, string origin, CancellationToken ct)
        {
            // Erst Kopf, dann (wenn nötig) Körper — bis zu 8 KiB am Stück.
            var puffer = new byte[8192];
            // n is the number of bytes read so far. After each read, the whole buffer is decoded
            // again until the blank line that ends the header appears.
            int n = 0;
            while (n < puffer.Length)
            {
                int g = await s.ReadAsync(puffer.AsMemory(n), ct);
                if (g == 0) break;
                n += g;
                var roh = Encoding.ASCII.GetString(puffer, 0, n);
                int kopfEnde = roh.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (kopfEnde < 0) continue;
                var kopf = roh[..kopfEnde].Split("\r\n");
                // A missing or non-numeric Content-Length gives 0, so a request without a body is
                // answered as soon as its header is complete. Example: if the header ends at index
                // 100, the body starts at 104 and may hold at most 8192 − 104 = 8088 bytes. A
                // larger declared length returns "falsch" and counts as a failed attempt.
                int laenge = kopf.Select(z => z.Split(':', 2)).Where(p => p.Length == 2 && p[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    .Select(p => int.TryParse(p[1].Trim(), out var v) ? v : 0).FirstOrDefault();
                if (laenge < 0 || laenge > puffer.Length - (kopfEnde + 4)) return "falsch";
                if (n - (kopfEnde + 4) >= laenge) return await Beantworten(s, kopf, Encoding.UTF8.GetString(puffer, kopfEnde + 4, laenge), port, code, lokalToken, origin);
            }
            // Reached when the peer closes before sending the full request, or when 8 KiB arrive
            // without a header end.
            return "leer";
        }

        private static async Task<string> Beantworten(NetworkStream s, string[] kopf, string body, int port, string code, string lokalToken, string origin)
        {
            // Skips the request line and returns the first matching header value, or an empty
            // string when the header is absent.
            string Kopf(string name) => kopf.Skip(1).Select(z => z.Split(':', 2)).Where(p => p.Length == 2 && p[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(p => p[1].Trim()).FirstOrDefault() ?? "";
            var anfrageZeile = kopf[0].Split(' ');
            var ursprung = Kopf("Origin");
            var host = Kopf("Host");
            bool hostOk = host == $"127.0.0.1:{port}";                // gegen Rebinding
            // erlaubt wird das GEKOPPELTE Ziel — nicht jeder /odoo/-Ordner irgendwo.
            bool ursprungOk = Adresse.Normalisieren(ursprung, OdooKlient.HttpErlaubt) == origin;
            // CORS headers are added only for the paired origin. Without them, a browser does not
            // let any other page read the response.
            var cors = ursprungOk
                ? "Access-Control-Allow-Origin: " + ursprung + "\r\nAccess-Control-Allow-Private-Network: true\r\nVary: Origin\r\n"
                : "";

            // Every response carries an explicit length and closes the connection. An empty json
            // argument gives Content-Length 0.
            async Task Antwort(int status, string text, string json = "")
            {
                var b = Encoding.UTF8.GetBytes(json);
                var head = $"HTTP/1.1 {status} {text}\r\n{cors}Content-Type: application/json\r\nContent-Length: {b.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
                await s.WriteAsync(Encoding.ASCII.GetBytes(head), default);
                await s.WriteAsync(b, default);
            }

            // A short request line, a wrong host or a wrong origin all get 403 before any method
            // dispatch. The result "verboten" does not count as a failed attempt.
            if (anfrageZeile.Length < 2 || !hostOk || !ursprungOk) { await Antwort(403, "Forbidden"); return "verboten"; }
            if (anfrageZeile[0] == "OPTIONS")
            {
                // A preflight appends the allowed methods and headers to the shared cors string
                // before answering 204.
                cors += "Access-Control-Allow-Methods: GET, POST\r\nAccess-Control-Allow-Headers: Content-Type\r\nAccess-Control-Max-Age: 60\r\n";
                await Antwort(204, "No Content");
                return "preflight";
            }
            if (anfrageZeile[0] == "GET" && anfrageZeile[1] == "/hb/v1/ping")
            {
                await Antwort(200, "OK", "{\"app\":\"hb\",\"proto\":1}");
                return "ping";
            }
            if (anfrageZeile[0] == "POST" && anfrageZeile[1] == "/hb/v1/koppeln")
            {
                string? erhalten = null;
                try { erhalten = JsonNode.Parse(body)?["code"]?.GetValue<string>(); } catch { /* kein JSON */ }
                // The code is compared in constant time over its UTF-8 bytes. An unparsable body,
                // a missing code or a non-string code leaves erhalten null and ends in 403 with
                // "falsch".
                if (erhalten is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(erhalten), Encoding.UTF8.GetBytes(code)))
                {
                    await Antwort(200, "OK", new JsonObject { ["lokal_token"] = lokalToken }.ToJsonString());
                    return "ok";
                }
                await Antwort(403, "Forbidden");
                return "falsch";
            }
            await Antwort(404, "Not Found");
            return "unbekannt";
        }
    }

    public static string BenutzerKennung
    {
        get
        {
            string? sid = null;
            // Mono kennt keine SID (NotImplementedException): dann Domäne und Benutzername
            try { sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value; } catch (NotImplementedException) { }
            sid ??= Environment.UserDomainName + "\\" + Environment.UserName;
            // Hashes a fixed prefix plus the SID (or domain and user name) with SHA-256 and keeps
            // the first 32 hex characters, lowercased. The same account therefore always yields
            // the same identifier without revealing the SID.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("hardware-bridge|benutzer|" + sid)))[..32].ToLowerInvariant();
        }
    }

    /// <summary>
    /// Stille Kopplung als Firmenrechner mit dem Rollout-Schlüssel, ohne Browser. <c>null</c>, wenn
    /// kein Schlüssel gesetzt, die stille Kopplung aus ist oder der Server den Schlüssel ablehnt;
    /// dann folgt die Kopplung im Browser.
    /// </summary>
    public static async Task<Kopplung?> StillKoppelnAsync(
        HttpClient http, string baseUrl, string appVersion, string maschinenId, Action<string> status, CancellationToken ct)
    {
        var schluessel = Konfiguration.RolloutKey.Inhalt;
        // Returns null before any request when no key is set or silent pairing is off. Only
        // OdooFehler is turned into null below; network errors and an address rejected by Pruefen
        // still throw.
        if (schluessel.Length == 0 || !Konfiguration.StilleKopplung.Inhalt) return null;
        var norm = Pruefen(baseUrl);
        status(Texte.T("Kopplung als Firmenrechner …", "Pairing as company computer …"));
        KopplungFertig fertig;
        try
        {
            fertig = await new OdooKlient(http, norm).KopplungFirmaAsync(
                Environment.MachineName + " (" + Environment.UserName + ")", appVersion, maschinenId, schluessel, ct, BenutzerKennung);
        }
        catch (OdooFehler e) { Protokoll.Info($"Stille Kopplung mit {norm} abgelehnt: {e.Code}"); return null; }
        // A mismatched base address throws instead of storing credentials under the wrong address.
        if (Adresse.Normalisieren(fertig.Base, OdooKlient.HttpErlaubt) != norm)
            throw new InvalidOperationException("base passt nicht zur Kopplung");
        var kopp = new Kopplung(norm, fertig.GeraetId, fertig.GeraetName, fertig.GeraetSecret);
        GeheimSpeicher.Speichern(kopp);
        // The licence id is stored only when the server sent a non-empty one.
        if (fertig.LizenzId is { Length: > 0 } lizenzId) GeheimSpeicher.LizenzIdSpeichern(norm, lizenzId);
        Protokoll.Info("Still gekoppelt: " + norm + ", Gerät " + kopp.GeraetId);
        return kopp;
    }

    public static async Task<Kopplung> KoppelnAsync(
        HttpClient http, string baseUrl, string appVersion, Action<string> status, CancellationToken ct,
        string? maschinenId = null)
    {
        var norm = Pruefen(baseUrl);
        var klient = new OdooKlient(http, norm, null, null); // noch ohne Kopplung: Start + Abfrage
        // 32 random bytes become 64 lowercase hex characters. The token is sent to the server at
        // start and handed out by the listener only after the correct code arrives.
        var lokalToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        // Gerätename: Rechnername mit Benutzer in Klammern
        var start = await klient.KopplungStartenAsync(Environment.MachineName + " (" + Environment.UserName + ")", appVersion, lokalToken, ct, maschinenId);
        Protokoll.Info("Kopplung gestartet mit " + norm);

        using var portEnde = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Bounds the listener's lifetime by the code's expiry as well as by the caller's token.
        portEnde.CancelAfter(TimeSpan.FromSeconds(start.ExpiresIn));
        Task? lauscher = null;
        // The listener runs alongside the polling loop and is not awaited here. It starts only
        // when AutoKopplung is enabled and the session is not remote.
        if (Konfiguration.AutoKopplung.Inhalt && !Terminalserver)
            lauscher = LokalerHelfer.LauschenAsync(start.Code, lokalToken, norm, portEnde.Token);

        try
        {
            TrayKontext.Oeffnen(klient.KoppelLink(start.Code));
            status(Texte.T($"Bitte im Browser bestätigen. Code: {start.Code}", $"Please confirm in the browser. Code: {start.Code}"));

            // The polling deadline is computed separately. Each pass waits at least three seconds,
            // so an ExpiresIn of 300 allows at most 100 status requests.
            var bis = DateTime.UtcNow.AddSeconds(start.ExpiresIn);
            while (DateTime.UtcNow < bis)
            {
                await Task.Delay(3000, ct);
                var fertig = await klient.KopplungStatusAsync(start.PollToken, ct);
                // A null status means the pairing is not confirmed yet.
                if (fertig is null) continue;
                if (Adresse.Normalisieren(fertig.Base, OdooKlient.HttpErlaubt) != norm)
                    throw new InvalidOperationException("base passt nicht zur Kopplung");
                var kopp = new Kopplung(norm, fertig.GeraetId, fertig.GeraetName, fertig.GeraetSecret);
                GeheimSpeicher.Speichern(kopp);
                Protokoll.Info("Gekoppelt: " + norm + ", Gerät " + kopp.GeraetId);
                return kopp;
            }
            throw new TimeoutException(Texte.T("Kopplung nicht bestätigt (abgelaufen)", "Pairing not confirmed (expired)"));
        }
        finally
        {
            // Runs on success, timeout and error alike. It stops the listener and waits for it,
            // ignoring its errors, so the port is closed before the method returns.
            portEnde.Cancel();
            if (lauscher is not null) { try { await lauscher; } catch { } }
        }
    }
}
