// Stand-in for an Arduino board running the DAQUino command firmware, which is not attached here.
// socat is the serial cable: the node opens PORT, the board opens PORT.board beside it. The board
// answers the firmware's protocol from its own pin table.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace ArduinoBoard
{
    public class ArduinoBoard : IDisposable
    {
        private readonly string portPath;
        private readonly string boardPath;
        private readonly Process socat;
        private readonly SerialPort port;
        private readonly TextWriter log;

        public ConcurrentDictionary<int, int> Digital { get; } = new ConcurrentDictionary<int, int>();
        public ConcurrentDictionary<int, int> Pwm { get; } = new ConcurrentDictionary<int, int>();
        public ConcurrentDictionary<int, int> Analog { get; } = new ConcurrentDictionary<int, int>();

        // A silent board takes no command and answers none, as one whose firmware has stopped.
        public bool Silent { get; set; }

        public ArduinoBoard(string portPath, TextWriter log = null)
        {
            this.portPath = portPath;
            this.log = log;
            boardPath = portPath + ".board";
            socat = Process.Start("socat", $"pty,raw,echo=0,link={portPath} pty,raw,echo=0,link={boardPath}");
            var waited = Stopwatch.StartNew();
            while (!(File.Exists(portPath) && File.Exists(boardPath)))
            {
                if (socat.HasExited || waited.ElapsedMilliseconds > 5000)
                    throw new IOException("socat did not make the serial cable at " + portPath);
                Thread.Sleep(10);
            }
            port = new SerialPort(boardPath, 9600, Parity.None, 8, StopBits.One) { NewLine = "\n" };
            port.Open();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    string command = port.ReadLine().TrimEnd('\r');
                    if (Silent) continue;
                    string reply = Answer(command);
                    if (reply != null) port.Write(reply + "\r\n");
                }
            }
            catch (Exception)
            {
            }
        }

        private string Answer(string command)
        {
            log?.WriteLine(command);
            string[] parts = command.Trim('<', '>').Split('|');
            int Number(int i) => int.Parse(parts[i]);
            switch (parts[0])
            {
                case "Echo":
                    return parts[1];
                case "WriteDigital":
                    Digital[Number(1)] = Number(2);
                    return null;
                case "WriteAnalog":
                    Pwm[Number(1)] = Number(2);
                    return null;
                case "ReadDigital":
                    return Digital.GetValueOrDefault(Number(1)).ToString();
                case "ReadAnalog":
                    return Analog.GetValueOrDefault(Number(1)).ToString();
                default:
                    return null;
            }
        }

        public void Dispose()
        {
            port.Close();
            if (!socat.HasExited) socat.Kill();
            socat.WaitForExit();
            File.Delete(portPath);
            File.Delete(boardPath);
        }

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: ArduinoBoard PORT [P=LEVEL ...] [AN=VALUE ...]");
                Environment.Exit(2);
            }
            using var board = new ArduinoBoard(args[0], Console.Out);
            foreach (string setting in args[1..])
            {
                string[] pair = setting.Split('=');
                if (pair[0].StartsWith("A"))
                    board.Analog[int.Parse(pair[0][1..])] = int.Parse(pair[1]);
                else
                    board.Digital[int.Parse(pair[0])] = int.Parse(pair[1]);
            }
            Console.WriteLine("board on " + args[0] + "; end standard input to stop");
            while (Console.ReadLine() != null)
            {
            }
        }
    }
}
