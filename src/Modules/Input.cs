/*
 * Bridges one block of eight mono input channels between the caller's delegates and the mixer's
 * InCh fader commands, with the same block arithmetic as the DCA module. Unlike the DCA module,
 * Poll skips channels past the model's MaxNumberOfMonoInput, and the Change methods drop
 * out-of-range channels silently instead of sending a message. The mixer's Parse finds the module
 * by block number and calls ParseMonoInputOn or ParseMonoInputLevel, which raise the delegates
 * with a module channel from 1 to 8.
 */
using Crestron.SimplSharp;

namespace YamahaRivage.Modules
{
    //=================================
    //=== MonoInput / StereoInput   ===
    //=================================
    public class Input : Module
    {
        public Main.DelegateDoubleUshort OnInputOn { get; set; }
        public Main.DelegateUshortShort OnInputLevel { get; set; }

        internal static int ChannelsPerBlock => 8;

        //Postcondition: Add Moudule to Mixer if not already exists
        internal override void addModule(int modulId)
        {
            // Registers through TryAdd on the concurrent dictionary, so OnInitComplete is raised
            // only when the insert actually succeeds.
            if (_mixer.DictModuleInput.ContainsKey(modulId))
                OnMsg("Error: Input Modul with this Channel Range already exists.");
            else if (_mixer.DictModuleInput.TryAdd(modulId, this)) OnInitComplete(1);
        }

        //Request Input Status from Mixer
        internal void Poll()
        {
            for (var i = GetChannelByModulChannel(1); i <= GetChannelByModulChannel(ChannelsPerBlock); i++)
            {
                // On a 144-input model, block 19 covers channels 145 to 152 and sends no request
                // at all.
                if (i > _mixer.MaxNumberOfMonoInput) continue;
                _mixer.TcpSend($"get MIXER:Current/InCh/Fader/On {i - 1} 0\n");
                _mixer.TcpSend($"get MIXER:Current/InCh/Fader/Level {i - 1} 0\n");
            }
        }

        internal void ParseMonoInputOn(int channel, int value)
        {
            OnInputOn((ushort)GetModulChannelByChannel(channel + 1), (ushort)value);
        }

        internal void ParseMonoInputLevel(int channel, int value)
        {
            OnInputLevel((ushort)GetModulChannelByChannel(channel + 1), (short)value);
        }

        public void ChangeModulInputOn(int channel, int value)
        {
            channel = GetChannelByModulChannel(channel);
            // Out-of-range channels return with no message and no command sent.
            if (channel > _mixer.MaxNumberOfMonoInput) return;
            _mixer.TcpSend($"set MIXER:Current/InCh/Fader/On {channel - 1} 0 {value}\n");
        }

        public void ChangeModulInputLevel(int channel, int value)
        {
            channel = GetChannelByModulChannel(channel);
            if (channel > _mixer.MaxNumberOfMonoInput) return;
            _mixer.TcpSend($"set MIXER:Current/InCh/Fader/Level {channel - 1} 0 {value}\n");
        }

        //Functions

        //Get Moudle Number from mixer Channel
        internal static int GetBlockByParam0(int param)
        {
            // Zero-based reply index 143 gives 143 / 8 + 1 = 18.
            return param / ChannelsPerBlock + 1;
        }

        //Get Chanel from Modul and Channel ID
        internal int GetChannelByModulChannel(int modulChannel)
        {
            // Block 2 with module channel 1 gives 1 + 8 = 9, sent to the mixer as index 8.
            return modulChannel + (_channelBlock - 1) * ChannelsPerBlock;
        }

        //Get Moudle Channel from Channel
        internal int GetModulChannelByChannel(int channel)
        {
            // Channel 9 gives 8 % 8 + 1 = 1.
            return (channel - 1) % ChannelsPerBlock + 1;
        }
    }
}
