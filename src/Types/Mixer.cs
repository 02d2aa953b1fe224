/*
 * Owns one TCP connection to a mixer and both directions of its line-based text protocol.
 * Initialize creates the client, and Connect starts an asynchronous connect along with a keepalive
 * timer. Once connected, the code asks for the run mode; a "normal" reply leads to a keepalive
 * setup, and the keepalive acknowledgement triggers the notify type, the device info requests and
 * a full poll of every registered module. Received bytes are cut into whole lines, and Parse
 * matches each line by substring, pulls its integers out with AnalyzeParams and hands them to the
 * module registered for that block. Subclasses supply only the model's capacity limits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using YamahaRivage.Main;
using YamahaRivage.Modules;

namespace YamahaRivage.Types
{
    public abstract class Mixer : IMixer
    {
        /// <summary>
        /// Period in milliseconds between keepalive newlines sent by RunCycle.
        /// </summary>
        private const int Keepalivetimer = 8000;
        /// <summary>
        /// Value sent in "scpmode keepalive". It is larger than Keepalivetimer, so the local send
        /// cycle repeats more often than this value.
        /// </summary>
        private const int KeepaliveMaxTime = 10000;
        private const int Buffersize = 65535;
        /// <summary>
        /// Used only by RunCycle, so that overlapping timer callbacks skip instead of running
        /// KeepAlive twice.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by block number (reply index / 8 + 1). The Dca module fills it with ContainsKey
        /// and Add.
        /// </summary>
        internal Dictionary<int, Dca> DictModuleDca = new Dictionary<int, Dca>();
        internal ConcurrentDictionary<int, Input> DictModuleInput = new ConcurrentDictionary<int, Input>();
        internal ConcurrentDictionary<int, Master> DictModuleMaster = new ConcurrentDictionary<int, Master>();
        internal ConcurrentDictionary<int, MatrixBus> DictModuleMatrixBus = new ConcurrentDictionary<int, MatrixBus>();
        internal ConcurrentDictionary<int, MatrixSend> DictModuleMatrixSend = new ConcurrentDictionary<int, MatrixSend>();
        internal ConcurrentDictionary<int, MixBus> DictModuleMixBus = new ConcurrentDictionary<int, MixBus>();
        /// <summary>
        /// Send dictionaries use the key block + (destination index + 1) * 100, so each block of
        /// source channels can have one module per destination.
        /// </summary>
        internal ConcurrentDictionary<int, MixSend> DictModuleMixSend = new ConcurrentDictionary<int, MixSend>();
        internal ConcurrentDictionary<int, MuteGroup> DictModuleMutegroup = new ConcurrentDictionary<int, MuteGroup>();
        internal ConcurrentDictionary<int, Scene> DictModuleScene = new ConcurrentDictionary<int, Scene>();
        private Broker _broker;
        private TCPClient _client;
        private bool _debug;
        private bool _isConnected;
        /// <summary>
        /// Holds the text after the last newline of a read until the rest of that line arrives.
        /// </summary>
        private string _rxRest = "";
        private CTimer _timer;

        /// <summary>
        /// Base limits are 0. A subclass that does not override one leaves every channel above 0,
        /// so every channel fails that module's range check.
        /// </summary>
        public virtual int MixerTyp => 0;
        public virtual int MaxNumberOfMonoInput => 0;
        public virtual int MaxNumberOfStereoInput => 0;
        public virtual int MaxNumberOfMixBus => 0;
        public virtual int MaxNumberOfMatrixBus => 0;
        public virtual int MaxNumberOfDca => 0;
        public virtual int MaxNumberOfMuteGroup => 0;
        public virtual int MaxNumberOfScene => 0;
        public virtual string ModelName => "";

        public void SendMsg(SimplSharpString msg)
        {
            _broker.OnMsg(msg); //MESSAGE Callback 
        }

        public void Debug(bool debug)
        {
            _debug = debug;
            _broker.OnMsg(string.Format("Mixer Debug Status: {0}", debug)); //MESSAGE Callback 
        }

        public void Connect()
        {
            TcpConnect();
            if (_debug) _broker.OnMsg(string.Format("Mixertype= {0}", MixerTyp)); //MESSAGE Callback 
        }

        public void Disconnect()
        {
            TcpDisconnect();
            // Clears the reported device info with empty strings after the socket is closed.
            _broker.OnProtokollVersion("");
            _broker.OnParamSetVersion("");
            _broker.OnModelName("");
            _broker.OnFirmwareVersion("");
        }

        /// <summary>
        /// Each module's Poll only queues get requests; the values come back later through Parse.
        /// The order here is the order of those requests.
        /// </summary>
        public void Poll()
        {
            foreach (var v in DictModuleInput)
                DictModuleInput[v.Key].Poll();
            foreach (var v in DictModuleMixSend)
                DictModuleMixSend[v.Key].Poll();
            foreach (var v in DictModuleMatrixSend)
                DictModuleMatrixSend[v.Key].Poll();

            foreach (var v in DictModuleMixBus)
                DictModuleMixBus[v.Key].Poll();
            foreach (var v in DictModuleMatrixBus)
                DictModuleMatrixBus[v.Key].Poll();

            foreach (var v in DictModuleMaster)
                DictModuleMaster[v.Key].Poll();

            foreach (var v in DictModuleDca)
                DictModuleDca[v.Key].Poll();

            foreach (var v in DictModuleMutegroup)
                DictModuleMutegroup[v.Key].Poll();

            foreach (var v in DictModuleScene)
                DictModuleScene[v.Key].Poll();
        }

        /// <summary>
        /// Only creates the client and hooks status changes; no connection is made until Connect.
        /// </summary>
        public void Initialize(int id, int port, string address, Broker broker)
        {
            _broker = broker;
            _client = new TCPClient(address, port, Buffersize);
            _client.SocketStatusChange += TcpStatusChangedCallback;
            _broker.OnInitComplete(1); //Events 
        }

        private void GetMixerInfo()
        {
            // Each reply comes back as an "OK devinfo ..." line and is handled by ParseDevInfo.
            TcpSend("devinfo protocolver\n");
            TcpSend("devinfo paramsetver\n");
            TcpSend("devinfo productname\n");
            TcpSend("devinfo version\n");
        }

        private void setNotifyType()
        {
            // Requests text-form notifications, the form Parse expects.
            TcpSend("scpmode sstype \"text\"\n");
        }


        private void ParseRunMode(string data)
        {
            if (data.Contains("normal"))
            {
                // Only normal mode continues the setup. The other modes give at most a debug
                // message, so keepalive, info requests and polling never start.
                TcpSend(string.Format("scpmode keepalive {0}\n", KeepaliveMaxTime));
            }
            else if (data.Contains("update"))
            {
                if (_debug) _broker.OnMsg("Mixer is in Update Mode !!!"); //MESSAGE Callback 
            }
            else if (data.Contains("emergency"))
            {
                if (_debug) _broker.OnMsg("Mixer is in Emergency Mode !!!"); //MESSAGE Callback 
            }
            else if (data.Contains("diagnostics"))
            {
                if (_debug) _broker.OnMsg("Mixer is in Diagnostics Mode !!!"); //MESSAGE Callback 
            }
            else if (data.Contains("booting"))
            {
                if (_debug) _broker.OnMsg("Mixer is in Boot Mode !!!"); //MESSAGE Callback 
            }
        }

        private void ParseDevInfo(string data)
        {
            // Each branch strips the echoed command prefix, removes the quotes and trims, leaving
            // only the value. "version" is tested last, after the more specific keys.
            if (data.Contains("protocolver"))
                _broker.OnProtokollVersion(data.Replace("OK devinfo protocolver", "").Replace("\"", "").Trim());
            else if (data.Contains("paramsetver"))
                _broker.OnParamSetVersion(data.Replace("OK devinfo paramsetver", "").Replace("\"", "").Trim());
            else if (data.Contains("productname"))
                _broker.OnModelName(data.Replace("OK devinfo productname", "").Replace("\"", "").Trim());
            else if (data.Contains("version"))
                _broker.OnFirmwareVersion(data.Replace("OK devinfo version", "").Replace("\"", "").Trim());
        }

        public void Parse(string data)
        {
            // A final newline leaves an empty last element, which matches no branch.
            foreach (var dataLine in data.Split('\n'))
            {
                // Only the first matching branch in this chain runs for a line.
                if (dataLine.Contains("OK devstatus runmode"))
                    ParseRunMode(dataLine);
                else if (dataLine.Contains("OK scpmode keepalive"))
                {
                    // The keepalive acknowledgement completes the setup: text notifications, then
                    // device info, then a first poll of every module.
                    setNotifyType();
                    GetMixerInfo();
                    Poll();
                }
                else if (dataLine.Contains("OK devinfo")) ParseDevInfo(dataLine); //DEVINFO
                else if (dataLine.Contains("/InCh/Fader/Level")) //CHANNEL FADER LEVEL 
                {
                    // Index 0 of the result is the channel index from the reply, index 1 the
                    // second index and index 2 the value. A line ending in "9 0 -1000" gives [9,
                    // 0, -1000], which means block 9 / 8 + 1 = 2, and that module reports channel
                    // 2 at -1000.
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    // Lines with fewer than three integers are ignored, as are replies for blocks
                    // with no registered module.
                    if (dataLineAnalyzed.Length >= 3)
                    {
                        var module = Input.GetBlockByParam0(dataLineAnalyzed[0]);
                        if (DictModuleInput.ContainsKey(module))
                            DictModuleInput[module].ParseMonoInputLevel(dataLineAnalyzed[0], dataLineAnalyzed[2]);
                    }
                }
                else if (dataLine.Contains("/InCh/Fader/On")) //CHANNEL FADER ON 
                {
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    if (dataLineAnalyzed.Length >= 3)
                    {
                        var module = Input.GetBlockByParam0(dataLineAnalyzed[0]);
                        if (DictModuleInput.ContainsKey(module))
                            DictModuleInput[module].ParseMonoInputOn(dataLineAnalyzed[0], dataLineAnalyzed[2]);
                    }
                }
                else if (dataLine.Contains("DCA/Fader/Level") || dataLine.Contains("DcaCh/Fader/Level")) //DCA FADER 
                {
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    if (dataLineAnalyzed.Length >= 3)
                    {
                        var module = Dca.GetBlockByParam0(dataLineAnalyzed[0]);
                        if (DictModuleDca.ContainsKey(module))
                            DictModuleDca[module].ParseDcaLevel(dataLineAnalyzed[0], dataLineAnalyzed[2]);
                    }
                }
                else if (dataLine.Contains("DCA/Fader/On") || dataLine.Contains("DcaCh/Fader/On")) //DCA FADER ON 
                {
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    if (dataLineAnalyzed.Length >= 3)
                    {
                        var module = Dca.GetBlockByParam0(dataLineAnalyzed[0]);
                        if (DictModuleDca.ContainsKey(module)) DictModuleDca[module].ParseDcaOn(dataLineAnalyzed[0], dataLineAnalyzed[2]);
                    }
                }
                else if (dataLine.Contains("Mix/Fader/Level")) //MIXBUS FADER LEVEL
                {
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    if (dataLineAnalyzed.Length >= 3)
                    {
                        var module = MixBus.GetBlockByParam0(dataLineAnalyzed[0]);
                        if (DictModuleMixBus.ContainsKey(module))
                            DictModuleMixBus[module].ParseMixBusLevel(dataLineAnalyzed[0], dataLineAnalyzed[2]);
                    }
                }
                else if (dataLine.Contains("Mix/Fader/On")) //MIXBUS FADER ON
                {
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    if (dataLineAnalyzed.Length >= 3)
                    {
                        var module = MixBus.GetBlockByParam0(dataLineAnalyzed[0]);
                        if (DictModuleMixBus.ContainsKey(module))
                            DictModuleMixBus[module].ParseMixBusOn(dataLineAnalyzed[0], dataLineAnalyzed[2]);
                    }
                }
                else if (dataLine.Contains("/InCh/ToMix/Level")) //CHANNEL TO MIX LEVEL 
                {
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    if (dataLineAnalyzed.Length >= 3)
                    {
                        // Channel index 10 sent to mix index 2 gives key 2 + 3 * 100 = 302; the
                        // module must have been registered under that key.
                        var module = MixSend.GetBlockByParam0(dataLineAnalyzed[0]) + (dataLineAnalyzed[1] + 1) * 100;
                        if (DictModuleMixSend.ContainsKey(module))
                            DictModuleMixSend[module].ParseMonoMixSendLevel(dataLineAnalyzed[0], dataLineAnalyzed[1],
                                dataLineAnalyzed[2]);
                    }
                }
                else if (dataLine.Contains("/InCh/ToMix/On")) //CHANNEL TO MIX ON
                {
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    if (dataLineAnalyzed.Length >= 3)
                    {
                        var module = MixSend.GetBlockByParam0(dataLineAnalyzed[0]) + (dataLineAnalyzed[1] + 1) * 100;
                        if (DictModuleMixSend.ContainsKey(module))
                            DictModuleMixSend[module].ParseMonoMixSendOn(dataLineAnalyzed[0], dataLineAnalyzed[1],
                                dataLineAnalyzed[2]);
                    }
                }
                else if (dataLine.Contains("Mtrx/Fader/Level")) //MATRIXBUS FADER LEVEL
                {
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    if (dataLineAnalyzed.Length >= 3)
                    {
                        var module = MatrixBus.GetBlockByParam0(dataLineAnalyzed[0]);
                        if (DictModuleMatrixBus.ContainsKey(module))
                            DictModuleMatrixBus[module].ParseMatrixBusLevel(dataLineAnalyzed[0], dataLineAnalyzed[2]);
                    }
                }
                else if (dataLine.Contains("Mtrx/Fader/On")) //MATRIXBUS FADER ON
                {
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    if (dataLineAnalyzed.Length >= 3)
                    {
                        var module = MatrixBus.GetBlockByParam0(dataLineAnalyzed[0]);
                        if (DictModuleMatrixBus.ContainsKey(module))
                            DictModuleMatrixBus[module].ParseMatrixBusOn(dataLineAnalyzed[0], dataLineAnalyzed[2]);
                    }
                }
                else if (dataLine.Contains("/InCh/ToMtrx/Level")) //CHANNEL TO Matrix LEVEL 
                {
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    if (dataLineAnalyzed.Length >= 3)
                    {
                        var module = MatrixSend.GetBlockByParam0(dataLineAnalyzed[0]) + (dataLineAnalyzed[1] + 1) * 100;
                        if (DictModuleMatrixSend.ContainsKey(module))
                            DictModuleMatrixSend[module].ParseMonoMatrixSendLevel(dataLineAnalyzed[0], dataLineAnalyzed[1],
                                dataLineAnalyzed[2]);
                    }
                }
                else if (dataLine.Contains("/InCh/ToMtrx/On")) //CHANNEL TO Matrix ON
                {
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    if (dataLineAnalyzed.Length >= 3)
                    {
                        var module = MatrixSend.GetBlockByParam0(dataLineAnalyzed[0]) + (dataLineAnalyzed[1] + 1) * 100;
                        if (DictModuleMatrixSend.ContainsKey(module))
                            DictModuleMatrixSend[module].ParseMonoMatrixSendOn(dataLineAnalyzed[0], dataLineAnalyzed[1],
                                dataLineAnalyzed[2]);
                    }
                }
                else if (dataLine.Contains("St/Fader/Level")) //STEREO MASTER FADER LEVEL 
                {
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    // Master, mute group and scene modules each exist once, under fixed key 1.
                    var module = 1;
                    if (DictModuleMaster.ContainsKey(module) && dataLineAnalyzed.Length >= 3)
                        DictModuleMaster[module].ParseStereoMasterLevel(dataLineAnalyzed[0], dataLineAnalyzed[2]);
                }
                else if (dataLine.Contains("St/Fader/On")) //STEREO MASTER FADER ON 
                {
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    var module = 1;
                    if (DictModuleMaster.ContainsKey(module) && dataLineAnalyzed.Length >= 3)
                        DictModuleMaster[module].ParseStereoMasterOn(dataLineAnalyzed[0], dataLineAnalyzed[2]);
                }
                else if (dataLine.Contains("MuteMaster/On")) //MUTE GROUP 
                {
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    var module = 1;
                    if (DictModuleMutegroup.ContainsKey(module) && dataLineAnalyzed.Length >= 3)
                        DictModuleMutegroup[module].ParseMutegroup(dataLineAnalyzed[0], dataLineAnalyzed[2]);
                }
                else if (dataLine.Contains("NOTIFY sscurrentt_ex MIXER:Lib/Scene") ||
                         dataLine.Contains("NOTIFY sscurrentt_ex scene_a")) // Scene
                {
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    // This message is sent even when debug is off.
                    _broker.OnMsg("param Length NOTIFY sscurrentt_ex: " + dataLineAnalyzed.Length);
                    var module = 1;
                    if (DictModuleScene.ContainsKey(module) && dataLineAnalyzed.Length >= 2)
                        DictModuleScene[module].ParseScene(dataLineAnalyzed[0], dataLineAnalyzed[1]);
                    // A scene change notification is followed by a full re-poll, so every module
                    // sees the values the scene recalled.
                    Poll();
                }
                else if (dataLine.Contains("OK sscurrentt_ex MIXER:Lib/Scene") ||
                         dataLine.Contains("OK sscurrentt_ex scene_a")) // Scene
                {
                    var dataLineAnalyzed = AnalyzeParams(dataLine);
                    var module = 1;
                    if (DictModuleScene.ContainsKey(module) && dataLineAnalyzed.Length >= 2)
                        DictModuleScene[module].ParseScene(dataLineAnalyzed[0], dataLineAnalyzed[1]);
                }

                // This test is separate from the chain, so an ERROR line is reported even if a
                // branch above also handled it.
                if (dataLine.Contains("ERROR")) _broker.OnMsg("Mixer Error: " + dataLine); //MESSAGE Callback 
            }
        }

        public int[] AnalyzeParams(string data)
        {
            // Every signed integer in the line is taken, including any digits in the path, so the
            // positions Parse relies on hold only for paths without digits.
            var matches = Regex.Matches(data, @"-?\d+");
            var dataLineParams = new int[matches.Count];
            var counter = 0;
            foreach (var match in matches)
            {
                // int.Parse throws OverflowException on a digit run beyond the int range, and that
                // exception leaves Parse.
                if (!string.IsNullOrEmpty(matches[counter].Value))
                    dataLineParams[counter] = int.Parse(matches[counter].Value);
                else
                    dataLineParams[counter] = 0;
                counter++;
            }

            return dataLineParams;
        }

        public void TcpConnect()
        {
            // The connect runs asynchronously and its result arrives in TcpConnectCallback. The
            // keepalive timer is started or restarted either way.
            _client.ConnectToServerAsync(TcpConnectCallback);
            if (_timer != null) _timer.Reset(Keepalivetimer);
            else
            {
                // The timer is created with only a due time, so it fires once, and KeepAlive
                // re-arms it.
                _timer = new CTimer(RunCycle, Keepalivetimer);
            }
        }

        public void TcpDisconnect()
        {
            // Stopping the timer first keeps KeepAlive from reconnecting the socket right after it
            // is closed.
            if (_timer != null)
                _timer.Stop();
            _client.DisconnectFromServer();
        }

        public void TcpSend(string data)
        {
            if (_debug) _broker.OnMsg("TcpTx: " + data);
            // Commands are encoded as ASCII bytes.
            var dataBytes = Encoding.ASCII.GetBytes(data);
            _client.SendData(dataBytes, dataBytes.Length);
        }

        public void TcpReceive(string data)
        {
            if (_debug) _broker.OnMsg("TcpRx: " + data);
            Parse(data);
        }

        private void RunCycle(object o)
        {
            // If another cycle still holds the lock, this one returns at once.
            if (!Monitor.TryEnter(_lock)) return;
            try
            {
                if (_client != null) KeepAlive();
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        private void KeepAlive()
        {
            try
            {
                // A bare newline acts as the keepalive. The finally block checks the connection
                // even if the send throws.
                TcpSend("\n");
            }
            finally
            {
                // When not connected, TcpConnect is called, and it also resets the timer; when
                // connected, the timer is just re-armed for the next cycle.
                if (_client.ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED) TcpConnect();
                else _timer.Reset(Keepalivetimer);
            }
        }

        public void TcpStatusChangedCallback(TCPClient tcpClient, SocketStatus status)
        {
            // Every status change is forwarded to the broker as its numeric value.
            _broker.OnConnectionState((ushort)status);

            // When a live connection drops, the flag is cleared so that a later TcpConnectCallback
            // can start receiving and the setup again.
            if (status != SocketStatus.SOCKET_STATUS_CONNECTED && _isConnected)
            {
                _isConnected = false;
                _client.DisconnectFromServer();
            }
        }

        private void TcpReceiveCallback(TCPClient tcpClient, int rxSize)
        {
            // For a read of zero bytes or less, no new receive is started, so reading stops until
            // the next successful connect.
            if (rxSize > 0)
            {
                // Only whole lines are parsed; the part after the last newline waits for the next
                // read.
                var data = _rxRest + Encoding.Default.GetString(tcpClient.IncomingDataBuffer, 0, rxSize);
                // With _rxRest "OK dev" and a chunk "info x\nNOTI", data is "OK devinfo x\nNOTI":
                // "OK devinfo x\n" is parsed and "NOTI" is kept.
                var end = data.LastIndexOf('\n') + 1;
                _rxRest = data.Substring(end);
                if (end > 0) TcpReceive(data.Substring(0, end));
                _client.ReceiveDataAsync(TcpReceiveCallback);
            }
        }

        private void TcpConnectCallback(TCPClient tcpClient)
        {
            // The _isConnected test stops a repeated callback from starting a second receive loop.
            if (tcpClient.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED && !_isConnected)
            {
                _isConnected = true;
                // Drops any partial line left over from the previous connection.
                _rxRest = "";
                _client.ReceiveDataAsync(TcpReceiveCallback);
                // First step of the setup; the reply is handled by ParseRunMode.
                TcpSend("devstatus runmode \n");
            }
        }
    }
}
