/*
 * Passes a value from Set to waiting threads: the value is stored, then a manual-reset handle is
 * signalled. The handle is never reset, so every later WaitOne returns at once.
 */
namespace ModuleShared;

public class EventWaitTrigger<T> : IDisposable {
    private readonly EventWaitHandle handle = new(false, EventResetMode.ManualReset);
    private T        data;

    public void Set(T data) {
        // The data is stored before signalling, so a released waiter reads the new value.
        this.data = data;

        handle.Set();
    }

    public T WaitOne() {
        handle.WaitOne();

        return data;
    }

    private bool disposedValue;

    protected virtual void Dispose(bool disposing) {
        if (!disposedValue) {
            if (disposing) {
                handle?.Dispose();
            }

            disposedValue = true;
        }
    }

    public void Dispose() {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
