// Stand-in fuer die WinRT-API Windows.Foundation (asynchrone Vorgaenge, Size) und die
// Task-Bruecke System.WindowsRuntimeSystemExtensions auf Mono/Linux: duenne Huellen um Task.
using System.Runtime.CompilerServices;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncAction { }

    public interface IAsyncOperation<TResult> { }

    public interface IAsyncOperationWithProgress<TResult, TProgress> { }

    /// <summary>Groesse in 1/96 Zoll.</summary>
    public struct Size
    {
        public Size( double width, double height ) { Width = width; Height = height; }
        public double Width { get; }
        public double Height { get; }
    }

    /// <summary>Ein Vorgang: die Arbeit laeuft sofort im Thread-Pool an, Cancel bricht sie ab.</summary>
    internal sealed class Vorgang<T> : IAsyncAction, IAsyncOperation<T>, IAsyncOperationWithProgress<T, uint>
    {
        private readonly CancellationTokenSource _abbruch = new();
        internal readonly Task<T> Aufgabe;

        internal Vorgang( Func<CancellationToken, T> arbeit )
            => Aufgabe = Task.Run( () => arbeit( _abbruch.Token ), _abbruch.Token );

        internal void Cancel() => _abbruch.Cancel();
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask( this IAsyncAction vorgang ) => Aufgabe<object>( vorgang );

        public static Task<T> AsTask<T>( this IAsyncOperation<T> vorgang ) => Aufgabe<T>( vorgang );

        /// <summary>Ein Abbruch von <paramref name="ct"/> bricht den Vorgang ab.</summary>
        public static Task<T> AsTask<T, P>( this IAsyncOperationWithProgress<T, P> vorgang, CancellationToken ct )
        {
            var v = (Vorgang<T>)(object)vorgang;
            var anmeldung = ct.Register( v.Cancel );
            v.Aufgabe.ContinueWith( _ => anmeldung.Dispose() );
            return ct.IsCancellationRequested ? Task.FromCanceled<T>( ct ) : v.Aufgabe;
        }

        public static TaskAwaiter<T> GetAwaiter<T>( this IAsyncOperation<T> vorgang ) => Aufgabe<T>( vorgang ).GetAwaiter();

        public static TaskAwaiter<T> GetAwaiter<T, P>( this IAsyncOperationWithProgress<T, P> vorgang )
            => Aufgabe<T>( vorgang ).GetAwaiter();

        private static Task<T> Aufgabe<T>( object vorgang ) => ((Vorgang<T>)vorgang).Aufgabe;
    }
}
