/*
 * Read-only view of an encoder's id, name, codec profile, bitrate and enabled state.
 */
namespace CalsaNiaPrototypes
{
  public interface IEncoder
  {
    int Id { get; }

    CodecProfile Profile { get; }

    int Bitrate { get; }

    bool Enabled { get; }

    string Name { get; }
  }
}
