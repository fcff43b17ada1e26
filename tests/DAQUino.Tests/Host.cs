/*
 * Creates a node by reflection, runs its Initialize and then reaches its sockets by exact label.
 * Link and Read cast to Socket<T>, so T must match the socket's value type, and Single throws
 * unless exactly one socket has the label. Switch links SWITCH ON and runs one Update as if 100 ms
 * had passed. Until polls every 20 ms for up to 5 s and returns false on timeout rather than
 * throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ConnectIO.Plugins;

namespace DAQUino.Tests
{
    // Does the host's part in the tests: links sockets, sets inputs, reads outputs.
    internal static class Host
    {
        public static string NewPortPath() => Path.Combine(Path.GetTempPath(), "daquino-" + Guid.NewGuid());

        public static CustomNodeAsync Create(Type nodeType, string portPath)
        {
            var node = (CustomNodeAsync)Activator.CreateInstance(nodeType);
            node.Initialize();
            // A null path leaves the port socket unlinked, so the node has no board to reach.
            if (portPath != null) Link(node, "PORT (COM256 by def.)", portPath);
            return node;
        }

        public static void Link<T>(CustomNodeAsync node, string label, T value)
        {
            var socket = (Socket<T>)node.Sockets.Single(s => s.Label == label);
            socket.Value = value;
            socket.IsLinked = true;
        }

        public static T Read<T>(CustomNodeAsync node, string label) => ((Socket<T>)node.Sockets.Single(s => s.Label == label)).Value;

        public static void Switch(CustomNodeAsync node, bool on)
        {
            Link(node, "SWITCH ON", on);
            node.Update(100);
        }

        public static bool Until(Func<bool> condition)
        {
            var waited = Stopwatch.StartNew();
            while (!condition())
            {
                if (waited.ElapsedMilliseconds > 5000) return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
