/*
 * Tries a named mutex without waiting; Acquired reports whether this process holds it, and Dispose
 * releases it only then.
 */
namespace Belvevik;

/// <summary>Guarantees one launcher instance per mutex name.</summary>
public sealed class LauncherInstanceGate : IDisposable
{
    readonly Mutex mutex;
    public bool Acquired { get; }
    public LauncherInstanceGate(string name)
    {
        mutex = new Mutex(false, name);
        // An abandoned mutex still passes ownership to this process, so it counts as acquired.
        try { Acquired = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { Acquired = true; }
    }
    public void Dispose() { if (Acquired) mutex.ReleaseMutex(); mutex.Dispose(); }
}
