/*
 * Controls one block of four mix buses on a mixer. It translates block-relative bus numbers 1 to 4
 * into the mixer's zero-based indexes for get and set commands, and maps replies back.
 * Module.Initialize supplies the block and registers the module in the mixer's mix-bus table under
 * that block number.
 */
using System;
using System.Collections.Concurrent;
using YamahaRivage.Main;

namespace YamahaRivage.Modules
{
  public class MixBus : Module
  {
    //Bus On
    public DelegateDoubleUshort OnMixBusOn { get; set; }

    //Bus Level
    public DelegateUshortShort OnMixBusLevel { get; set; }

    /// <summary>
    /// A duplicate block is reported; completion fires only after a successful add.
    /// </summary>
    internal override void addModule(int modulId)
    {
      if (_mixer.DictModuleMixBus.ContainsKey(modulId))
        OnMsg("Error: MixBus Modul with this Channel Range already exists.");
      else if (_mixer.DictModuleMixBus.TryAdd(modulId, this))
        OnInitComplete(1);
    }

    public void Poll()
    {
      //Get Mix State
      for (var i = GetChannelByModulChannel(1); i <= GetChannelByModulChannel(ChannelsPerBlock); i++)
      {
        _mixer.TcpSend($@"get MIXER:Current/Mix/Fader/On {i - 1} 0" + "\n");
        _mixer.TcpSend($@"get MIXER:Current/Mix/Fader/Level {i - 1} 0" + "\n");
      }
    }

    public void ParseMixBusOn(int channel, int value)
    {
      // Reply index 2 becomes bus 3 of its block.
      OnMixBusOn((ushort) GetModulChannelByChannel(channel + 1), (ushort) value);
    }

    public void ParseMixBusLevel(int channel, int value)
    {
      OnMixBusLevel((ushort) GetModulChannelByChannel(channel + 1), (short) value);
    }

    public void ChangeModulMixBusOn(int channel, int value)
    {
      channel = GetChannelByModulChannel(channel);

      // Bus numbers above the mixer's mix-bus count produce a message instead of a command.
      if (channel > _mixer.MaxNumberOfMixBus)
        OnMsg("Error: Channelnumber too high...");
      else
        _mixer.TcpSend($@"set MIXER:Current/Mix/Fader/On {channel - 1} 0 {value}" + "\n");
    }

    public void ChangeModulMixBusLevel(int channel, int value)
    {
      channel = GetChannelByModulChannel(channel);

      if (channel > _mixer.MaxNumberOfMixBus)
        OnMsg("Error: Channelnumber too high...");
      else
        _mixer.TcpSend($@"set MIXER:Current/Mix/Fader/Level {channel - 1} 0 {value}" + "\n");
    }

    internal static int ChannelsPerBlock => 4;

    /// <summary>
    /// Zero-based index 7 gives 7 / 4 + 1 = block 2.
    /// </summary>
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
