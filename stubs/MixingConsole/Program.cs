// Stands in for the mixing console, a device: answers its text protocol on this machine's loopback.
// Usage: MixingConsole <port> <model name>
using System;
using System.Threading;

namespace MixingConsole
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var server = new ConsoleServer(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine($"Console stand-in {args[1]} listening on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
