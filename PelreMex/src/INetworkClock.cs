using PelreMex.Timers;

namespace PelreMex;

public interface INetworkClock
{
    /// <summary>
    /// Gets the current master clock identifier.
    /// </summary>
    string MasterClock();
    
    /// <summary>
    /// Gets a timestamp from the network clock.
    /// </summary>
    ulong GetTimeStamp();

    /// <summary>
    /// The clock is driven by the timer passed in here.
    /// </summary>
    void Start(ITicTimer timer);
    void Stop();
}
