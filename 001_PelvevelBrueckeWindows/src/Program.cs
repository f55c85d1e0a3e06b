/*
 * Starts the tray application. With --show-config, it instead prints the effective configuration
 * and the number of stored pairings to the parent console and exits. A named mutex allows one
 * instance per session; a second start returns 0 at once.
 */
using System.Runtime.InteropServices;
using System.Text;
using Pelvevel.Bruecke.Windows.Oberflaeche;

namespace Pelvevel.Bruecke.Windows;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Contains("--show-config"))
        {
            NativeKonsole.Anhaengen();
            Console.OutputEncoding = Encoding.UTF8;
            Console.WriteLine(Texte.Produkt + " – wirksame Konfiguration (Herkunft in Klammern)");
            foreach (var zeile in Konfiguration.Bericht()) Console.WriteLine(zeile);
            Console.WriteLine($"Kopplungen: {GeheimSpeicher.Alle().Count} (Secrets werden nie angezeigt)");
            return 0;
        }

        // Exceptions from the UI thread, other threads and unobserved tasks are logged. Unobserved
        // task exceptions are also marked observed so they are not raised again.
        System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
        System.Windows.Forms.Application.ThreadException += (_, e) => Protokoll.Fehler($"Unbehandelt (UI): {e.Exception}");
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Protokoll.Fehler($"Unbehandelt: {e.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, e) => { Protokoll.Fehler($"Unbeobachtet: {e.Exception}"); e.SetObserved(); };

        // The "Local\" prefix scopes the mutex to the current session. Through the using
        // declaration, it stays held until Main returns.
        using var mutex = new Mutex(true, "Local\\Pelvevel.HardwareBridge", out var einziger);
        if (!einziger) return 0;
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new TrayKontext(args));
        return 0;
    }
}

internal static class NativeKonsole
{
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int pid);
    /// <summary>
    /// Passing -1 attaches to the parent process's console, so output appears in the calling
    /// command prompt. The return value is ignored.
    /// </summary>
    public static void Anhaengen() => AttachConsole(-1);
}
