/*
 * Base for modules tied to one mixer and one channel block. Initialize finds the mixer through the
 * static broker registry, stores it and calls the subclass's addModule to register itself. After
 * that, the subclasses' Poll and Change methods send commands through the stored mixer.
 */
using YamahaRivage.Main;
using YamahaRivage.Types;

namespace YamahaRivage.Modules
{
  public abstract class Module
  {
    internal int _channelBlock;

    internal Mixer _mixer;

    internal bool initialized;

    public DelegateUshort OnInitComplete { get; set; }

    public DelegateString OnMsg { set; get; }

    internal virtual void addModule(int modulId)
    {
    }

    public void Initialize(int id, int channelBlock)
    {
      if (initialized)
      {
        OnMsg("Error: Modul already initialized");
        return;
      }

      _channelBlock = channelBlock;

      var broker = new Broker();

      if (broker.GetMixer(id) == null)
      {
        OnMsg("Error: Mixer ID didn't exist or not initialized");
        return;
      }

      _mixer = (Mixer) broker.GetMixer(id);

      // Registration happens only on the first successful call per instance; addModule signals
      // completion when it registers.
      addModule(_channelBlock);
      // Set even when addModule only reported a duplicate, so any later call is refused.
      initialized = true;
    }

    /// <summary>
    /// Clamps a value to the short range that level callbacks carry: 40000 becomes 32767.
    /// </summary>
    internal int getValueInBoundaries(int value)
    {
      if (value < short.MinValue)
        value = short.MinValue;

      if (value > short.MaxValue)
        value = short.MaxValue;

      return value;
    }
  }
}
