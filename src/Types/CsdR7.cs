/*
 * Capacity profile of the CSD-R7 with MixerTyp 1: the modules check these limits before they send.
 * MaxNumberOfStereoInput is not overridden, so it stays 0.
 */
using YamahaRivage.Main;

namespace YamahaRivage.Types
{
    public class CsdR7 : Mixer
    {
        public override int MixerTyp => 1;
        public override string ModelName => "CSD-R7";
        public override int MaxNumberOfMonoInput => 144;
        public override int MaxNumberOfMixBus => 60;
        public override int MaxNumberOfMatrixBus => 36;
        public override int MaxNumberOfDca => 24;
        public override int MaxNumberOfMuteGroup => 12;
        public override int MaxNumberOfScene => 1000;
    }
}
