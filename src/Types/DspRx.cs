/*
 * Capacity profile of the DSP-RX with MixerTyp 3: 120 inputs, 48 mix buses and 24 matrix buses,
 * and the same DCA, mute group and scene limits as the other models.
 */
using YamahaRivage.Main;

namespace YamahaRivage.Types
{
    public class DspRx : Mixer
    {
        public override int MixerTyp => 3;
        public override string ModelName => "DSP-RX";
        public override int MaxNumberOfMonoInput => 120;
        public override int MaxNumberOfMixBus => 48;
        public override int MaxNumberOfMatrixBus => 24;
        public override int MaxNumberOfDca => 24;
        public override int MaxNumberOfMuteGroup => 12;
        public override int MaxNumberOfScene => 1000;
    }
}
