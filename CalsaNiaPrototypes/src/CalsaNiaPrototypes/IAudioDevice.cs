/*
 * Contract for an identified, named audio device that reports processor latency and accepts RDS
 * PS, RT and TA/TP settings.
 */
using NAudio.Wave;

namespace CalsaNiaPrototypes
{
  public interface IAudioDevice
  {
    int Id { get; }
    string Name { get; }

    int GetProcessorLatency ();

    void SetRdsPs (string text, bool now);
    void SetRdsRt (bool on, string text, bool now);
    void SetRdsTa (bool tp, bool ta);
  }
}
