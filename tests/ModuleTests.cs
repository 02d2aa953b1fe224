using Xunit;
using YamahaRivage.Modules;

namespace MixerControl.Tests
{
    /// <summary>
    /// Mixer 1 is a DSP-RX: 120 mono inputs, 48 mix buses, 24 matrix buses, 24 DCAs. The send
    /// modules are on bus 3.
    /// </summary>
    public class ModuleTests
    {
        /// <summary>
        /// Worked indices for block 2, channel 3: inputs and DCAs have eight channels a block,
        /// giving (2-1)*8+3-1 = 10. Mix and matrix buses have four a block, giving (2-1)*4+3-1 = 6.
        /// The send modules sit on bus 3, which is console index 2.
        /// </summary>
        [Theory]
        [InlineData("Input", "InCh/Fader", "10 0")]
        [InlineData("MixBus", "Mix/Fader", "6 0")]
        [InlineData("MixSend", "InCh/ToMix", "10 2")]
        [InlineData("MatrixBus", "Mtrx/Fader", "6 0")]
        [InlineData("MatrixSend", "InCh/ToMtrx", "10 2")]
        [InlineData("Dca", "DCA/Fader", "10 0")]
        public void A_change_on_block_2_reaches_its_console_channel_and_comes_back_at_its_panel_channel(
            string kind, string path, string consoleIndices)
        {
            var label = kind + "2";
            var mark = Rig.Mark();

            Rig.Call(label, $"ChangeModul{kind}On", 3, 1);
            Rig.Call(label, $"ChangeModul{kind}Level", 3, -1234);

            Rig.WaitFor(mark, $"{label} On{kind}On 3 1", $"{label} On{kind}Level 3 -1234");
            Assert.Equal($"OK get MIXER:Current/{path}/Level {consoleIndices} -1234",
                Rig.AskConsole($"get MIXER:Current/{path}/Level {consoleIndices}"));
        }

        /// <summary>
        /// Each label's channel 1 falls one past the count. For DCA block 4: 3*8 = 24, the 25th of
        /// 24. For mix bus block 13: 12*4 = 48, the 49th of 48. For matrix bus block 7: 6*4 = 24,
        /// the 25th of 24.
        /// </summary>
        [Theory]
        [InlineData("Dca4", "Dca")]
        [InlineData("MixBus13", "MixBus")]
        [InlineData("MatrixBus7", "MatrixBus")]
        public void A_channel_past_the_count_of_a_bus_or_dca_is_reported(string label, string kind)
        {
            var mark = Rig.Mark();

            Rig.Call(label, $"ChangeModul{kind}On", 1, 1);
            Rig.Call(label, $"ChangeModul{kind}Level", 1, -100);

            // The same error comes twice, once for the On change and once for the Level change.
            Rig.WaitFor(mark, $"{label} OnMsg Error: Channelnumber too high...",
                $"{label} OnMsg Error: Channelnumber too high...");
        }

        [Theory]
        [InlineData("Input")]
        [InlineData("MixSend")]
        [InlineData("MatrixSend")]
        public void A_channel_past_the_mono_inputs_sends_nothing(string kind)
        {
            var mark = Rig.Mark();

            // Block 16, channel 1 is console index 15*8 = 120, the 121st of 120 mono inputs.
            // Unlike the bus case, it is dropped without an error entry.
            Rig.Call(kind + "16", $"ChangeModul{kind}On", 1, 1);
            Rig.Call(kind + "16", $"ChangeModul{kind}Level", 1, -100);
            // Answers come in order, so the next change's answer follows any of the ones above.
            Rig.Call(kind + "2", $"ChangeModul{kind}On", 4, 1);

            Rig.WaitFor(mark, $"{kind}2 On{kind}On 4 1");
            Assert.DoesNotContain(Rig.Since(mark), e => e.StartsWith(kind + "16 "));
        }

        [Fact]
        public void Initialize_reports_an_unknown_mixer_a_repeat_a_taken_block_and_a_bus_past_the_count()
        {
            var mark = Rig.Mark();

            Rig.Wire(new Input(), "Orphan").Initialize(9, 1);
            Rig.Modules["Input2"].Initialize(Rig.Connected, 2);
            Rig.Wire(new Input(), "SecondInput2").Initialize(Rig.Connected, 2);
            Rig.Wire(new MixSend(), "MixSendBus49").Initialize(Rig.Connected, 49, 1);
            Rig.Wire(new MatrixSend(), "MatrixSendBus25").Initialize(Rig.Connected, 25, 1);

            // Assert.Equal on the whole log since the mark shows that each error is logged at
            // once, in call order, and that nothing else is logged. Bus 49 is one past 48 mix
            // buses and bus 25 one past 24 matrix buses.
            Assert.Equal(new[]
            {
                "Orphan OnMsg Error: Mixer ID didn't exist or not initialized",
                "Input2 OnMsg Error: Modul already initialized",
                "SecondInput2 OnMsg Error: Input Modul with this Channel Range already exists.",
                "MixSendBus49 OnMsg Error: MixBus Number too high",
                "MatrixSendBus25 OnMsg Error: MixBus Number too high"
            }, Rig.Since(mark));
        }

        [Theory]
        [InlineData(1, -301)]
        [InlineData(2, -302)]
        public void Masters_1_and_2_come_back_as_1_and_2(int master, int level)
        {
            var module = (Master) Rig.Modules["Master"];
            var mark = Rig.Mark();

            module.ChangeModulMasterOn(master, 1);
            module.ChangeModulMasterLevel(master, level);

            Rig.WaitFor(mark, $"Master OnMasterOn {master} 1", $"Master OnMasterLevel {master} {level}");
            // Master m maps to stereo index 2*m-2, so master 1 is index 0 and master 2 is index 2.
            Assert.Equal($"OK get MIXER:Current/St/Fader/Level {2 * master - 2} 0 {level}",
                Rig.AskConsole($"get MIXER:Current/St/Fader/Level {2 * master - 2} 0"));
        }

        [Fact]
        public void A_mute_group_change_comes_back()
        {
            var mark = Rig.Mark();

            ((MuteGroup) Rig.Modules["MuteGroup"]).ChangeModulMutegroup(3, 1);

            Rig.WaitFor(mark, "MuteGroup OnMutegroup 3 1");
        }

        [Fact]
        public void A_recalled_scene_comes_back()
        {
            var mark = Rig.Mark();

            ((Scene) Rig.Modules["Scene"]).Recall(12, 5);

            // Once from the console's notice, once from the poll that the notice starts.
            Rig.WaitFor(mark, "Scene OnScene 12 5", "Scene OnScene 12 5");
        }

        [Theory]
        [InlineData(0, 5)]
        [InlineData(12, 100)]
        public void A_wrong_scene_number_is_reported_and_not_sent(int scene, int subScene)
        {
            var module = (Scene) Rig.Modules["Scene"];
            var mark = Rig.Mark();

            // The valid recall that follows acts as a marker: answers come in order, so once its
            // two entries arrive, anything the bad recall caused would already have been logged.
            module.Recall(scene, subScene);
            module.Recall(7, 1);

            Rig.WaitFor(mark, "Scene OnMsg Error: Wrong scene number", "Scene OnScene 7 1", "Scene OnScene 7 1");
            Assert.DoesNotContain($"Scene OnScene {scene} {subScene}", Rig.Since(mark));
            Assert.DoesNotContain(Rig.Since(mark), e => e.StartsWith("Broker OnMsg Mixer Error"));
        }
    }
}
