/*
 * Capacity profile of the DSP-R10 with MixerTyp 2. Its mix bus count of 72 is the one value that
 * differs from the CSD-R7. MaxNumberOfStereoInput keeps its base value of 0.
 */
using YamahaRivage.Main;

namespace YamahaRivage.Types
{
    public class DspR10 : Mixer
    {
        public override int MixerTyp => 2;
        public override string ModelName => "DSP-R10";
        public override int MaxNumberOfMonoInput => 144;
        public override int MaxNumberOfMixBus => 72;
        public override int MaxNumberOfMatrixBus => 36;
        public override int MaxNumberOfDca => 24;
        public override int MaxNumberOfMuteGroup => 12;
        public override int MaxNumberOfScene => 1000;
    }
}
