/*
 * Contract for a named, enableable component that receives its audio source through Init, is
 * started with Play and stopped with Stop. It can be renamed, and it holds key/value metadata plus
 * a time-limited history of timestamped string pairs.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;

namespace CalsaNiaPrototypes
{
  public interface IPackager
  {
    int Id { get; }

    string Name { get; }

    bool InternallyTriggered { get; }

    bool Enabled { get; }

    void SetMetadata (Dictionary<string, string> metadata);
    void SetMetadata (string key, string value);
    string GetMetadata (string key);
    TimeLimitedQueue<Tuple<DateTime, string, string>> MetadataHistory { get; }

    void Init (IWaveProvider waveProvider);

    void Rename (string name);

    void Play ();
    void Stop ();
  }
}
