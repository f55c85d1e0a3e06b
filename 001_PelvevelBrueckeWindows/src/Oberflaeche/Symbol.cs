using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Pelvevel.Bruecke.Windows.Oberflaeche;

/// <summary>Bildzeichen der Brücke — Programmzeichen plus Statusmarkierung
/// (gefüllter Kreis bei Verbindung, Kreuz ohne Verbindung) für die
/// Statusanzeige im Benachrichtigungsfeld.</summary>
public static class Symbol
{
    /// <summary>
    /// Shared master image, drawn once at 256x256 on first use and kept for the process lifetime;
    /// callers only ever get scaled copies of it.
    /// </summary>
    private static Bitmap? _grund;

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint h);

    private static Bitmap Grund(int groesse)
    {
        // Resource names carry a namespace prefix, hence the suffix match; First throws if no
        // embedded name ends with grundsymbol.svg.
        if (_grund == null)
        {
            // Das Programmzeichen kommt als SVG aus den Einbettressourcen
            // und wird einmal in 256x256 gezeichnet.
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(
                    System.Reflection.Assembly.GetExecutingAssembly()
                        .GetManifestResourceNames()
                        .First(n => n.EndsWith("grundsymbol.svg")))!;
            var doc = Svg.SvgDocument.Open<Svg.SvgDocument>(stream);
            _grund = doc.Draw(256, 256);
        }
        // Each call returns a new Bitmap that the caller disposes; the cached master must stay
        // undisposed.
        return new Bitmap(_grund, new Size(groesse, groesse));
    }

    /// <summary>Symbol mit Statusmarkierung. Im Hochkontrastdesign wird
    /// statt des Programmzeichens ein Kreis in
    /// <c>SystemColors.WindowText</c> gezeichnet, und die Markierung nutzt
    /// die Systemfarben.</summary>
    public static Icon Erzeugen(bool verbunden, int groesse = 32)
    {
        using var bild = new Bitmap(groesse, groesse, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // Read on every call, so an icon built again after a theme change follows the current
        // high-contrast setting.
        var hoch = SystemInformation.HighContrast;
        using (var g = Graphics.FromImage(bild))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);

            if (hoch)
            {
                using var rahmen = new Pen(
                    SystemColors.WindowText, groesse * 0.11f);
                g.DrawEllipse(rahmen, groesse * 0.09f, groesse * 0.09f,
                    groesse * 0.82f, groesse * 0.82f);
            }
            else
            {
                using var symbol = Grund(groesse);
                g.DrawImage(symbol, 0, 0, groesse, groesse);
            }

            // The badge radius is a quarter of the size, centred so the disc touches the right and
            // bottom edges. At 32: radius 8, centre 24/24, disc 16..32, ring 1.92, dot radius 6.08,
            // cross from 20 to 28.
            float radius = groesse * 0.25f;
            float cx = groesse - radius;
            float cy = groesse - radius;
            float rand = Math.Max(1f, groesse * 0.06f);

            var abzeichenFarbe = hoch ? SystemColors.WindowText
                : verbunden ? Color.FromArgb(22, 163, 74)
                : Color.FromArgb(220, 38, 38);
            var abzeichenHinter = hoch ? SystemColors.Window : Color.White;

            // The backing disc goes down first so the dot or cross stands on a plain ground
            // instead of the logo.
            using (var halter = new SolidBrush(abzeichenHinter))
                g.FillEllipse(halter, cx - radius, cy - radius, 2 * radius, 2 * radius);

            if (verbunden)
            {
                using var punkt = new SolidBrush(abzeichenFarbe);
                g.FillEllipse(punkt, cx - radius + rand, cy - radius + rand,
                    2 * (radius - rand), 2 * (radius - rand));
            }
            else
            {
                // The minimum widths keep the mark legible on small icons: at 16 the pen is
                // max(1.5, 1.44) = 1.5 and the ring is max(1, 0.96) = 1.
                using var kreuz = new Pen(abzeichenFarbe,
                    Math.Max(1.5f, groesse * 0.09f))
                {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round,
                };
                float laenge = radius * 0.5f;
                g.DrawLine(kreuz, cx - laenge, cy - laenge,
                    cx + laenge, cy + laenge);
                g.DrawLine(kreuz, cx - laenge, cy + laenge,
                    cx + laenge, cy - laenge);
            }
        }
        // The Icon from FromHandle does not own the handle; the clone is independent, so the GDI
        // handle can be destroyed here without affecting the returned icon.
        var h = bild.GetHicon();
        var ikone = (Icon)Icon.FromHandle(h).Clone();
        DestroyIcon(h);
        return ikone;
    }

    /// <summary>Die Wort-Marke aus den Einbettressourcen.</summary>
    public static Image Logo()
    {
        // Suffix match as above; First throws if no embedded name ends with pelvevel-logo.png.
        // The stream stays open: an image from Image.FromStream reads from it for as long as it lives.
        var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(
                System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceNames()
                    .First(n => n.EndsWith("pelvevel-logo.png")))!;
        return Image.FromStream(stream);
    }

}
