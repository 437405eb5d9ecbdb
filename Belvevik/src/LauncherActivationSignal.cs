/*
 * Uses a named auto-reset event so that a second start can wake the running launcher. The running
 * launcher creates the event and runs activate on a thread-pool thread each time the event is set.
 * A second start calls Request to set it.
 */
using System.Runtime.Versioning;

namespace Belvevik;

/// <summary>Wakes the running launcher when a repeated start cannot acquire its singleton mutex.</summary>
[SupportedOSPlatform("windows")]
public sealed class LauncherActivationSignal : IDisposable
{
    readonly EventWaitHandle signal;
    readonly RegisteredWaitHandle registration;
    volatile bool disposed;
    public LauncherActivationSignal(string name, Action activate)
    {
        signal = new EventWaitHandle(false, EventResetMode.AutoReset, name);
        // Passing false keeps the wait registered after each signal. The disposed check stops
        // callbacks that race with Dispose.
        registration = ThreadPool.RegisterWaitForSingleObject(signal, (_, _) => { if (!disposed) activate(); }, null, Timeout.Infinite, false);
    }
    public static bool Request(string name)
    {
        try
        {
            using var signal = EventWaitHandle.OpenExisting(name);
            // Request returns false if no launcher has created the event or if access is denied.
            return signal.Set();
        }
        catch (WaitHandleCannotBeOpenedException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
    public void Dispose()
    {
        disposed = true;
        registration.Unregister(null);
        signal.Dispose();
    }
}
