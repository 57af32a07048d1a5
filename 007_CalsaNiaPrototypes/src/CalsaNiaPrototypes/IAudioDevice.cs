using NAudio.Wave;

namespace CalsaNiaPrototypes
{
  public interface IAudioDevice
  {
    int Id { get; }
    string Name { get; }

    int GetProcessorLatency ();
  }
}
