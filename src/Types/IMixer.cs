/*
 * Describes what each mixer model exposes: the channel, bus, group and scene counts that modules
 * use to bound commands, plus sending, polling, debug and connection calls, the last four of which
 * Broker passes on.
 */
using Crestron.SimplSharp;

namespace YamahaRivage.Types
{
  public interface IMixer
  {
    int MixerTyp { get; }

    int MaxNumberOfMonoInput { get; }

    int MaxNumberOfStereoInput { get; }

    int MaxNumberOfMixBus { get; }

    int MaxNumberOfMatrixBus { get; }

    int MaxNumberOfDca { get; }

    int MaxNumberOfMuteGroup { get; }

    int MaxNumberOfScene { get; }

    string ModelName { get; }

    void SendMsg(SimplSharpString msg);

    void Poll();

    void Debug(bool debug);

    void Connect();

    void Disconnect();
  }
}
