// Stand-in for the Windows Runtime async operation that the Windows Store API returns, which
// needs Windows: an operation wraps a Task, and the AsTask and GetAwaiter extensions that
// Windows keeps in namespace System hand that task on to .AsTask() and await.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        Task<TResult> Task { get; }
    }

    internal class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        public AsyncOperation(System.Func<TResult> work)
        {
            Task = System.Threading.Tasks.Task.Run(work);
        }

        public Task<TResult> Task { get; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.Task;
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.Task.GetAwaiter();
        }
    }
}
