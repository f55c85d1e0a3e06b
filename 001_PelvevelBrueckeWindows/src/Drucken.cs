using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Pdf;
using Windows.Storage.Streams;
using Pelvevel.Bruecke.Kern;

namespace Pelvevel.Bruecke.Windows;

// Drucken lokal: die PDF wird mit der Windows-PDF-Engine seitenweise gerendert und ueber
// PrintDocument in den Druckbereich des eingerichteten Druckers eingepasst.

/// <summary>Drucken lokal.</summary>
public static class Drucken
{
    /// <summary>Druckt <paramref name="pdf"/> und gibt zurueck, wer gedruckt hat.</summary>
    /// <exception cref="BrueckenFehler">Mit dem Code
    /// kein_drucker, drucker_fehlt, drucker_offline oder pdf_ungueltig.</exception>
    public static async Task<Ergebnis> AusfuehrenAsync( byte[] pdf, string drucker, bool? duplex, int kopien, string titel, CancellationToken ct, string dateiStattPapier=null )
    {
        // Laden checks the PDF signature first, so bad input fails with pdf_ungueltig before any
        // printer is touched.
        var dok = await Laden( pdf );
        int seiten = (int)dok.PageCount;
        if (seiten == 0)
            throw new BrueckenFehler( "pdf_ungueltig", "PDF ohne Seiten" );

        var einstellungen = new PrinterSettings();
        if (!string.IsNullOrEmpty( drucker ))
        {
            // Mono wirft bei einem unbekannten Namen; der Name steht dann trotzdem, und IsValid ist false.
            try { einstellungen.PrinterName = drucker; }
            catch (NullReferenceException) { }
            if (!einstellungen.IsValid)
                throw new BrueckenFehler( "drucker_fehlt",
                    $"Drucker „{drucker}“ ist auf diesem Rechner nicht vorhanden" );
        }
        else if (!einstellungen.IsValid)
            throw new BrueckenFehler( "kein_drucker", "Kein Standarddrucker eingerichtet" );
        // The copy count is forced into 1..99: 0 gives 1 and 150 gives 99. The short cast cannot
        // overflow after the clamp.
        einstellungen.Copies = (short)Math.Clamp( kopien, 1, 99 );
        einstellungen.Collate = true;
        // A null duplex leaves the driver's default unchanged. True only takes effect if the
        // printer can duplex, and false always forces simplex.
        if (duplex == true && einstellungen.CanDuplex)
            einstellungen.Duplex = Duplex.Vertical;
        else if (duplex == false)
            einstellungen.Duplex = Duplex.Simplex;
        // When a file name is given, the job goes to that file through the driver instead of onto
        // paper.
        if (dateiStattPapier is not null)
        {
            einstellungen.PrintToFile = true;
            einstellungen.PrintFileName = dateiStattPapier;
        }

        await Task.Run( () =>
        {
            using var doc = new PrintDocument();
            doc.PrinterSettings = einstellungen;
            doc.DocumentName = titel;
            // The standard controller prints without the progress dialog, which matters because
            // this runs off the UI thread.
            doc.PrintController = new StandardPrintController();
            doc.OriginAtMargins = false;

            // seite is shared by both handlers. QueryPageSettings runs before each PrintPage, so
            // it always sees the index of the page about to be printed.
            int seite = 0;
            var papiere = einstellungen.PaperSizes.Cast<PaperSize>()
                .Where( p => p.Width > 0 && p.Height > 0 ).ToList();
            doc.QueryPageSettings += (_, e) =>
            {
                // This guards against a settings query after the last page.
                if (seite >= seiten)
                    return;
                float b, h;
                using (var page = dok.GetPage( (uint)seite ))
                    (b, h) = Groesse( page );
                // The page's own short and long sides are compared with the paper's, so a page's
                // orientation does not affect which sheet is matched.
                bool querBild = b > h;
                float kurz = querBild ? h : b, lang = querBild ? b : h;
                // Das passende Blatt der Tabelle — bildgleich zurueck: ein A5-Bericht bleibt A5.
                var ziel = papiere.FirstOrDefault( p =>
                    Math.Abs( Math.Min( p.Width, p.Height ) - kurz ) <= 12 &&
                    Math.Abs( Math.Max( p.Width, p.Height ) - lang ) <= 12 );
                // If no sheet matches within 12 hundredths of an inch, the current paper stays.
                // For example, an A4 page of 826.8 × 1169.3 matches the 827 × 1169 sheet.
                if (ziel is not null)
                    e.PageSettings.PaperSize = ziel;
                var gewaehlt = e.PageSettings.PaperSize;
                // Landscape is set only when the page's orientation differs from the sheet's
                // native orientation. A wide page on a portrait A4 sheet gives true, and a wide
                // page on a sheet defined wide gives false.
                e.PageSettings.Landscape = gewaehlt is not null && gewaehlt.Width > 0 && gewaehlt.Height > 0
                    ? querBild != gewaehlt.Width > gewaehlt.Height
                    : querBild;
            };
            doc.PrintPage += (_, e) =>
            {
                // Cancelling throws from inside the print loop and ends the job at the current
                // page.
                ct.ThrowIfCancellationRequested();
                var page = dok.GetPage( (uint)seite );
                var (breitePt, hoehePt) = Groesse( page );
                // 300dpi, aber nie ueber die Druckerausloesung.
                int dpi = e.PageSettings.PrinterResolution.X > 0
                    ? Math.Min( e.PageSettings.PrinterResolution.X, 300 ) : 300;
                using var bild = SeiteRendern( page, dpi );
                // Der Ursprung liegt am druckbaren Bereich — um die harten Raender zurueckgeschoben
                // deckt der Rahmen das ganze Blatt.
                var korrigiert = new RectangleF(
                    -e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY,
                    e.PageBounds.Width, e.PageBounds.Height );
                // Both the page and the frame are in 1/100 inch, so Einpassen works in one unit.
                e.Graphics!.DrawImage( bild, Einpassen(
                    new SizeF( breitePt, hoehePt ), korrigiert ) );
                // The counter advances only after drawing, so HasMorePages and the next settings
                // query refer to the following page.
                seite++;
                e.HasMorePages = seite < seiten;
            };
            try { doc.Print(); }
            catch (InvalidPrinterException ex) { throw new BrueckenFehler( "drucker_offline", ex.Message ); }
            catch (System.ComponentModel.Win32Exception ex) { throw new BrueckenFehler( "drucker_offline", ex.Message ); }
        }, ct );
        // When no printer is named, PrinterName is the default printer the settings resolved to.
        return new Ergebnis( einstellungen.PrinterName, seiten );
    }

