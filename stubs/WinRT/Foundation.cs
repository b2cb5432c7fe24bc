// Stand-in for Windows.Foundation (WinRT): TypedEventHandler, Deferral, and the AsTask(ct) of
// System.WindowsRuntimeSystemExtensions (System.Runtime.WindowsRuntime.dll, which Mono lacks).
// The stand-ins' *Async methods return Tasks; one that WinRT could cancel (DataReader.LoadAsync)
// registers how, and AsTask(ct) cancels it when the token fires.
using System.Runtime.CompilerServices;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public sealed class Deferral(Action completed)
    {
        public void Complete() => completed();
    }

    /// How to cancel an operation, for AsTask(ct).
    internal static class Cancellable
    {
        private static readonly ConditionalWeakTable<Task, CancellationTokenSource> Sources = new();

        internal static void Track(Task operation, CancellationTokenSource cancel) => Sources.Add(operation, cancel);

        internal static bool TryGet(Task operation, out CancellationTokenSource cancel) => Sources.TryGetValue(operation, out cancel);
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// The operation as a task the token cancels (OperationCanceledException).
        public static async Task<T> AsTask<T>(this Task<T> operation, CancellationToken cancellationToken)
        {
            if (global::Windows.Foundation.Cancellable.TryGet(operation, out var cancel))
            {
                using (cancellationToken.Register(cancel.Cancel))
                    return await operation;
            }
            var stop = new TaskCompletionSource<T>();
            using (cancellationToken.Register(() => stop.TrySetCanceled(cancellationToken)))
                return await await Task.WhenAny(operation, stop.Task);
        }
    }
}
