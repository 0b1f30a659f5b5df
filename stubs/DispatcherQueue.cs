// Stand-in for WinUI's Microsoft.UI.Dispatching.DispatcherQueue, which exists on Windows only: just the
// member that MeshService calls. Only the tests compile it; it runs each handler at once, on the caller's
// thread.
namespace Microsoft.UI.Dispatching;

public delegate void DispatcherQueueHandler();

public sealed class DispatcherQueue
{
    public bool TryEnqueue(DispatcherQueueHandler callback)
    {
        callback();
        return true;
    }
}
