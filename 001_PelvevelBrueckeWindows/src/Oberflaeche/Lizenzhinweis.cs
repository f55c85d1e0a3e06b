/*
 * Shows a small borderless note with the last valid licence day in the lower right corner of the
 * primary screen's working area. The static Zeigen checks the LizenzhinweisZeigen switch, builds
 * the text and shows a new instance, which closes itself on a click or after ten seconds.
 */
namespace Pelvevel.Bruecke.Windows.Oberflaeche;

using System.Drawing;

/// Hinweis am unteren rechten Monitorrand: 10 s sichtbar, Klick schließt.
/// Unfokussierbar – das gerade aktive Fenster behält den Fokus.
public sealed class Lizenzhinweis : Form
{
    /// gueltigBisExklusiv: erster abgelehnter Tag; angezeigt wird der letzte gültige.
    /// Der Hinweis erscheint nur, wenn der Lizenzhinweis-Schalter ihn erlaubt.
    public static void Zeigen(long gueltigBisExklusiv, string? zusatz = null)
    {
        if (!Konfiguration.LizenzhinweisZeigen.Inhalt) return;
        var letzterTag = Texte.LetzterTag(gueltigBisExklusiv);
        var text = Texte.Deutsch
            ? $"Ihre Lizenz ist bis zum {letzterTag:dd.MM.yyyy} gültig."
            : $"Your licence is valid until {letzterTag:dd/MM/yyyy}.";
        if (zusatz != null) text += "\n" + zusatz;
        // No reference is kept; the window closes itself through the click handlers or the timer.
        new Lizenzhinweis(text).Show(); // Konstruktor richtet alles ein
    }

    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        get
        {
            var p = base.CreateParams;
            // WS_EX_NOACTIVATE keeps clicks from activating the window, and WS_EX_TOOLWINDOW keeps
            // it out of Alt+Tab.
            p.ExStyle |= 0x08000000 /*NOACTIVATE*/ | 0x00000080 /*TOOLWINDOW*/;
            return p;
        }
    }

    private Lizenzhinweis(string text)
    {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual; BackColor = SystemColors.Info; ForeColor = SystemColors.InfoText;
        Padding = new Padding(1); // Rand
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10f);
        var flaeche = new Panel { Dock = DockStyle.Fill, BackColor = SystemColors.Info, Padding = new Padding(14, 10, 14, 10) };
        var bildbox = new PictureBox
        {
            Image = Symbol.Erzeugen(true, 32).ToBitmap(), SizeMode = PictureBoxSizeMode.CenterImage,
            Width = 40, Dock = DockStyle.Left,
        };
        var beschriftung = new Label { Text = text, AutoSize = false, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        flaeche.Controls.Add(beschriftung);
        flaeche.Controls.Add(bildbox);
        Controls.Add(flaeche);
        // Within the 1-pixel Padding, this colour shows around the Info-coloured panel and forms
        // the border.
        BackColor = SystemColors.ActiveBorder; // sichtbarer Rand
        // The extra 90 leaves room for the 40-pixel icon and the side padding, so text 200 wide
        // still gets the 320 minimum while text 300 wide gives 390.
        var breite = Math.Max(320, System.Windows.Forms.TextRenderer.MeasureText(text, Font).Width + 90);
        Size = new Size(breite, Math.Max(64, System.Windows.Forms.TextRenderer.MeasureText(text, Font).Height + 28));
        var rand = Screen.PrimaryScreen!.WorkingArea;
        Location = new Point(rand.Right - Width - 12, rand.Bottom - Height - 12);
        foreach (Control c in new Control[] { this, flaeche, bildbox, beschriftung }) c.Click += (_, _) => Close();
        var zeitgeber = new System.Windows.Forms.Timer { Interval = 10_000 };
        // The timer is disposed before closing.
        zeitgeber.Tick += (_, _) => { zeitgeber.Dispose(); Close(); };
        zeitgeber.Start();
        AccessibleName = text;
    }
}
