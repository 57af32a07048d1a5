/*
 * Declares a single callback that takes receive and transmit byte-array buffers.
 */
namespace PelreMex;

public interface IAudioHandler
{
    void AudioCallback(byte[][] rxData, byte[][] txData);
}
