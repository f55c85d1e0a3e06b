/*
 * Keeps paired device secrets and per-server licence IDs as generic Windows Credential Manager
 * entries persisted for the local machine, and keeps licence JSON and a last-seen number in files
 * under the local application data folder. Speichern, Alle and Entfernen build the same target
 * name from the prefix, the server authority and the device ID, so an entry written by one is
 * found by the others. The secret goes in the credential blob, and the readable metadata goes as
 * JSON in the comment field. LizenzDatei serializes its file access and its cached timestamp
 * through one lock per instance.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Pelvevel.Bruecke.Kern;
using Pelvevel.Bruecke.Kern.Odoo;

namespace Pelvevel.Bruecke.Windows;

/// <summary>Geraetegeheimnisse und Lizenzkennungen in der Windows-Anmeldeinformationsverwaltung
/// — generische Eintraege, an diesen Rechner gebunden. Ziel ist
/// <c>Pelvevel.HardwareBridge/&lt;host&gt;/&lt;geraet_id&gt;</c>.</summary>
public static class GeheimSpeicher
{
    /// <summary>
    /// Alle filters on this prefix plus "*", so licence entries under LizenzPraefix
    /// ("HardwareBridgeLicence/") do not match: after "HardwareBridge" they continue with "L", not
    /// "/".
    /// </summary>
    private const string Praefix = "Pelvevel.HardwareBridge/";

    private const int CredTypeGeneric = 1;     // CRED_TYPE_GENERIC
    private const int PersistLocalMachine = 2; // CRED_PERSIST_LOCAL_MACHINE — der Rechner, nicht das Roaming-Profil

    /// <summary>
    /// Kommentar shortens the device name until the serialized header is no longer than this many
    /// characters.
    /// </summary>
    private const int CredentialCommentLen = 255;

    [DllImport( "advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode )]
    private static extern bool CredWrite( ref CREDENTIAL c, int flags );

    [DllImport( "advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode )]
    private static extern bool CredDelete( string target, int type, int flags );

    [DllImport( "advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode )]
    private static extern bool CredEnumerate( string? filter, int flags, out int count, out nint creds );

    [DllImport( "advapi32.dll" )]
    private static extern void CredFree( nint p );

    [DllImport( "advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode )]
    private static extern bool CredRead( string target, int type, int flags, out nint cred );

    /// <summary>Speichert ein Geraet — das Geheimnis im Blob, Adresse, Id und Name als
    /// JSON-Kopf im Kommentar.</summary>
    public static void Speichern( Kopplung k )
    {
        // Authority keeps a non-default port, so two servers on one host with different ports get
        // separate entries.
        string host = new Uri( k.Base ).Authority;
        byte[] blob = Encoding.UTF8.GetBytes( k.GeraetSecret );
        nint p = Marshal.AllocHGlobal( blob.Length );
        try
        {
            Marshal.Copy( blob, 0, p, blob.Length );
            var c = new CREDENTIAL
            {
                Type = CredTypeGeneric,
                TargetName = Praefix + host + "/" + k.GeraetId,
                Comment = Kommentar( k ),
                CredentialBlobSize = blob.Length,
                CredentialBlob = p,
                Persist = PersistLocalMachine,
                UserName = k.GeraetId,
            };
            // SetLastError on the import is what lets GetLastWin32Error return the Windows code
            // for the failed write.
            if (!CredWrite( ref c, 0 ))
                throw new Win32Exception( Marshal.GetLastWin32Error() );
        }
        finally
        {
            Array.Clear( blob ); // das Geheimnis nicht auf dem Heap liegen lassen
            Marshal.FreeHGlobal( p );
        }
    }

    /// <summary>Der Metadatenkopf fuer den Kommentar; der Name wird gekuerzt, bis der Kopf
    /// in die Kommentarlaenge passt.</summary>
    internal static string Kommentar( Kopplung k )
    {
        string name = k.GeraetName;
        var optionen = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        while (true)
        {
            string json = JsonSerializer.Serialize( new Kopf( k.Base, k.GeraetId, name ), optionen );
            // The loop also stops once the name is empty, so an address or ID that alone exceeds
            // the limit still returns an over-long header.
            if (json.Length <= CredentialCommentLen || name.Length == 0)
                return json;
            // Example: a 270-character header and a 40-character name give min(40, 15) = 15, so 15
            // characters are cut and the header is serialized again. Math.Max keeps at least one
            // cut per round so the loop always shrinks the name.
            int ueberlauf = Math.Max( 1, Math.Min( name.Length, json.Length - CredentialCommentLen ) );
            name = name[..^ueberlauf];
        }
    }

    /// <summary>Alle gespeicherten Geraete.</summary>
    public static List<Kopplung> Alle()
    {
        var liste = new List<Kopplung>();
        // A failed enumeration, including the case where no entry matches, gives an empty list
        // rather than an exception.
        if (!CredEnumerate( Praefix + "*", 0, out int anzahl, out nint zeiger ))
            return liste;
        try
        {
            // Each entry is read through the pointer array and copied into managed structures
            // before CredFree releases the native memory.
            for (int i = 0; i < anzahl; i++)
            {
                // The result is an array of pointers, one per credential, each IntPtr.Size wide.
                var c = Marshal.PtrToStructure<CREDENTIAL>( Marshal.ReadIntPtr( zeiger, i * IntPtr.Size ) );
                // Das Geraetegeheimnis aus dem unverwalteten Puffer kopieren, lesen, wieder ausradieren.
                var blob = new byte[c.CredentialBlobSize];
                Marshal.Copy( c.CredentialBlob, blob, 0, blob.Length );
                // A missing comment is parsed as an empty object instead of passing null to the
                // parser. A malformed comment throws out of Alle, and the finally block still
                // frees the buffer.
                Kopf? kopf = JsonSerializer.Deserialize<Kopf>( c.Comment ?? "{}" );
                if (kopf is not null)
                    liste.Add( new Kopplung( kopf.Base, kopf.GeraetId, kopf.GeraetName,
                        Encoding.UTF8.GetString( blob ) ) );
                Array.Clear( blob );
            }
        }
        finally
        {
            // One CredFree releases the whole array that CredEnumerate allocated, including every
            // entry it points to.
            CredFree( zeiger );
        }
        return liste;
    }

    /// <summary>Legt die Lizenzkennung je Serveradresse ab.</summary>
    public static void LizenzIdSpeichern( string baseUrl, string lizenzId )
    {
        byte[] blob = Encoding.UTF8.GetBytes( lizenzId );
        nint p = Marshal.AllocHGlobal( blob.Length );
        try
        {
            Marshal.Copy( blob, 0, p, blob.Length );
            var c = new CREDENTIAL
            {
                Type = CredTypeGeneric,
                TargetName = LizenzPraefix + new Uri( baseUrl ).Authority.ToLowerInvariant(),
                CredentialBlobSize = blob.Length,
                CredentialBlob = p,
                Persist = PersistLocalMachine,
                UserName = "licence",
            };
            if (!CredWrite( ref c, 0 ))
                throw new Win32Exception( Marshal.GetLastWin32Error() );
        }
        finally
        {
            Array.Clear( blob );
            Marshal.FreeHGlobal( p );
        }
    }

    /// <summary>Liest die Lizenzkennung einer Serveradresse, oder <c>null</c>.</summary>
    public static string? LizenzIdLesen( string baseUrl )
    {
        // Any read failure, including a missing entry, is reported as null.
        if (!CredRead( LizenzPraefix + new Uri( baseUrl ).Authority.ToLowerInvariant(), CredTypeGeneric, 0, out nint zeiger ))
            return null;
        try
        {
            var c = Marshal.PtrToStructure<CREDENTIAL>( zeiger );
            var blob = new byte[c.CredentialBlobSize];
            Marshal.Copy( c.CredentialBlob, blob, 0, blob.Length );
            return Encoding.UTF8.GetString( blob );
        }
        finally
        {
            CredFree( zeiger );
        }
    }

    /// <summary>Entfernt ein Geraet — das Gegenstueck zu <see cref="Speichern"/>.</summary>
    public static void Entfernen( Kopplung k )
        => CredDelete( Praefix + new Uri( k.Base ).Authority + "/" + k.GeraetId, CredTypeGeneric, 0 );

    /// <summary>Der Metadatenkopf im unverschluesselten Credential-Kommentar.</summary>
    private sealed record Kopf( string Base, string GeraetId, string GeraetName );

    private const string LizenzPraefix = "Pelvevel.HardwareBridgeLicence/";

    /// <summary>
    /// The field order and types must match the native CREDENTIALW layout, because PtrToStructure
    /// and CredWrite depend on the offsets. The string fields are marshalled as UTF-16 pointers.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string? TargetName;
        public string? Comment; // der Metadatenkopf, unverschluesselt
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob; // das Geheimnis — nie loggen, nie in eine Exception tragen
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string? UserName;
    }
}
/// <summary>Ablage der Lizenzen — <c>%LOCALAPPDATA%\Pelvevel\HardwareBridge</c>,
/// je Odoo-Adresse eine.</summary>
public sealed class LizenzDatei : Pelvevel.Bruecke.Kern.Lizenz.ILizenzSpeicher
{
    /// <summary>Ablageordner unter <see cref="Environment.SpecialFolder.LocalApplicationData"/>.</summary>
    public static string Ordner => Path.Combine(
        Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ),
        "Pelvevel", "HardwareBridge" );

    /// <summary>
    /// The file holds one JSON object that maps each Odoo address to its licence JSON.
    /// </summary>
    private static string Datei => Path.Combine( Ordner, "licence.json" );

    /// <summary>
    /// A missing, unreadable or unparsable file, or a JSON null, all give an empty dictionary. A
    /// following Schreiben then replaces such a file with only the new entry.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, string> Laden()
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(
                File.ReadAllText( Datei ) ) ?? new();
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    /// <summary>Liest die Lizenz einer Adresse aus.</summary>
    public string? Lesen( string odooAdresse )
    {
        // The lock keeps a read from overlapping the temp-file swap in Schreiben within this
        // instance.
        lock (_sperre)
            return Laden().GetValueOrDefault( odooAdresse );
    }

    /// <summary>Legt die Lizenz einer Adresse ab.</summary>
    public void Schreiben( string odooAdresse, string lizenzJson )
    {
        lock (_sperre)
        {
            var alle = Laden();
            alle[odooAdresse] = lizenzJson;
            Directory.CreateDirectory( Ordner );
            // Writing to a temp file first and then moving it over the target means a write that
            // fails midway leaves the old licence.json in place.
            string tmp = Datei + ".tmp";
            File.WriteAllText( tmp,
                System.Text.Json.JsonSerializer.Serialize( alle ) );
            File.Move( tmp, Datei, true );
        }
    }

    /// <summary>
    /// The in-memory copy of the last-seen value. It is null until the getter or setter first fills
    /// it.
    /// </summary>
    private long? _zuletzt;

    /// <inheritdoc/>
    public long ZuletztGesehen
    {
        get
        {
            lock (_sperre)
            {
                // A missing or unparsable file yields 0, which is also cached, so the file is read
                // at most once per instance.
                if (_zuletzt is null)
                    try { _zuletzt = long.Parse( File.ReadAllText( ZeitDatei ) ); }
                catch { _zuletzt = 0; }
                return _zuletzt.Value;
            }
        }
        set
        {
            lock (_sperre)
            {
                // The cache is updated before the write, so a failed write is swallowed and this
                // instance still returns the new value.
                _zuletzt = value;
                try { Directory.CreateDirectory( Ordner ); File.WriteAllText( ZeitDatei, value.ToString() ); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Guards both files and the cached value. Separate instances each have their own lock and do
    /// not exclude one another.
    /// </summary>
    private readonly object _sperre = new();

    private static string ZeitDatei => Path.Combine( Ordner, "zuletzt.txt" );
}
