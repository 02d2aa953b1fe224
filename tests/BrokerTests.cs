using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MixingConsole;
using Xunit;
using YamahaRivage.Main;
using YamahaRivage.Modules;
using YamahaRivage.Types;

namespace MixerControl.Tests
{
    public class BrokerTests
    {
        /// <summary>
        /// Type numbers 1 to 4 pick CsdR7, DspR10, DspRx and DspRxEx, in that order; each case uses
        /// its own id, 3 to 6, so no case trips the double-id check on another.
        /// </summary>
        [Theory]
        [InlineData(3, 1, typeof(CsdR7))]
        [InlineData(4, 2, typeof(DspR10))]
        [InlineData(5, 3, typeof(DspRx))]
        [InlineData(6, 4, typeof(DspRxEx))]
        public void Initialize_chooses_the_model_by_type_number(int id, int typ, Type model)
        {
            Broker.Instance.Initialize(id, typ, Rig.Console.Port, "127.0.0.1");

            Assert.IsType(model, Broker.Instance.GetMixer(id));
        }

        [Fact]
        public void Initialize_refuses_an_empty_address_an_id_outside_1_to_9_and_a_double_id()
        {
            var port = Rig.Console.Port;
            // An empty address throws at once, and as ArgumentNullException rather than
            // ArgumentException.
            Assert.Throws<ArgumentNullException>(() => Broker.Instance.Initialize(7, 1, port, ""));
            // An id outside 1 to 9 does not throw; the mixer is simply not kept, so GetMixer gives
            // null.
            Broker.Instance.Initialize(10, 1, port, "127.0.0.1");
            Assert.Null(Broker.Instance.GetMixer(10));

            var first = Broker.Instance.GetMixer(Rig.Connected);
            var mark = Rig.Mark();
            // A repeated id is only reported through OnMsg, on another thread, and the mixer set
            // up first stays in place.
            Broker.Instance.Initialize(Rig.Connected, 2, port, "127.0.0.1");

            Rig.WaitFor(mark, "Broker OnMsg Error: Double Mixer ID!");
            Assert.Same(first, Broker.Instance.GetMixer(Rig.Connected));
        }

        [Fact]
        public void Connect_reports_the_console_and_the_first_poll_and_Disconnect_blanks_them()
        {
            // Mixer 2 is type 4, and block 15 of eight inputs covers console channels 112 to 119,
            // the last of 120.
            var input = Rig.Wire(new Input(), "Mixer2Input15");
            Broker.Instance.Initialize(2, 4, Rig.Console.Port, "127.0.0.1");
            input.Initialize(2, 15);
            var mark = Rig.Mark();

            Broker.Instance.Connect(2);

            Rig.WaitFor(mark, "Broker OnConnectionState 2", "Broker OnModelName DSP-RX-EX",
                "Broker OnProtokollVersion " + ConsoleServer.ProtocolVersion,
                "Broker OnParamSetVersion " + ConsoleServer.ParamSetVersion,
                "Broker OnFirmwareVersion " + ConsoleServer.FirmwareVersion,
                "Mixer2Input15 OnInputOn 8 0", "Mixer2Input15 OnInputLevel 8 0");

            mark = Rig.Mark();
            Broker.Instance.Disconnect(2);

            // Each string is reported again, now empty, which leaves only the trailing space after
            // the delegate name.
            Rig.WaitFor(mark, "Broker OnModelName ", "Broker OnProtokollVersion ", "Broker OnParamSetVersion ",
                "Broker OnFirmwareVersion ");
            // The new state is not pinned down; it only has to differ from connected.
            Assert.Contains(Rig.Since(mark), e => e.StartsWith("Broker OnConnectionState ") && e != "Broker OnConnectionState 2");
        }

        [Fact]
        public void A_runmode_other_than_normal_ends_the_handshake()
        {
            Broker.Instance.Initialize(8, 1, Rig.Console.Port, "127.0.0.1");
            Broker.Instance.SetDebugOn(8);
            var mark = Rig.Mark();

            ((Mixer) Broker.Instance.GetMixer(8)).Parse("OK devstatus runmode \"update\"\n");

            // Debug is switched off before the asserts, so a failing assert does not leave it on
            // for later tests.
            Broker.Instance.SetDebugOff(8);
            Assert.Contains("Broker OnMsg Mixer is in Update Mode !!!", Rig.Since(mark));
            Assert.DoesNotContain(Rig.Since(mark), e => e.StartsWith("Broker OnMsg TcpTx: "));
        }

        [Fact]
        public void Poll_brings_back_a_value_that_another_client_set()
        {
            Rig.AskConsole("set MIXER:Current/MuteMaster/On 5 0 1");
            var mark = Rig.Mark();

            Broker.Instance.Poll(Rig.Connected);

            Rig.WaitFor(mark, "MuteGroup OnMutegroup 6 1");
        }

        [Fact]
        public void A_reply_line_split_across_two_reads_is_parsed_whole()
        {
            // A bare listener stands in for the console, so the test chooses exactly where the
            // reply bytes are cut.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var input = Rig.Wire(new Input(), "Mixer7Input2");
            Broker.Instance.Initialize(7, 3, ((IPEndPoint) listener.LocalEndpoint).Port, "127.0.0.1");
            input.Initialize(7, 2);
            Broker.Instance.Connect(7);
            var mark = Rig.Mark();

            using (var console = listener.AcceptTcpClient())
            {
                var stream = console.GetStream();
                stream.Write(Encoding.ASCII.GetBytes("NOTIFY set MIXER:Current/InCh/Fader/Level 8 0 -12"));
                // The pause makes it likely that the two writes arrive in separate reads.
                Thread.Sleep(200);
                stream.Write(Encoding.ASCII.GetBytes("34\n"));

                // Console channel 8 is the first channel of input block 2, so it comes back as
                // panel channel 1, carrying the whole value -1234.
                Rig.WaitFor(mark, "Mixer7Input2 OnInputLevel 1 -1234");
            }

            listener.Stop();
            // Had the first fragment been parsed on its own, it would have logged -12.
            Assert.DoesNotContain("Mixer7Input2 OnInputLevel 1 -12", Rig.Since(mark));
        }

        [Fact]
        public void Debug_on_reports_the_traffic_and_debug_off_stops_it()
        {
            var muteGroup = (MuteGroup) Rig.Modules["MuteGroup"];
            Broker.Instance.SetDebugOn(Rig.Connected);
            var mark = Rig.Mark();

            // Panel mute group 9 is sent as console index 8.
            muteGroup.ChangeModulMutegroup(9, 1);

            Rig.WaitFor(mark, "MuteGroup OnMutegroup 9 1");
            Assert.Contains("Broker OnMsg TcpTx: set MIXER:Current/MuteMaster/On 8 0 1\n", Rig.Since(mark));
            // A single read can hold more than one reply line, so the TcpRx entry is only checked
            // to contain the answer.
            Assert.Contains(Rig.Since(mark),
                e => e.StartsWith("Broker OnMsg TcpRx: ") && e.Contains("OK set MIXER:Current/MuteMaster/On 8 0 1\n"));

            Broker.Instance.SetDebugOff(Rig.Connected);
            mark = Rig.Mark();
            muteGroup.ChangeModulMutegroup(9, 0);

            Rig.WaitFor(mark, "MuteGroup OnMutegroup 9 0");
            Assert.DoesNotContain(Rig.Since(mark), e => e.StartsWith("Broker OnMsg Tcp"));
        }
    }
}
