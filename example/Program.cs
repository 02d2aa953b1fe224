// Does the control system program's part: sets the delegates, creates mixer 1 and one module of
// each kind, connects, then calls the methods named on standard input.
// Usage: Example <type 1..4> <address> <port>, then lines such as "Input ChangeModulInputOn 3 1".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using YamahaRivage.Main;
using YamahaRivage.Modules;

namespace Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var broker = Print(Broker.Instance);
            var input = Print(new Input());
            var mixBus = Print(new MixBus());
            var mixSend = Print(new MixSend());
            var matrixBus = Print(new MatrixBus());
            var matrixSend = Print(new MatrixSend());
            var dca = Print(new Dca());
            var master = Print(new Master());
            var muteGroup = Print(new MuteGroup());
            var scene = Print(new Scene());

            broker.Initialize(1, int.Parse(args[0]), int.Parse(args[2]), args[1]);
            input.Initialize(1, 1);
            mixBus.Initialize(1, 1);
            mixSend.Initialize(1, 1, 1);
            matrixBus.Initialize(1, 1);
            matrixSend.Initialize(1, 1, 1);
            dca.Initialize(1, 1);
            master.Initialize(1);
            muteGroup.Initialize(1);
            scene.Initialize(1);
            broker.Connect(1);

            var objects = new object[] { broker, input, mixBus, mixSend, matrixBus, matrixSend, dca, master, muteGroup, scene }
                .ToDictionary(o => o.GetType().Name);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var error = words.Length > 0 ? Call(objects, words) : null;
                if (error != null)
                    Console.WriteLine(error);
            }

            broker.Disconnect(1);
        }

        /// <summary>
        /// Calls the public method named by the second word, with as many int parameters as there
        /// are further words, on the object named by the first; returns the line to print when it can't.
        /// </summary>
        private static string Call(Dictionary<string, object> objects, string[] words)
        {
            if (!objects.TryGetValue(words[0], out var target))
                return $"No such object: {words[0]}";
            if (words.Length < 2)
                return $"No method named for {words[0]}";

            var arguments = new List<object>();
            foreach (var word in words.Skip(2))
            {
                if (!int.TryParse(word, out var number))
                    return $"Not a number: {word}";
                arguments.Add(number);
            }

            var method = target.GetType().GetMethods().FirstOrDefault(m => m.Name == words[1] &&
                m.GetParameters().Length == arguments.Count && m.GetParameters().All(p => p.ParameterType == typeof(int)));
            if (method == null)
                return $"No such method: {words[0]} {words[1]} with {arguments.Count} int arguments";

            try
            {
                method.Invoke(target, arguments.ToArray());
                return null;
            }
            catch (TargetInvocationException e)
            {
                return $"{words[0]} {words[1]} failed: {e.InnerException?.Message}";
            }
        }

        /// <summary>
        /// Sets every delegate of the target to print its name and values.
        /// </summary>
        private static T Print<T>(T target)
        {
            foreach (var property in typeof(T).GetProperties())
            {
                var name = property.Name;
                var type = property.PropertyType;
                if (type == typeof(DelegateUshort))
                    property.SetValue(target, new DelegateUshort(v => Console.WriteLine($"{name} {v}")));
                else if (type == typeof(DelegateString))
                    property.SetValue(target, new DelegateString(v => Console.WriteLine($"{name} {v}")));
                else if (type == typeof(DelegateDoubleUshort))
                    property.SetValue(target, new DelegateDoubleUshort((c, v) => Console.WriteLine($"{name} {c} {v}")));
                else if (type == typeof(DelegateUshortShort))
                    property.SetValue(target, new DelegateUshortShort((c, v) => Console.WriteLine($"{name} {c} {v}")));
            }

            return target;
        }
    }
}
