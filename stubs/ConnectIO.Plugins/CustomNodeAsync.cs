// Stand-in for the host program's plug-in SDK: the base of a node with an async loop. Start runs
// UpdateAsync on a background thread, cycle after cycle, until Stop, which waits for a running
// UpdateAsync to return.
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ConnectIO.Plugins
{
    public abstract class CustomNodeAsync
    {
        private const int AsyncCycleMs = 10;
        private readonly List<Socket> sockets = new List<Socket>();
        private Thread loop;
        private volatile bool stopping;

        public IReadOnlyList<Socket> Sockets => sockets;
        public bool IsRunning => loop != null;

        public abstract void Initialize();
        public virtual void Update(long cycleTime) { }
        public virtual void UpdateAsync(long cycleTime) { }
        public virtual void Reset() { }
        public virtual void Destroy() { }

        protected SocketBitInput CreateSocketBitInput(string label) => Keep(new SocketBitInput(label));
        protected SocketBitOutput CreateSocketBitOutput(string label) => Keep(new SocketBitOutput(label));
        protected SocketByteInput CreateSocketByteInput(string label) => Keep(new SocketByteInput(label));
        protected SocketByteOutput CreateSocketByteOutput(string label) => Keep(new SocketByteOutput(label));
        protected SocketStringInput CreateSocketStringInput(string label) => Keep(new SocketStringInput(label));

        public void Start()
        {
            stopping = false;
            loop = new Thread(() =>
            {
                var watch = Stopwatch.StartNew();
                while (!stopping)
                {
                    long cycleTime = watch.ElapsedMilliseconds;
                    watch.Restart();
                    UpdateAsync(cycleTime);
                    Thread.Sleep(AsyncCycleMs);
                }
            }) { IsBackground = true };
            loop.Start();
        }

        public void Stop()
        {
            if (loop == null) return;
            stopping = true;
            loop.Join();
            loop = null;
        }

        private T Keep<T>(T socket) where T : Socket
        {
            sockets.Add(socket);
            return socket;
        }
    }
}
