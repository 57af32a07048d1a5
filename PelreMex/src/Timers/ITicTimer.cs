namespace PelreMex.Timers;

public interface ITicTimer
{
    /// <summary>
    ///     Start the timer for a given action.
    /// </summary>
    /// <param name="action">The action to be released when timer expires</param>
    void Start(Action action);

    /// <summary>
    ///     Returns the current 64 bit clock time.
    /// </summary>
    /// <returns>Timer performance counter</returns>
    long GetClockTime();

    void SetPeriod(int adjustedInterval);

    /// <summary>
    /// Declared directly, not via IDisposable, so a using statement cannot dispose it.
    /// </summary>
    void Dispose();
}
