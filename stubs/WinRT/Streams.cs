// Stand-in fuer die WinRT-API Windows.Storage.Streams (Puffer, Speicher-Stream) und die
// Helfer AsBuffer (System.Runtime.InteropServices.WindowsRuntime) und AsStreamForRead (System.IO)
// auf Mono/Linux: der Stream liegt in einem MemoryStream.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer { }

    public interface IRandomAccessStream : IDisposable { }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        internal readonly MemoryStream Daten = new();

        public IAsyncOperationWithProgress<uint, uint> WriteAsync( IBuffer puffer ) => new Vorgang<uint>( _ =>
        {
            var bytes = ((Puffer)puffer).Bytes;
            Daten.Write( bytes, 0, bytes.Length );
            return (uint)bytes.Length;
        } );

        public void Seek( ulong position ) => Daten.Position = (long)position;

        public void Dispose() => Daten.Dispose();
    }

    internal sealed class Puffer( byte[] bytes ) : IBuffer
    {
        internal byte[] Bytes => bytes;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer( this byte[] bytes ) => new Puffer( bytes );
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>Liest ab der aktuellen Position des WinRT-Streams.</summary>
        public static Stream AsStreamForRead( this IRandomAccessStream stream )
        {
            var daten = ((InMemoryRandomAccessStream)stream).Daten;
            return new MemoryStream( daten.GetBuffer(), (int)daten.Position, (int)(daten.Length - daten.Position), false );
        }
    }
}