    /// <summary>Laedt die PDF mit der Windows-PDF-Engine.</summary>
    private static async Task<PdfDocument> Laden( byte[] pdf )
    {
        // Nur eine PDF, wenn die Signatur stimmt.
        if (pdf.Length < 5 || pdf[0] != '%' || pdf[1] != 'P' || pdf[2] != 'D' || pdf[3] != 'F')
            throw new BrueckenFehler( "pdf_ungueltig", "keine PDF-Datei" );
        // The Windows PDF API reads only from WinRT streams, so the bytes are copied into memory
        // and rewound to 0 before loading.
        var ram = new InMemoryRandomAccessStream();
        await ram.WriteAsync( pdf.AsBuffer() );
        ram.Seek( 0 );
        try { return await PdfDocument.LoadFromStreamAsync( ram ); }
        catch (Exception ex) { throw new BrueckenFehler( "pdf_ungueltig", ex.Message ); }
    }

    /// <summary>Seite als Bitmap, mit weissem Grund unter der Transparenz.</summary>
    private static Bitmap SeiteRendern( PdfPage page, int dpi )
    {
        using var ram = new InMemoryRandomAccessStream();
        // The size is in 1/96 inch. For example, an A4 width of 793.7 at 300 dpi gives 2480
        // pixels. The height follows the page's aspect ratio.
        uint breite = (uint)Math.Round( page.Size.Width / 96.0 * dpi );
        page.RenderToStreamAsync( ram, new PdfPageRenderOptions
        {
            DestinationWidth = breite,
            BackgroundColor = global::Windows.UI.Color.FromArgb( 255, 255, 255, 255 ),
        } ).AsTask().GetAwaiter().GetResult();
        // Das Rendern lässt den Stream an seinem Ende stehen; gelesen wird ab dem Anfang.
        ram.Seek( 0 );
        using var stream = ram.AsStreamForRead();
        using var roh = new Bitmap( stream );
        // Redrawing into a 24-bit image without alpha takes the transparency out of the bitmap.
        var bild = new Bitmap( roh.Width, roh.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb );
        // The DPI is set so the printer graphics scale the image by the rectangle given, not by
        // pixel count.
        bild.SetResolution( dpi, dpi );
        using (var g = Graphics.FromImage( bild ))
        {
            // Weisser Grund, damit transparente Stellen nicht schwarz gedruckt werden.
            g.Clear( Color.White );
            g.DrawImage( roh, 0, 0, roh.Width, roh.Height );
        }
        // This disposes the page passed in, so callers must not use it after rendering.
        page.Dispose();
        return bild;
    }

    private static (float breite, float hoehe) Groesse( PdfPage p )
        // PageSize ist in 1/96-Zoll angegeben, PrintDocument rechnet in 1/100-Zoll.
        => ((float)(p.Size.Width / 96 * 100), (float)(p.Size.Height / 96 * 100));

    /// <summary>Zielrechteck: das Bild in den Rahmen eingepasst, zentriert, nie vergroessert.</summary>
    private static RectangleF Einpassen( SizeF bild, RectangleF rahmen )
    {
        // The scale is capped at 1, so the image is only ever shrunk. For example, an 827 × 1169
        // image in an 800 × 1100 frame gives f = min(0.967, 0.941) = 0.941, and the image is
        // centered horizontally.
        float f = Math.Min( 1f, Math.Min( rahmen.Width / bild.Width, rahmen.Height / bild.Height ) );
        float b = bild.Width * f, h = bild.Height * f;
        return new RectangleF( rahmen.X + (rahmen.Width - b) / 2, rahmen.Y + (rahmen.Height - h) / 2, b, h );
    }

    /// <param name="Drucker">Wer gedruckt hat — kann von der Wahl abweichen (Standard).</param>
    /// <param name="Seiten">Seiten der PDF.</param>
    public sealed record Ergebnis( string Drucker, int Seiten );

    /// <summary>Die installierten Drucker — mit dem Standard gekennzeichnet.</summary>
    public static List<(string Name, bool Standard, bool Duplex, bool Farbe)> Drucker()
    {
        // A fresh PrinterSettings names the system default printer.
        string standard = new PrinterSettings().PrinterName;
        var liste = new List<(string, bool, bool, bool)>();
        foreach (string d in PrinterSettings.InstalledPrinters)
        {
            var s = new PrinterSettings { PrinterName = d };
            // Printers that report invalid settings are still listed, but as supporting neither
            // duplex nor colour.
            liste.Add( (d, d == standard, s.IsValid && s.CanDuplex, s.IsValid && s.SupportsColor) );
        }
        return liste;
    }

    /// <summary>Die Seitenzahl einer PDF.</summary>
    public static async Task<int> SeitenAsync( byte[] pdf ) => (int)(await Laden( pdf )).PageCount;
}
