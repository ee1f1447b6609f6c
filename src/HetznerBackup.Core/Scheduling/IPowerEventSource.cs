/*
 * Publishes PowerEvent values through one event, with Start and Dispose.
 */
namespace HetznerBackup.Core.Scheduling;

/// <summary>Raised on sleep/resume/clean-shutdown.</summary>
public interface IPowerEventSource : IDisposable
{
    event Action<PowerEvent> PowerEventReceived;

    void Start();
}
