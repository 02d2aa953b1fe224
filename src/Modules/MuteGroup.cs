/*
 * Tracks the mute-group masters of one mixer with a single module registered under key 1, so
 * groups are numbered from 1 and are not split into blocks. Poll requests every group the mixer
 * reports, and the replies arrive at ParseMutegroup.
 */
using System;
using System.Collections.Concurrent;
using YamahaRivage.Main;
using YamahaRivage.Types;

namespace YamahaRivage.Modules
{
  public class MuteGroup : Module
  {
    //Mutegroup
    public DelegateDoubleUshort OnMutegroup { get; set; }

    //Mutegroup Level
    public DelegateUshortShort OnMutegroupLevel { get; set; }

    /// <summary>
    /// It has no parameter, so it does not override Module.addModule; the base Initialize(id,
    /// channelBlock) would call the empty virtual method instead.
    /// </summary>
    internal void addModule()
    {
      if (_mixer.DictModuleMutegroup.ContainsKey(1))
        OnMsg("Error: MuteGroup Modul with this Channel Range already exists.");
      else if (_mixer.DictModuleMutegroup.TryAdd(1, this))
        OnInitComplete(1);
    }

    /// <summary>
    /// There is no initialized guard; repeat calls end at the duplicate check in addModule.
    /// </summary>
    public void Initialize(int id)
    {
      var broker = new Broker();
      if (broker.GetMixer(id) != null)
      {
        _mixer = (Mixer) broker.GetMixer(id);
        // Completion is signalled only when the registration succeeds.
        addModule();
      }
      else
      {
        OnMsg("Error: Mixer ID didn't exist");
      }
    }

    public void Poll()
    {
      //Get Mutegroup State
      for (var i = 1; i <= _mixer.MaxNumberOfMuteGroup; i++)
        _mixer.TcpSend($@"get MIXER:Current/MuteMaster/On {i - 1} 0" + "\n");
    }

    public void ParseMutegroup(int channel, int value)
    {
      // Zero-based index 0 is reported as group 1.
      OnMutegroup((ushort) (channel + 1), (ushort) value);
    }

    public void ChangeModulMutegroup(int group, int value)
    {
        // The group is sent as given minus one, with no range check.
        _mixer.TcpSend($@"set MIXER:Current/MuteMaster/On {group - 1} 0 {value}" + "\n");
    }

    internal static int ChannelsPerBlock => 12;
  }
}
