using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using MixingConsole;
using Xunit;
using YamahaRivage.Main;
using YamahaRivage.Modules;

// Broker's mixers and delegates are shared by every test, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MixerControl.Tests
{
    /// <summary>
    /// Joins the library as a control-system program does, once for the whole run: the console
    /// stand-in, Broker.Instance's delegates, mixer 1 (type 3) with its modules, connected. Every
    /// delegate call lands in one log as "label delegate values".
    /// </summary>
    internal static class Rig
    {
        public const int Connected = 1;
        public static readonly ConsoleServer Console = new ConsoleServer(0, "DSP-RX-EX");
        public static readonly Dictionary<string, Module> Modules = new Dictionary<string, Module>();

        static Rig()
        {
            Console.Start();
            Wire(Broker.Instance, "Broker");
            Broker.Instance.Initialize(Connected, 3, Console.Port, "127.0.0.1");
            Add("Input2", new Input()).Initialize(Connected, 2);
            Add("Input16", new Input()).Initialize(Connected, 16);
            Add("MixBus2", new MixBus()).Initialize(Connected, 2);
            Add("MixBus13", new MixBus()).Initialize(Connected, 13);
            Add("MixSend2", new MixSend()).Initialize(Connected, 3, 2);
            Add("MixSend16", new MixSend()).Initialize(Connected, 3, 16);
            Add("MatrixBus2", new MatrixBus()).Initialize(Connected, 2);
            Add("MatrixBus7", new MatrixBus()).Initialize(Connected, 7);
            Add("MatrixSend2", new MatrixSend()).Initialize(Connected, 3, 2);
            Add("MatrixSend16", new MatrixSend()).Initialize(Connected, 3, 16);
            Add("Dca2", new Dca()).Initialize(Connected, 2);
            Add("Dca4", new Dca()).Initialize(Connected, 4);
            Add("Master", new Master()).Initialize(Connected);
            Add("MuteGroup", new MuteGroup()).Initialize(Connected);
            Add("Scene", new Scene()).Initialize(Connected);
            var mark = Mark();
            Broker.Instance.Connect(Connected);
            // The scene is polled last, so its answer ends the first poll.
            WaitFor(mark, "Broker OnConnectionState 2", "Scene OnScene 1 0");
        }

        private static T Add<T>(string label, T module) where T : Module
        {
            Modules[label] = Wire(module, label);
            return module;
        }

        /// <summary>
        /// Sets every delegate property of the target to log its calls.
        /// </summary>
        public static T Wire<T>(T target, string label)
        {
            foreach (var property in target.GetType().GetProperties())
            {
                var name = label + " " + property.Name;
                var type = property.PropertyType;
                if (type == typeof(DelegateUshort))
                    property.SetValue(target, new DelegateUshort(v => Log.Write(name, v)));
                else if (type == typeof(DelegateString))
                    property.SetValue(target, new DelegateString(v => Log.Write(name, v)));
                else if (type == typeof(DelegateDoubleUshort))
                    property.SetValue(target, new DelegateDoubleUshort((c, v) => Log.Write(name, c, v)));
                else if (type == typeof(DelegateUshortShort))
                    property.SetValue(target, new DelegateUshortShort((c, v) => Log.Write(name, c, v)));
            }

            return target;
        }


        public static int Mark()
        {
            lock (Log.Entries)
                return Log.Entries.Count;
        }

        public static List<string> Since(int mark)
        {
            lock (Log.Entries)
                return Log.Entries.Skip(mark).ToList();
        }

        /// <summary>
        /// Waits up to 5 s until the log holds, after the mark, each entry as often as it is given.
        /// </summary>
        public static void WaitFor(int mark, params string[] entries)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            lock (Log.Entries)
            {
                while (entries.GroupBy(e => e).Any(g => Log.Entries.Skip(mark).Count(e => e == g.Key) < g.Count()))
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        Assert.Fail($"Waited for [{string.Join(" | ", entries)}], got [{string.Join(" | ", Log.Entries.Skip(mark))}]");
                    Monitor.Wait(Log.Entries, left);
                }
            }
        }

        public static void Call(string label, string method, int channel, int value)
        {
            var module = Modules[label];
            module.GetType().GetMethod(method).Invoke(module, new object[] { channel, value });
        }

        /// <summary>
        /// Sends one line to the console stand-in as another client and returns its answer.
        /// </summary>
        public static string AskConsole(string line)
        {
            using (var client = new TcpClient("127.0.0.1", Console.Port))
            {
                var stream = client.GetStream();
                new StreamWriter(stream) { AutoFlush = true }.Write(line + "\n");
                return new StreamReader(stream).ReadLine();
            }
        }

        /// <summary>
        /// Apart from Rig, so that delegates called on other threads don't wait for Rig's setup.
        /// </summary>
        private static class Log
        {
            public static readonly List<string> Entries = new List<string>();

            public static void Write(string name, params object[] values)
            {
                lock (Entries)
                {
                    Entries.Add(name + " " + string.Join(" ", values));
                    Monitor.PulseAll(Entries);
                }
            }
        }
    }
}
