/*
 * Keeps a registry of mixer connections keyed by an id from 1 to 9 and passes per-id commands on
 * to them. Initialize checks the address and id, creates the mixer object for the requested type
 * code and hands it the id, port, address and this broker. Poll, Connect, Disconnect and the debug
 * switches reach a mixer only when its id is in range and registered. The registry is static, so
 * every Broker object, including ones made with new, sees the same mixers, while each object has
 * its own callback properties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using YamahaRivage.Modules;
using YamahaRivage.Types;

namespace YamahaRivage.Main
{
  public sealed class Broker
  {
    /// <summary>
    /// Static, so the singleton and every other Broker object share one set of mixers; a concurrent
    /// dictionary lets adds and lookups run on different threads without a lock.
    /// </summary>
    private static readonly ConcurrentDictionary<int, IMixer> _dictMixer = new ConcurrentDictionary<int, IMixer>();

    /// <summary>
    /// One flag for the whole broker: switching debug for any mixer decides whether Initialize
    /// reports added mixers.
    /// </summary>
    private bool debug;

    public static Broker Instance => Nested.instance;

    public DelegateUshort OnInitComplete { get; set; }

    public DelegateUshort OnConnectionState { get; set; }

    public DelegateString OnMsg { get; set; }

    public DelegateString OnProtokollVersion { get; set; }

    public DelegateString OnFirmwareVersion { get; set; }

    public DelegateString OnParamSetVersion { get; set; }

    public DelegateString OnModelName { get; set; }

    /// <summary>
    /// Type codes 1 to 4 each select one mixer class.
    /// </summary>
    private void AddMixer(int id, int typ, int port, string address)
    {
      switch (typ)
      {
        case 1:
          _dictMixer.TryAdd(id, new CsdR7());
          break;
        case 2:
          _dictMixer.TryAdd(id, new DspR10());
          break;
        case 3:
          _dictMixer.TryAdd(id, new DspRx());
          break;
        case 4:
          _dictMixer.TryAdd(id, new DspRxEx());
          break;
        // An unknown type adds nothing and is reported.
        default:
          OnMsg("Error: Unknown Mixer Typ!");
          return;
      }

      // The mixer is read back from the registry and cast to Mixer, so every class created above
      // must derive from Mixer.
      var mixer = (Mixer) GetMixer(id);
      mixer.Initialize(id, port, address, this);
    }

    private bool isValidId(int id)
    {
      // Ids outside 1 to 9 are refused without any message.
      if (id < 1 || id > 9)
        return false;
      return true;
    }

    private bool isValidMixer(int id)
    {
      if (!isValidId(id))
        return false;
      if (!_dictMixer.ContainsKey(id))
        return false;
      return true;
    }

    public void Initialize(int id, int typ, int port, string address)
    {
      // An empty address throws before any other check, even for an id that is out of range.
      if (address == "")
      {
        throw new ArgumentNullException(nameof(address));
      }

      if (!isValidId(id))
        return;

      // A registered id is never replaced; reusing it only produces a message.
      if (_dictMixer.ContainsKey(id))
      {
        OnMsg("Error: Double Mixer ID!");
        return;
      }

      AddMixer(id, typ, port, address);

      if (debug)
        OnMsg($"Added Mixer ID {id} with Typ {typ}, Address {address}");
    }

    public void Poll(int id)
    {
      if (isValidMixer(id))
        GetMixer(id).Poll();
    }

    public void SetDebugOn(int id)
    {
      if (isValidMixer(id))
      {
        debug = true;
        GetMixer(id).Debug(true);
      }
    }

    public void SetDebugOff(int id)
    {
      if (isValidMixer(id))
      {
        debug = false;
        GetMixer(id).Debug(false);
      }
    }

    public void Connect(int id)
    {
      if (isValidMixer(id))
        GetMixer(id).Connect();
    }

    public void Disconnect(int id)
    {
      if (isValidMixer(id))
        GetMixer(id).Disconnect();
    }

    public IMixer GetMixer(int id)
    {
      // Unlike the public commands, this does not check the 1 to 9 range; any unregistered id
      // yields null.
      return _dictMixer.ContainsKey(id) ? _dictMixer[id] : null;
    }

    /// <summary>
    /// The instance is created when the runtime initializes Nested, and that type initialization is
    /// thread-safe.
    /// </summary>
    private class Nested
    {
      internal static readonly Broker instance = new Broker();
    }
  }
}
