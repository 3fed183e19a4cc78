/*
 * Makes UnityWebRequestAsyncOperation awaitable. GetAwaiter wraps the operation, and its completed
 * event runs the continuation that OnCompleted stored.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine.Networking;

public class UnityWebRequestAwaiter : INotifyCompletion
{
    private UnityWebRequestAsyncOperation asyncOp;
    private Action continuation;

    public UnityWebRequestAwaiter(UnityWebRequestAsyncOperation asyncOp)
    {
        this.asyncOp = asyncOp;
        asyncOp.completed += OnRequestCompleted;
    }
    public bool IsCompleted { get { return asyncOp.isDone; } }
    /// <summary>
    /// Returns nothing, so callers read the result from the request itself after the await.
    /// </summary>
    public void GetResult() {}
    public void OnCompleted(Action continuation)
    {
        this.continuation = continuation;
    }
    private void OnRequestCompleted(UnityEngine.AsyncOperation obj)
    {
        continuation();
    }
}

public static class ExtensionMethods
{
    public static UnityWebRequestAwaiter GetAwaiter(this UnityWebRequestAsyncOperation asyncOp)
    {
        return new UnityWebRequestAwaiter(asyncOp);
    }
}
