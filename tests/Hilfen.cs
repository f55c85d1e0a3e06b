/*
 * Shared test helpers: StandIn runs a Python script from the repository's stubs folder on a free
 * port, waits for its "bereit" line to learn its address and lets tests call it over HTTP.
 * TestSchluessel makes a fresh P-256 key pair; tests hand its SPKI to verifiers and use its raw
 * r‖s signatures on licences and version files. Hex gives the lowercase SHA-256 hex used in
 * request signatures and checksums. The assembly attribute runs tests one after another, because
 * several tests change static switches and shared registry values.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelvevel.Bruecke.Tests;

/// <summary>Ein Stand-in aus stubs/ als Python-Prozess; die Adresse aus seiner Zeile „bereit …“.</summary>
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// Four directory levels above AppContext.BaseDirectory; the scripts are looked up in its stubs
    /// folder.
    /// </summary>
    public static string Wurzel { get; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
    private readonly Process _prozess;
    public string Adresse { get; }
    /// <summary>
    /// A new temp path for each instance, "hbtest-" plus the first 8 hex digits of a GUID. It is
    /// passed to the script as its data folder, and tests read protokoll.log and write update.json
    /// there.
    /// </summary>
    public string Daten { get; } = Path.Combine(Path.GetTempPath(), "hbtest-" + Guid.NewGuid().ToString("N")[..8]);

    public StandIn(string skript, params string[] argumente)
    {
        // -u keeps Python's output unbuffered so the ready line arrives at once, and --port 0 lets
        // the script pick a free port.
        var start = new ProcessStartInfo("python3", $"-u \"{Path.Combine(Wurzel, "stubs", skript)}\" --port 0 --daten \"{Daten}\" {string.Join(" ", argumente)}")
        { RedirectStandardOutput = true, UseShellExecute = false };
        // Scripts whose name starts with "lizenz" get no --daten argument.
        if (skript.StartsWith("lizenz")) start.Arguments = start.Arguments.Replace($"--daten \"{Daten}\"", "");
        _prozess = Process.Start(start)!;
        string? zeile;
        // Skips every line until one starts with "bereit ". If the output ends first, zeile is
        // null and the constructor throws.
        while ((zeile = _prozess.StandardOutput.ReadLine()) is not null && !zeile.StartsWith("bereit ")) { }
        // Substring(7) drops the seven characters of "bereit " and keeps the address that follows.
        Adresse = zeile?.Substring(7).Trim() ?? throw new InvalidOperationException(skript + " startet nicht");
    }

    /// <summary>Ein Aufruf der Steuerung des Odoo-Stand-ins.</summary>
    public async Task<JsonNode?> Steuern(string pfad, JsonObject? body = null)
    {
        using var http = new HttpClient();
        var antwort = body is null ? await http.GetAsync(Adresse + pfad)
            : await http.PostAsync(Adresse + pfad, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
        return JsonNode.Parse(await antwort.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// An InvalidOperationException from Kill is ignored so that disposing never fails a test.
    /// </summary>
    public void Dispose() { try { _prozess.Kill(); } catch (InvalidOperationException) { } }
}

/// <summary>Ein eigenes Schlüsselpaar der Tests (ECDSA P-256); Signatur r‖s.</summary>
public sealed class TestSchluessel
{
    private readonly ECPrivateKeyParameters _privat;
    public string Spki { get; }

    public TestSchluessel()
    {
        var erzeuger = new ECKeyPairGenerator();
        erzeuger.Init(new ECKeyGenerationParameters(ECNamedCurveTable.GetOid("P-256"), new SecureRandom()));
        var paar = erzeuger.GenerateKeyPair();
        _privat = (ECPrivateKeyParameters)paar.Private;
        Spki = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(paar.Public).GetEncoded());
    }

    public string Signieren(byte[] daten)
    {
        // PLAIN-ECDSA gives the fixed 64-byte r‖s form for P-256 rather than a DER sequence.
        var s = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        s.Init(true, _privat);
        s.BlockUpdate(daten, 0, daten.Length);
        return Convert.ToBase64String(s.GenerateSignature());
    }
}

internal static class Hex
{
    /// <summary>
    /// The 32 hash bytes become 64 lowercase hex digits without dashes.
    /// </summary>
    public static string Sha256(byte[] daten) =>
        BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(daten)).Replace("-", "").ToLowerInvariant();
}
