using System.Reflection;

namespace Pelvevel.Bruecke.Windows;

// Ergänzungen für .NET Framework 4.8 (Mono): was die Quellen von neueren .NET-Versionen
// erwarten und weder net48 noch das Polyfill-Paket mitbringen.

/// <summary>Unter .NET 6+ vom Compiler erzeugt; hier von Hand.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class NetfxErgaenzungen
{
    extension(Environment)
    {
        /// <summary>Pfad der laufenden exe (unter Mono die Anwendung, nicht mono selbst).</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(Array)
    {
        public static void Clear(Array feld) => Array.Clear(feld, 0, feld.Length);
    }

    /// <summary>Annehmen mit Abbruch, wie ab .NET 6: der Abbruch hält den Listener an.</summary>
    public static async Task<System.Net.Sockets.TcpClient> AcceptTcpClientAsync(this System.Net.Sockets.TcpListener lauscher, CancellationToken ct)
    {
        using (ct.Register(lauscher.Stop))
            try { return await lauscher.AcceptTcpClientAsync(); }
            catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
    }

    /// <summary>BeginInvoke mit einem Lambda, wie ab .NET 5.</summary>
    public static IAsyncResult BeginInvoke(this Control steuerelement, Action aktion) =>
        steuerelement.BeginInvoke((Delegate)aktion);
}
