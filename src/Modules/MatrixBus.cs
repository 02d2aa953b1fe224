/*
 * Controls one block of four matrix buses on a mixer. It turns block-relative bus numbers 1 to 4
 * into the mixer's zero-based indexes for text get and set commands, and maps incoming values back
 * to block-relative numbers. The block number comes from Module.Initialize, which registers the
 * module in the mixer's matrix-bus table under that number.
 */
using System;
using System.Collections.Concurrent;
using YamahaRivage.Main;

namespace YamahaRivage.Modules
{
  public class MatrixBus : Module
  {
    //Bus Matrix On
    public DelegateDoubleUshort OnMatrixBusOn { get; set; }

    //Bus Matrix Level
    public DelegateUshortShort OnMatrixBusLevel { get; set; }

    /// <summary>
    /// A second module for the same block is refused; completion fires only when the add succeeds.
    /// </summary>
    internal override void addModule(int modulId)
    {
      if (_mixer.DictModuleMatrixBus.ContainsKey(modulId))
        OnMsg("Error: MatrixBus Modul with this Channel Range already exists.");
      else if (_mixer.DictModuleMatrixBus.TryAdd(modulId, this))
        OnInitComplete(1);
    }

    internal void Poll()
    {
      //Get Matrix State
      for (var i = GetChannelByModulChannel(1); i <= GetChannelByModulChannel(ChannelsPerBlock); i++)
      {
        _mixer.TcpSend($@"get MIXER:Current/Mtrx/Fader/On {i - 1} 0" + "\n");
        _mixer.TcpSend($@"get MIXER:Current/Mtrx/Fader/Level {i - 1} 0" + "\n");
      }
    }

    internal void ParseMatrixBusOn(int channel, int value)
    {
      // Reply index 5 becomes bus 6, which is bus 2 within its block.
      OnMatrixBusOn((ushort) GetModulChannelByChannel(channel + 1), (ushort) value);
    }

    internal void ParseMatrixBusLevel(int channel, int value)
    {
      OnMatrixBusLevel((ushort) GetModulChannelByChannel(channel + 1), (short) value);
    }

    public void ChangeModulMatrixBusOn(int channel, int value)
    {
      channel = GetChannelByModulChannel(channel);

      // Only the upper limit is checked.
      if (channel > _mixer.MaxNumberOfMatrixBus)
        OnMsg("Error: Channelnumber too high...");
      else
        _mixer.TcpSend($@"set MIXER:Current/Mtrx/Fader/On {channel - 1} 0 {value}" + "\n");
    }

    public void ChangeModulMatrixBusLevel(int channel, int value)
    {
      channel = GetChannelByModulChannel(channel);

      if (channel > _mixer.MaxNumberOfMatrixBus)
        OnMsg("Error: Channelnumber too high...");
      else
        _mixer.TcpSend($"set MIXER:Current/Mtrx/Fader/Level {channel - 1} 0 {value}\n");
    }

    internal static int ChannelsPerBlock => 4;

    /// <summary>
    /// Maps a zero-based index to its block: index 5 gives 5 / 4 + 1 = 2.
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
