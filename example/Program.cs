// The start: does the host program's part for the DAQUino nodes. It finds the nodes by their
// attributes, shows a node's documentation, links its sockets from the lines typed and runs its
// cycles.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ConnectIO.Plugins;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Assemblies are loaded by name, so each must be resolvable from the program's probing
        /// path. Only their types that carry a Name attribute count as nodes.
        /// </summary>
        private static readonly string[] PlugIns = { "DAQUinoDigital", "DAQUinoDigitAnalog" };

        public static void Main(string[] args)
        {
            // The query is deferred, so the listing below and the lookup by name each run it
            // again.
            var nodeTypes = PlugIns.SelectMany(name => Assembly.Load(name).GetTypes())
                .Where(type => type.GetCustomAttribute<NameAttribute>() != null);
            // With no arguments the program lists the palette as Category / SubCategory / Name,
            // one line per node, and ends. Every named type is expected to carry the other two
            // attributes as well.
            if (args.Length == 0)
            {
                foreach (var type in nodeTypes)
                {
                    Console.WriteLine(type.GetCustomAttribute<CategoryAttribute>().Value + " / "
                        + type.GetCustomAttribute<SubCategoryAttribute>().Value + " / "
                        + type.GetCustomAttribute<NameAttribute>().Value);
                }
                return;
            }
            // The first argument must equal a node's Name exactly, case included, for example
            // DAQUino_Digit.
            var nodeType = nodeTypes.FirstOrDefault(type => type.GetCustomAttribute<NameAttribute>().Value == args[0]);
            if (nodeType == null)
            {
                Console.Error.WriteLine("no node named " + args[0]);
                // Exit does not return, so the code below always has a node type.
                Environment.Exit(2);
            }
            string documentation = nodeType.GetCustomAttribute<DocumentationAttribute>().Value;
            // The Documentation value is a file name looked up beside the plug-in's own assembly,
            // and its text is printed before the node runs.
            Console.WriteLine(File.ReadAllText(Path.Combine(Path.GetDirectoryName(nodeType.Assembly.Location), documentation)));
            // The node type must derive from CustomNodeAsync and have a public parameterless
            // constructor.
            Run((CustomNodeAsync)Activator.CreateInstance(nodeType));
        }

        private static void Run(CustomNodeAsync node)
        {
            // Initialize comes first because it creates the sockets that everything below reads.
            node.Initialize();
            Console.WriteLine("sockets: " + string.Join(", ", node.Sockets.Select(socket => socket.Label)));
            // Holds the text last shown for each socket, so outputs are printed only when they
            // change. String sockets map to null.
            var shown = node.Sockets.ToDictionary(socket => socket, Show);
            var lines = new BlockingCollection<string>();
            // Standard input is read on its own background thread. Closing input completes the
            // queue, and the loop below ends once the queued lines are handled.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            var cycle = Stopwatch.StartNew();
            while (!lines.IsCompleted)
            {
                // The 100 ms wait keeps the loop turning without input, and Update gets the time
                // that really passed. For example, a line handled at 70 ms with none after it
                // gives Update about 170.
                if (lines.TryTake(out string line, 100)) Handle(node, line);
                if (cycle.ElapsedMilliseconds >= 100)
                {
                    node.Update(cycle.ElapsedMilliseconds);
                    cycle.Restart();
                }
                // Only outputs are reported, after each line or wait, because the node sets them.
                foreach (var socket in node.Sockets.Where(socket => socket is SocketBitOutput || socket is SocketByteOutput))
                {
                    string value = Show(socket);
                    if (value != shown[socket]) Console.WriteLine(socket.Label + " = " + value);
                    shown[socket] = value;
                }
            }
            // Stop ends the async cycles before Destroy, in the same order the tests use.
            node.Stop();
            node.Destroy();
        }

        private static void Handle(CustomNodeAsync node, string line)
        {
            // reset stops the async cycles before Reset and does not start them again here.
            if (line == "reset")
            {
                node.Stop();
                node.Reset();
                return;
            }
            // The line splits at its first '=': "OUT - 13=1" gives label "OUT - 13" and value "1".
            // A bare label gives a null value, and a label that contains '=' cannot be addressed.
            int equals = line.IndexOf('=');
            string label = equals < 0 ? line : line[..equals];
            string value = equals < 0 ? null : line[(equals + 1)..];
            var socket = node.Sockets.FirstOrDefault(s => s.Label == label);
            // A bit input takes only 1 or 0, and a byte input takes 0 to 255 (256 fails to parse).
            // A string input takes any text after '=', including none. An output takes a bare
            // label, which links it without a value, and an unknown label falls to false.
            bool set = socket switch
            {
                SocketBitInput bit when value == "1" || value == "0" => Set(bit, value == "1"),
                SocketByteInput number when byte.TryParse(value, out byte b) => Set(number, b),
                SocketStringInput text when value != null => Set(text, value),
                SocketBitOutput or SocketByteOutput => value == null,
                _ => false,
            };
            // Once made, a link stays set, since nothing here unlinks a socket.
            if (set) socket.IsLinked = true;
            else Console.WriteLine(socket == null ? "unknown label: " + label : "bad value for " + label + ": " + (value ?? "(none)"));
        }

        /// <summary>
        /// Lets an assignment stand as a switch arm, and it always reports success.
        /// </summary>
        private static bool Set<T>(Socket<T> socket, T value)
        {
            socket.Value = value;
            return true;
        }

        /// <summary>
        /// Booleans show as True or False and bytes in decimal. String and other sockets give null,
        /// so they are never printed as changed.
        /// </summary>
        private static string Show(Socket socket) => socket switch
        {
            Socket<bool> bit => bit.Value.ToString(),
            Socket<byte> number => number.Value.ToString(),
            _ => null,
        };
    }
}
