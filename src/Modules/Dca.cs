/*
 * Bridges one block of eight DCA channels between the caller's delegates and the mixer's text
 * protocol. The module registers in the mixer's DCA dictionary under its block number. Poll sends
 * get requests for its eight channels. The mixer's Parse routes each reply here by block, and the
 * Parse methods turn the zero-based mixer index into a module channel from 1 to 8 before raising
 * OnDcaOn or OnDcaLevel. The Change methods work the other way: module channel to mixer channel,
 * checked against the model's DCA count, then sent as a set command with a zero-based index.
 */
using Crestron.SimplSharp;

namespace YamahaRivage.Modules
{
    //=================================
    //===            DCA            ===
    //=================================
    public class Dca : Module
    {
        public Main.DelegateDoubleUshort OnDcaOn { get; set; }
        public Main.DelegateUshortShort OnDcaLevel { get; set; }

        internal static int ChannelsPerBlock => 8;

        //Postcondition: Add Moudule to Mixer if not already exists
        internal override void addModule(int modulId)
        {
            // A second module with the same block number is refused with a message, and
            // OnInitComplete is not raised for it.
            if (_mixer.DictModuleDca.ContainsKey(modulId))
                OnMsg("Error: DCA Modul with this Channel Range already exists.");
            else
            {
                _mixer.DictModuleDca.Add(modulId, this);
                OnInitComplete(1);
            }
        }

        public void Poll()
        {
            // For block 2 this walks mixer channels 9 to 16 and requests indexes 8 to 15; unlike
            // Input.Poll, nothing here compares them with MaxNumberOfDca.
            for (var i = GetChannelByModulChannel(1); i <= GetChannelByModulChannel(ChannelsPerBlock); i++)
            {
                _mixer.TcpSend($"get MIXER:Current/DCA/Fader/On {i - 1} 0\n");
                _mixer.TcpSend($"get MIXER:Current/DCA/Fader/Level {i - 1} 0\n");
            }
        }

        public void ParseDcaOn(int channel, int value)
        {
            // The reply index is zero-based, so it is made one-based before folding: index 10
            // becomes 11, then (11 - 1) % 8 + 1 = 3.
            OnDcaOn((ushort)GetModulChannelByChannel(channel + 1), (ushort)value);
        }

        public void ParseDcaLevel(int channel, int value)
        {
            // The level is cast to short so negative values keep their sign.
            OnDcaLevel((ushort)GetModulChannelByChannel(channel + 1), (short)value);
        }

        public void ChangeModulDcaOn(int channel, int value)
        {
            channel = GetChannelByModulChannel(channel);
            // Only the upper bound is compared; on a 24-DCA model, block 4 channel 1 maps to 25
            // and is refused.
            if (channel > _mixer.MaxNumberOfDca)
            {
                OnMsg("Error: Channelnumber too high...");
            }
            else
            {
                _mixer.TcpSend($"set MIXER:Current/DCA/Fader/On {channel - 1} 0 {value}\n");
            }
        }

        public void ChangeModulDcaLevel(int channel, int value)
        {
            channel = GetChannelByModulChannel(channel);
            if (channel > _mixer.MaxNumberOfDca)
            {
                OnMsg("Error: Channelnumber too high...");
            }
            else
            {
                _mixer.TcpSend($"set MIXER:Current/DCA/Fader/Level {channel - 1} 0 {value}\n");
            }
        }

        //Functions
        //Get Moudle Number from mixer Channel
        internal static int GetBlockByParam0(int param)
        {
            // Takes the zero-based index from a reply: indexes 0 to 7 give block 1 and 8 to 15
            // give block 2.
            return param / ChannelsPerBlock + 1;
        }

        //Get Chanel from Modul and Channel ID
        internal int GetChannelByModulChannel(int modulChannel)
        {
            // Block 3 with module channel 2 gives 2 + 2 * 8 = 18.
            return modulChannel + (_channelBlock - 1) * ChannelsPerBlock;
        }

        //Get Moudle Channel from Channel
        internal int GetModulChannelByChannel(int channel)
        {
            // The inverse of GetChannelByModulChannel, independent of this module's block: channel
            // 18 gives 17 % 8 + 1 = 2.
            return (channel - 1) % ChannelsPerBlock + 1;
        }
    }
}
