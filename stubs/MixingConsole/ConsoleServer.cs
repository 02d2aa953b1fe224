// Stands in for the mixing console, a device: keeps parameter values and the current scene, and
// answers each line of its text protocol, one answer line a request, on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MixingConsole
{
    public class ConsoleServer
    {
        public const string ProtocolVersion = "1.2";
        public const string ParamSetVersion = "3.4";
        public const string FirmwareVersion = "V5.60";

        private readonly TcpListener _listener;
        private readonly string _modelName;
        private readonly ConcurrentDictionary<string, string> _values = new ConcurrentDictionary<string, string>();
        private string _scene = "1.00";

        /// <summary>
        /// Port 0 takes a free port; Port tells which once started.
        /// </summary>
        public ConsoleServer(int port, string modelName)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _modelName = modelName;
        }

        public int Port => ((IPEndPoint) _listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            Task.Run(Accept);
        }

        private async Task Accept()
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                try
                {
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        foreach (var answer in Answer(line.Trim()))
                        {
                            var bytes = Encoding.ASCII.GetBytes(answer + "\n");
                            await stream.WriteAsync(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private IEnumerable<string> Answer(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return new string[0];

            var command = string.Join(" ", words);
            switch (command)
            {
                case "devstatus runmode":
                    return new[] { "OK devstatus runmode \"normal\"" };
                case "scpmode sstype \"text\"":
                    return new[] { "OK " + command };
                case "devinfo protocolver":
                    return new[] { $"OK {command} \"{ProtocolVersion}\"" };
                case "devinfo paramsetver":
                    return new[] { $"OK {command} \"{ParamSetVersion}\"" };
                case "devinfo productname":
                    return new[] { $"OK {command} \"{_modelName}\"" };
                case "devinfo version":
                    return new[] { $"OK {command} \"{FirmwareVersion}\"" };
                case "sscurrentt_ex MIXER:Lib/Scene":
                    return new[] { $"OK {command} \"{_scene}\"" };
            }

            if (words.Length == 3 && words[0] == "scpmode" && words[1] == "keepalive" && IsNumber(words[2]))
                return new[] { "OK " + command };

            // Any address is accepted, with no range check on the indices, and an address never
            // set reads as 0; a real console answers only for the parameter addresses it has.
            if (words.Length == 4 && words[0] == "get" && IsNumber(words[2]) && IsNumber(words[3]))
            {
                var key = string.Join(" ", words, 1, 3);
                return new[] { $"OK get {key} {_values.GetValueOrDefault(key, "0")}" };
            }

            if (words.Length == 5 && words[0] == "set" && IsNumber(words[2]) && IsNumber(words[3]) && IsNumber(words[4]))
            {
                _values[string.Join(" ", words, 1, 3)] = words[4];
                return new[] { "OK " + command };
            }

            if (words.Length == 3 && words[0] == "ssrecallt_ex" && words[1] == "MIXER:Lib/Scene" &&
                Regex.IsMatch(words[2], "^\"\\d+\\.\\d\\d\"$"))
            {
                _scene = words[2].Trim('"');
                return new[] { "OK " + command, $"NOTIFY sscurrentt_ex MIXER:Lib/Scene \"{_scene}\"" };
            }

            return new[] { "ERROR " + line };
        }

        private static bool IsNumber(string word)
        {
            return int.TryParse(word, out _);
        }
    }
}
