/*
 * Reads and recalls scenes on one mixer through a single module registered under key 1. Poll asks
 * for the current scene, ParseScene passes the scene and sub-scene numbers on, and Recall sends a
 * recall command.
 */
using System.Collections.Concurrent;
using YamahaRivage.Main;
using YamahaRivage.Types;

namespace YamahaRivage.Modules
{
  public class Scene : Module
  {
    private const int maxSceneRivage = 1000;

    public DelegateDoubleUshort OnScene { get; set; }

    internal void addModule()
    {
      if (_mixer.DictModuleScene.ContainsKey(1))
        OnMsg("Error: Scene Modul already exists.");
      else if (_mixer.DictModuleScene.TryAdd(1, this))
        OnInitComplete(1);
    }

    public void Initialize(int id)
    {
      var broker = new Broker();
      if (broker.GetMixer(id) != null)
      {
        _mixer = (Mixer) broker.GetMixer(id);
        addModule();
      }
      else
      {
        OnMsg("Error: Mixer ID didn't exist");
      }
    }

    public void Poll()
    {
        _mixer.TcpSend($@"sscurrentt_ex MIXER:Lib/Scene" + "\n");
    }

     public void ParseScene(int scene, int subScene)
     {
         OnScene((ushort)scene, (ushort)subScene);
     }

    public void Recall(int scene, int subScene)
    {
      // Accepts scenes 1 to 999 and sub-scenes 0 to 99.
      if (scene < 1 || scene > 999 || subScene < 0 || subScene > 99) 
      {
        OnMsg("Error: Wrong scene number");
        return;
      }
      // The sub-scene is padded to two digits, so scene 12 with sub-scene 5 is sent as "12.05".
      _mixer.TcpSend($@"ssrecallt_ex MIXER:Lib/Scene" + $" \"{scene}.{subScene:00}\"\n");
    }
  }
}
