/*
 * Connects the single master module to a mixer and maps two master outputs onto the stereo fader
 * indexes. Initialize looks up the mixer by id through a new Broker and sets _mixer before
 * addModule, because addModule reads the mixer's dictionary. The module is always stored under key
 * 1, and that is the key the mixer's Parse uses. Poll requests stereo fader indexes 0 to 2.
 * Replies fold indexes 0 and 1 into output 1 and higher indexes into output 2. Commands for output
 * 1 go to index 0 and commands for output 2 go to index 2.
 */
using Crestron.SimplSharp;
using YamahaRivage.Main;
using YamahaRivage.Types;

namespace YamahaRivage.Modules
{
    public class Master : Module
    {
        public Main.DelegateDoubleUshort OnMasterOn { get; set; }
        public Main.DelegateUshortShort OnMasterLevel { get; set; }


        //Precondition: Mixer must be already initialised
        //Postcondition: Connets the Module to the Mixer with his references
        internal void addModule()
        {
            if (_mixer.DictModuleMaster.ContainsKey(1))
                OnMsg("Error: Master Modul with this Channel Range already exists.");
            else if (_mixer.DictModuleMaster.TryAdd(1, this)) OnInitComplete(1);
        }

        public void Initialize(int id)
        {
            var broker = new Broker();
            // If no mixer is registered under this id, only a message is sent and _mixer is left
            // unset, so Poll and the Change methods must not be used afterwards.
            if (broker.GetMixer(id) != null)
            {
                _mixer = (Mixer)broker.GetMixer(id);
                addModule();
            }
            else OnMsg("Error: Mixer ID didn't exist");
        }

        internal void Poll()
        {
            // Requests indexes 0, 1 and 2.
            for (var i = 1; i <= 3; i++)
            {
                _mixer.TcpSend($"get MIXER:Current/St/Fader/On {i - 1} 0\n");
                _mixer.TcpSend($"get MIXER:Current/St/Fader/Level {i - 1} 0\n");
            }
        }

        public void ParseStereoMasterOn(int channel, int value)
        {
            // Index 0 or 1 is reported as output 1, and index 2 or more as output 2.
            channel = channel <= 1 ? 0 : 1;
            OnMasterOn((ushort)(channel + 1), (ushort)value);
        }

        public void ParseStereoMasterLevel(int channel, int value)
        {
            channel = channel <= 1 ? 0 : 1;
            OnMasterLevel((ushort)(channel + 1), (short)value);
        }

        public void ParseMonoMasterOn(int channel, int value)
        {
            // No folding here: index n is reported as output n + 1.
            OnMasterOn((ushort)(channel + 1), (ushort)value);
        }

        public void ParseMonoMasterLevel(int channel, int value)
        {
            OnMasterLevel((ushort)(channel + 1), (short)value);
        }

        public void ChangeModulMasterOn(int channel, int value)
        {
            // Any channel other than 1 or 2 sends nothing.
            if (channel == 1) _mixer.TcpSend($"set MIXER:Current/St/Fader/On 0 0 {value}\n");
            if (channel == 2) _mixer.TcpSend($"set MIXER:Current/St/Fader/On 2 0 {value}\n");
        }

        public void ChangeModulMasterLevel(int channel, int value)
        {
            if (channel == 1) _mixer.TcpSend($"set MIXER:Current/St/Fader/Level 0 0 {value}\n");
            if (channel == 2) _mixer.TcpSend($"set MIXER:Current/St/Fader/Level 2 0 {value}\n");
        }
    }
}
