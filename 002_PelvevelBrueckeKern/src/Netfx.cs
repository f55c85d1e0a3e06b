using System.Diagnostics;

// Ergänzungen für .NET Framework 4.8 (Mono): was die Quellen von neueren .NET-Versionen
// erwarten und weder net48 noch das Polyfill-Paket mitbringen.
internal static class NetfxErgaenzungen
{
    extension(Environment)
    {
        /// <summary>Millisekunden seit dem Systemstart, monoton, ohne Überlauf nach 49 Tagen.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }
}
