// Stand-in for the host program's plug-in SDK: a node's sockets. The host links a socket and sets
// an input's value; the node reads its inputs and sets its outputs.
namespace ConnectIO.Plugins
{
    public abstract class Socket
    {
        protected Socket(string label) { Label = label; }
        public string Label { get; }
        public bool IsLinked { get; set; }
    }

    public abstract class Socket<T> : Socket
    {
        protected Socket(string label) : base(label) { }
        public T Value { get; set; }
    }

    public class SocketBitInput : Socket<bool>
    {
        public SocketBitInput(string label) : base(label) { }
    }

    public class SocketBitOutput : Socket<bool>
    {
        public SocketBitOutput(string label) : base(label) { }
    }

    public class SocketByteInput : Socket<byte>
    {
        public SocketByteInput(string label) : base(label) { }
    }

    public class SocketByteOutput : Socket<byte>
    {
        public SocketByteOutput(string label) : base(label) { }
    }

    public class SocketStringInput : Socket<string>
    {
        public SocketStringInput(string label) : base(label) { }
    }
}
