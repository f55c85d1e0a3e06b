// Stand-in fuer die WinRT-API Windows.Devices.Enumeration und Windows.Devices.Scanners auf Mono/Linux:
// ein Scanner "Pelvevel Testscanner" mit Einzug, Flachbett und Duplex. Ein Scan kopiert die JPEG-Dateien
// des Ordners aus der Umgebungsvariable PELVEVEL_SCAN_QUELLE (nach Namen sortiert) in den Zielordner;
// ohne Dateien meldet er WIA_ERROR_PAPER_EMPTY (0x80210003).
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Windows.Devices.Enumeration;
using Windows.Devices.Scanners;
using Windows.Foundation;
using Windows.Storage;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind { Unknown, Device }

    public sealed class DeviceInformation
    {
        private DeviceInformation( string id, string name ) { Id = id; Name = name; }

        public string Id { get; }
        public string Name { get; }
        public IReadOnlyDictionary<string, object> Properties { get; } =
            new Dictionary<string, object> { ["System.Devices.Present"] = true };

        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync( string selector )
            => FindAllAsync( selector, [], DeviceInformationKind.Unknown );

        /// <summary>Der Scanner gehoert zur Klasse der Bildverarbeitungsgeraete; eine Auswahl nennt deren GUID.</summary>
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(
            string selector, IEnumerable<string> eigenschaften, DeviceInformationKind art )
            => new Vorgang<DeviceInformationCollection>( _ => new( selector.IndexOf( ImageScanner.Klasse, StringComparison.OrdinalIgnoreCase ) >= 0
                ? [new DeviceInformation( ImageScanner.Kennung, ImageScanner.Name )]
                : [] ) );
    }

    public sealed class DeviceInformationCollection( IList<DeviceInformation> geraete )
        : ReadOnlyCollection<DeviceInformation>( geraete );
}

namespace Windows.Devices.Scanners
{
    public enum ImageScannerScanSource { Default, Flatbed, Feeder }

    public enum ImageScannerColorMode { Color, Grayscale, Monochrome }

    public enum ImageScannerFormat { Jpeg }

    public struct ImageScannerResolution
    {
        public float DpiX, DpiY;
    }

    /// <summary>Was Einzug und Flachbett gemeinsam haben; die Aufloesung gilt wie gewuenscht.</summary>
    public abstract class ImageScannerQuellKonfiguration
    {
        public bool IsColorModeSupported( ImageScannerColorMode modus ) => true;
        public ImageScannerColorMode ColorMode { get; set; }
        public ImageScannerResolution DesiredResolution { get; set; }
        public ImageScannerResolution ActualResolution => DesiredResolution;
        public ImageScannerFormat Format { get; set; }
    }

    public sealed class ImageScannerFlatbedConfiguration : ImageScannerQuellKonfiguration { }

    public sealed class ImageScannerFeederConfiguration : ImageScannerQuellKonfiguration
    {
        public bool CanScanDuplex => true;
        public bool Duplex { get; set; }
        public uint MaxNumberOfPages { get; set; }
    }

    public sealed class ImageScannerScanResult( IReadOnlyList<StorageFile> dateien )
    {
        public IReadOnlyList<StorageFile> ScannedFiles => dateien;
    }

    public sealed class ImageScanner
    {
        internal const string Klasse = "{6bdd1fc6-810f-11d0-bec7-08002be2092f}";
        internal const string Kennung = "pelvevel-testscanner";
        internal const string Name = "Pelvevel Testscanner";

        private ImageScanner() { }

        public static string GetDeviceSelector() => $"System.Devices.ClassGuid:=\"{Klasse}\"";

        /// <summary>Null fuer eine unbekannte Kennung.</summary>
        public static IAsyncOperation<ImageScanner> FromIdAsync( string id )
            => new Vorgang<ImageScanner>( _ => id == Kennung ? new ImageScanner() : null );

        public bool IsScanSourceSupported( ImageScannerScanSource quelle ) => true;

        public ImageScannerFeederConfiguration FeederConfiguration { get; } = new();
        public ImageScannerFlatbedConfiguration FlatbedConfiguration { get; } = new();

        public IAsyncOperationWithProgress<ImageScannerScanResult, uint> ScanFilesToFolderAsync(
            ImageScannerScanSource quelle, StorageFolder ziel ) => new Vorgang<ImageScannerScanResult>( abbruch =>
        {
            string ordner = Environment.GetEnvironmentVariable( "PELVEVEL_SCAN_QUELLE" );
            var bilder = Directory.Exists( ordner )
                ? Directory.GetFiles( ordner )
                    .Where( f => Path.GetExtension( f ).ToLowerInvariant() is ".jpg" or ".jpeg" )
                    .OrderBy( f => f, StringComparer.Ordinal ).ToList()
                : [];
            if (bilder.Count == 0)
                throw new COMException( "Kein Papier im Einzug", unchecked((int)0x80210003) );
            var dateien = new List<StorageFile>();
            foreach (string bild in bilder)
            {
                abbruch.ThrowIfCancellationRequested();
                string kopie = Path.Combine( ziel.Pfad, Path.GetFileName( bild ) );
                File.Copy( bild, kopie );
                dateien.Add( new StorageFile( kopie ) );
            }
            return new ImageScannerScanResult( dateien );
        } );
    }
}
