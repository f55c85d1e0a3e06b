// Stand-in fuer die WinRT-API Windows.Data.Pdf und Windows.UI.Color auf Mono/Linux: Seitenzahl und
// Seitengroessen liest PdfPig aus der echten PDF; gerendert wird kein Inhalt, nur ein Bild der
// Seitengroesse in der Hintergrundfarbe (PNG).
using Bitmap = System.Drawing.Bitmap;
using Graphics = System.Drawing.Graphics;
using System.Drawing.Imaging;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf
{
    public sealed class PdfDocument
    {
        private readonly Size[] _seiten;

        private PdfDocument( Size[] seiten ) => _seiten = seiten;

        public uint PageCount => (uint)_seiten.Length;

        public PdfPage GetPage( uint index ) => new( _seiten[index] );

        /// <summary>Liest die ganze PDF; eine kaputte wirft.</summary>
        public static IAsyncOperation<PdfDocument> LoadFromStreamAsync( IRandomAccessStream quelle ) => new Vorgang<PdfDocument>( _ =>
        {
            using var dok = UglyToad.PdfPig.PdfDocument.Open( ((InMemoryRandomAccessStream)quelle).Daten.ToArray(),
                new UglyToad.PdfPig.ParsingOptions { SkipMissingFonts = true } );
            // PDF-Punkte (1/72 Zoll) in 1/96 Zoll.
            return new PdfDocument( Enumerable.Range( 1, dok.NumberOfPages )
                .Select( dok.GetPage ).Select( s => new Size( s.Width * 96 / 72, s.Height * 96 / 72 ) ).ToArray() );
        } );
    }

    public sealed class PdfPage : IDisposable
    {
        internal PdfPage( Size groesse ) => Size = groesse;

        public Size Size { get; }

        /// <summary>Schreibt das Bild als PNG in <paramref name="ziel"/>; der Stream steht danach an seinem Ende.</summary>
        public IAsyncAction RenderToStreamAsync( IRandomAccessStream ziel, PdfPageRenderOptions optionen ) => new Vorgang<object>( _ =>
        {
            int breite = (int)optionen.DestinationWidth;
            int hoehe = (int)Math.Round( breite * Size.Height / Size.Width );
            var farbe = optionen.BackgroundColor;
            using var bild = new Bitmap( breite, hoehe );
            using (var g = Graphics.FromImage( bild ))
                g.Clear( System.Drawing.Color.FromArgb( farbe.A, farbe.R, farbe.G, farbe.B ) );
            bild.Save( ((InMemoryRandomAccessStream)ziel).Daten, ImageFormat.Png );
            return null;
        } );

        public void Dispose() { }
    }

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public Windows.UI.Color BackgroundColor { get; set; }
    }
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromArgb( byte a, byte r, byte g, byte b ) => new() { A = a, R = r, G = g, B = b };
    }
}
