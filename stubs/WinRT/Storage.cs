// Stand-in fuer die WinRT-API Windows.Storage (Ordner und Datei) auf Mono/Linux: ein Pfad im Dateisystem.
using Windows.Foundation;

namespace Windows.Storage
{
    public sealed class StorageFolder
    {
        private StorageFolder( string pfad ) => Pfad = pfad;

        internal string Pfad { get; }

        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync( string pfad ) => new Vorgang<StorageFolder>( _ =>
            Directory.Exists( pfad ) ? new StorageFolder( pfad ) : throw new FileNotFoundException( "Ordner fehlt", pfad ) );
    }

    public sealed class StorageFile
    {
        internal StorageFile( string path ) => Path = path;

        public string Path { get; }
    }
}
