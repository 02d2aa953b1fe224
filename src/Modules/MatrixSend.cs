/*
 * Controls the sends from a block of eight input channels to one matrix bus. Initialize stores the
 * bus and block and finds the mixer through the shared broker registry. It then checks the bus
 * against the mixer's matrix-bus count and registers the module under the block plus the bus times
 * 100. Poll requests the on state and the level for each channel in the block. Replies come back
 * through the Parse methods, which report block-relative channel numbers, while the Change methods
 * send set commands for mono inputs only.
 */
using System.Collections.Concurrent;
using YamahaRivage.Main;
using YamahaRivage.Types;

namespace YamahaRivage.Modules
{
  public class MatrixSend : Module
  {
    //MonoMatrixSendOn
    public DelegateDoubleUshort OnMatrixSendOn { get; set; }

    //MatrixSendSendLevel
    public DelegateUshortShort OnMatrixSendLevel { get; set; }

    private int _bus;

    /// <summary>
    /// This field hides the flag in Module; this class's Initialize checks and sets only this one.
    /// </summary>
    private bool initialized;

    internal override void addModule(int modulId)
    {
      if (_mixer.DictModuleMatrixSend.ContainsKey(modulId))
        OnMsg("Error: MatrixSend Modul with this Channel/Bus Combination already exists.");
      else if (_mixer.DictModuleMatrixSend.TryAdd(modulId, this))
        OnInitComplete(1);
    }

    /// <summary>
    /// Takes a bus as well as a block. If the mixer is missing or the bus is too high, it returns
    /// before the flag is set, so the call can be repeated.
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

      if (_bus > _mixer.MaxNumberOfMatrixBus)
      {
        OnMsg("Error: MixBus Number too high");
        return;
      }

      // Block 3 on bus 2 registers as 203, so one table holds every bus and block pair as long as
      // blocks stay below 100.
      addModule(_channelBlock + _bus * 100);
      initialized = true;
    }


    public void Poll()
    {
      //Get Matrix Send State
      for (var i = GetChannelByModulChannel(1); i <= GetChannelByModulChannel(ChannelsPerBlock); i++)
      {
        // Channels past the mono inputs are polled only up to the stereo inputs, shifted to start
        // again at 1; with 144 mono inputs, channel 145 is sent as index 0.
        if (i <= _mixer.MaxNumberOfMonoInput)
        {
          _mixer.TcpSend($@"get MIXER:Current/InCh/ToMtrx/On {i - 1} {_bus - 1}" + "\n");
          _mixer.TcpSend($@"get MIXER:Current/InCh/ToMtrx/Level {i - 1} {_bus - 1}" + "\n");
        }
        else if (i <= _mixer.MaxNumberOfMonoInput + _mixer.MaxNumberOfStereoInput)
        {
          var sCh = i - _mixer.MaxNumberOfMonoInput;

          _mixer.TcpSend($@"get MIXER:Current/InCh/ToMtrx/On {sCh - 1} {_bus - 1}" + "\n");
          _mixer.TcpSend($@"get MIXER:Current/InCh/ToMtrx/Level {sCh - 1} {_bus - 1}" + "\n");
        }
      }
    }

    public void ParseMonoMatrixSendOn(int channel, int bus, int value)
    {
      // Reply index 9 becomes channel 10, which is channel 2 within the block.
      OnMatrixSendOn((ushort) GetModulChannelByChannel(channel + 1), (ushort) value);
    }

    public void ParseMonoMatrixSendLevel(int channel, int bus, int value)
    {
        OnMatrixSendLevel((ushort) GetModulChannelByChannel(channel + 1), (short) value);
    }

    public void ChangeModulMatrixSendOn(int channel, int value)
    {
      channel = GetChannelByModulChannel(channel);

      // Channels past the mono inputs are dropped with no message, although Poll also covers
      // stereo inputs.
      if (channel > _mixer.MaxNumberOfMonoInput)
        return;

      _mixer.TcpSend($@"set MIXER:Current/InCh/ToMtrx/On {channel - 1} {_bus - 1} {value}" + "\n");
    }

    public void ChangeModulMatrixSendLevel(int channel, int value)
    {
      channel = GetChannelByModulChannel(channel);

      if (channel > _mixer.MaxNumberOfMonoInput)
        return;

      _mixer.TcpSend($@"set MIXER:Current/InCh/ToMtrx/Level {channel - 1} {_bus - 1} {value}" + "\n");
    }

    /// <summary>
    /// With eight channels per block, block 3 covers channels 17 to 24.
    /// </summary>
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
