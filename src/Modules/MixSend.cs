/*
 * Controls the sends from a block of eight input channels to one mix bus. Initialize stores the
 * bus and block, finds the mixer through the shared broker registry, rejects a bus above the
 * mixer's mix-bus count and registers the module under the block plus the bus times 100. Poll and
 * the Change methods use zero-based channel and bus indexes in the commands, and the Parse methods
 * report block-relative channel numbers.
 */
using System.Collections.Concurrent;
using YamahaRivage.Main;
using YamahaRivage.Types;

namespace YamahaRivage.Modules
{
  public class MixSend : Module
  {
    //MixSendOn
    public DelegateDoubleUshort OnMixSendOn { get; set; }

    //MixSendLevel
    public DelegateUshortShort OnMixSendLevel { get; set; }

    private int _bus;

    /// <summary>
    /// This field hides Module's flag and is the only one this Initialize checks and sets.
    /// </summary>
    private bool initialized;

    internal override void addModule(int modulId)
    {
      if (_mixer.DictModuleMixSend.ContainsKey(modulId))
        OnMsg("Error: MixSend Modul with this Channel/Bus Combination already exists.");
      else if (_mixer.DictModuleMixSend.TryAdd(modulId, this))
        OnInitComplete(1);
    }

    /// <summary>
    /// A missing mixer or a bus that is too high returns before the flag is set, so the call can be
    /// repeated.
    /// </summary>
    public void Initialize(int id, int bus, int channelBlock)
    {
      if (initialized)
      {
        OnMsg("Error: Modul already initialized");
        return;
      }

      _bus = bus;
      _channelBlock = channelBlock;

      var broker = new Broker();

      if (broker.GetMixer(id) == null)
      {
        OnMsg("Error: Mixer ID didn't exist or not initialized");
        return;
      }

      _mixer = (Mixer) broker.GetMixer(id);

      if (_bus > _mixer.MaxNumberOfMixBus)
      {
        OnMsg("Error: MixBus Number too high");
        return;
      }

      // Bus 4, block 2 registers as 402.
      addModule(_channelBlock + _bus * 100);
      initialized = true;
    }

    public void Poll()
    {
      //Get Mix State
      for (var i = GetChannelByModulChannel(1); i <= GetChannelByModulChannel(ChannelsPerBlock); i++)
        if (i <= _mixer.MaxNumberOfMonoInput)
        {
          _mixer.TcpSend($@"get MIXER:Current/InCh/ToMix/On {i - 1} {_bus - 1}" + "\n");
          _mixer.TcpSend($@"get MIXER:Current/InCh/ToMix/Level {i - 1} {_bus - 1}" + "\n");
        }
    }

    public void ParseMonoMixSendOn(int channel, int bus, int value)
    {
      // Reply index 15 becomes channel 16, which is channel 8 within its block.
      OnMixSendOn((ushort) GetModulChannelByChannel(channel + 1), (ushort) value);
    }

    public void ParseMonoMixSendLevel(int channel, int bus, int value)
    {
      OnMixSendLevel((ushort) GetModulChannelByChannel(channel + 1), (short) value);
    }

    public void ChangeModulMixSendOn(int channel, int value)
    {
      channel = GetChannelByModulChannel(channel);

      // Channels past the mono inputs are ignored with no message.
      if (channel > _mixer.MaxNumberOfMonoInput)
        return;

      _mixer.TcpSend($@"set MIXER:Current/InCh/ToMix/On {channel - 1} {_bus - 1} {value}" + "\n");
    }

    public void ChangeModulMixSendLevel(int channel, int value)
    {
      channel = GetChannelByModulChannel(channel);

      if (channel > _mixer.MaxNumberOfMonoInput)
        return;

      _mixer.TcpSend($@"set MIXER:Current/InCh/ToMix/Level {channel - 1} {_bus - 1} {value}" + "\n");
    }

    internal static int ChannelsPerBlock => 8;

    internal static int GetBlockByParam0(int param)
    {
      return param / ChannelsPerBlock + 1;
    }

    internal int GetChannelByModulChannel(int modulChannel)
    {
      return modulChannel + (_channelBlock - 1) * ChannelsPerBlock;
    }

    internal int GetModulChannelByChannel(int channel)
    {
      return (channel - 1) % ChannelsPerBlock + 1;
    }
  }
}
