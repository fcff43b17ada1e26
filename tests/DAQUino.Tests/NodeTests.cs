/*
 * Runs each DAQUino node against an ArduinoBoard on a fresh serial path, and checks what the node
 * writes to the board's pin tables and what it shows on its sockets. Each test links sockets
 * through Host, then switches the node on with SwitchOn, which waits until CONNECTED. The test
 * then checks pins, and switches the node off or stops it while the board is still open, before
 * using disposes the board. Writes made on the node's background cycles are awaited with
 * Host.Until, while values present once CONNECTED holds are asserted directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using ConnectIO.Plugins;
using DAQUinoDigital;
using Analog = DAQUinoDigitAnalog.DAQUinoDigitAnalog;
using Xunit;
using Board = ArduinoBoard.ArduinoBoard;

namespace DAQUino.Tests
{
    public class NodeTests
    {
        /// <summary>
        /// Checks the attributes that the palette and Program rely on, and that the documentation
        /// file sits beside the node's assembly.
        /// </summary>
        [Theory]
        [InlineData(typeof(DAQUinoDigit), "DAQUino_Digit", "Daquino_Digit.txt")]
        [InlineData(typeof(Analog), "DAQUino_Digit_Analog", "Daquino_Digit_Analog.txt")]
        public void PaletteFindsNodeAndItsDocumentation(Type nodeType, string name, string documentation)
        {
            Assert.Equal("DAQUino", nodeType.GetCustomAttribute<CategoryAttribute>().Value);
            Assert.Equal(name, nodeType.GetCustomAttribute<NameAttribute>().Value);
            Assert.Equal(documentation, nodeType.GetCustomAttribute<DocumentationAttribute>().Value);
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(nodeType.Assembly.Location), documentation)));
        }

        // Board pins 2 and 7 high, OUT - 13 and OUT - 8 true, SWITCH ON true: waits for CONNECTED.
        private static CustomNodeAsync SwitchOn(CustomNodeAsync node, Board board)
        {
            // Board inputs are set before switching on, so the first reads after CONNECTED already
            // see them.
            board.Digital[2] = 1;
            board.Digital[7] = 1;
            Host.Link(node, "OUT - 13", true);
            Host.Link(node, "OUT - 8", true);
            Host.Switch(node, true);
            Assert.True(Host.Until(() => Host.Read<bool>(node, "CONNECTED")));
            return node;
        }

        private static void AssertDigitalOn(CustomNodeAsync node, Board board)
        {
            // The indexer throws if pin 12 was never written, so this also checks that the
            // unlinked OUT - 12 was driven low. IN - 3 is false because pin 3 was never set and
            // reads as 0.
            Assert.Equal(1, board.Digital[13]);
            Assert.Equal(1, board.Digital[8]);
            Assert.Equal(0, board.Digital[12]);
            Assert.True(Host.Read<bool>(node, "IN - 2"));
            Assert.True(Host.Read<bool>(node, "IN - 7"));
            Assert.False(Host.Read<bool>(node, "IN - 3"));
        }

        private static void AssertDigitalOff(CustomNodeAsync node, Board board)
        {
            // Switch-off writes come from the node's cycles, so they are awaited rather than
            // asserted at once.
            Assert.True(Host.Until(() => board.Digital[13] == 0 && board.Digital[8] == 0));
            for (int pin = 2; pin <= 7; pin++) Assert.False(Host.Read<bool>(node, "IN - " + pin));
            Assert.False(Host.Read<bool>(node, "CONNECTED"));
        }

        [Fact]
        public void DigitSwitchedOnWritesAndReadsPins()
        {
            string portPath = Host.NewPortPath();
            using var board = new Board(portPath);
            var node = SwitchOn(Host.Create(typeof(DAQUinoDigit), portPath), board);
            AssertDigitalOn(node, board);
            Host.Switch(node, false);
        }

        [Fact]
        public void DigitSwitchedOffDrivesPinsLowAndClearsInputs()
        {
            string portPath = Host.NewPortPath();
            using var board = new Board(portPath);
            var node = SwitchOn(Host.Create(typeof(DAQUinoDigit), portPath), board);
            Host.Switch(node, false);
            AssertDigitalOff(node, board);
        }

        // OUT - 10 (PWM) linked at 200, OUT - 9 (PWM) unlinked; A0 and A2 linked, A1 not.
        private static CustomNodeAsync AnalogSwitchedOn(Board board, string portPath)
        {
            // The expected readings fit a 0..1023 value scaled to 0..255 and truncated: 512 × 255
            // / 1023 = 127.6 gives 127, and 1023 gives 255.
            board.Analog[0] = 512;
            board.Analog[1] = 300;
            board.Analog[2] = 1023;
            var node = Host.Create(typeof(Analog), portPath);
            Host.Link(node, "OUT - 10 (PWM)", (byte)200);
            Host.Link(node, "A0", (byte)0);
            Host.Link(node, "A2", (byte)0);
            return SwitchOn(node, board);
        }

        [Fact]
        public void DigitAnalogSwitchedOnWritesPwmAndReadsAnalogInputs()
        {
            string portPath = Host.NewPortPath();
            using var board = new Board(portPath);
            var node = AnalogSwitchedOn(board, portPath);
            AssertDigitalOn(node, board);
            // Pin 11 exists and is low, so the unlinked digital output was written, while the
            // unlinked PWM pin 9 never was.
            Assert.Equal(0, board.Digital[11]);
            Assert.Equal(200, board.Pwm[10]);
            Assert.False(board.Pwm.ContainsKey(9));
            Assert.Equal(127, Host.Read<byte>(node, "A0"));
            Assert.Equal(255, Host.Read<byte>(node, "A2"));
            // The unlinked analog input keeps 0 although the board holds 300.
            Assert.Equal(0, Host.Read<byte>(node, "A1"));
            Host.Switch(node, false);
        }

        [Fact]
        public void DigitAnalogSwitchedOffZeroesPwmAndClearsInputs()
        {
            string portPath = Host.NewPortPath();
            using var board = new Board(portPath);
            var node = AnalogSwitchedOn(board, portPath);
            Host.Switch(node, false);
            AssertDigitalOff(node, board);
            // The default of -1 tells an unwritten pin 9 from one written with 0. On switch-off
            // both PWM pins must reach 0, linked or not.
            Assert.True(Host.Until(() => board.Pwm[10] == 0 && board.Pwm.GetValueOrDefault(9, -1) == 0));
            Assert.Equal(0, Host.Read<byte>(node, "A0"));
            Assert.Equal(0, Host.Read<byte>(node, "A2"));
        }

        [Theory]
        [InlineData(typeof(DAQUinoDigit))]
        [InlineData(typeof(Analog))]
        public void MissingOrLostBoardIsNotConnectedUntilItIsBack(Type nodeType)
        {
            // One node has no port linked at all, and the other has a path where no cable exists
            // yet. Half a second of cycles must leave both unconnected.
            var unlinked = Host.Create(nodeType, null);
            Host.Switch(unlinked, true);
            string portPath = Host.NewPortPath();
            var node = Host.Create(nodeType, portPath);
            Host.Switch(node, true);
            Thread.Sleep(500);
            Assert.False(Host.Read<bool>(unlinked, "CONNECTED"));
            Assert.False(Host.Read<bool>(node, "CONNECTED"));
            Host.Switch(unlinked, false);

            // The board appears at the same path while the node stays switched on, so the node
            // must connect without being switched again. A silent board must drop CONNECTED, and
            // its return must restore it.
            using var board = new Board(portPath);
            Assert.True(Host.Until(() => Host.Read<bool>(node, "CONNECTED")));
            board.Silent = true;
            Assert.True(Host.Until(() => !Host.Read<bool>(node, "CONNECTED")));
            board.Silent = false;
            Assert.True(Host.Until(() => Host.Read<bool>(node, "CONNECTED")));
            Host.Switch(node, false);
        }

        [Theory]
        [InlineData(typeof(DAQUinoDigit))]
        [InlineData(typeof(Analog))]
        public void ResetAndDestroyDrivePinsLow(Type nodeType)
        {
            string portPath = Host.NewPortPath();
            using var board = new Board(portPath);
            var node = SwitchOn(Host.Create(nodeType, portPath), board);
            // Stop comes before Reset, as in Program's reset command. Reset and later Destroy must
            // each drive the outputs low, and the same node must switch on again after Reset.
            node.Stop();
            node.Reset();
            Assert.True(Host.Until(() => board.Digital[13] == 0 && board.Digital[8] == 0));

            SwitchOn(node, board);
            Assert.True(Host.Until(() => board.Digital[13] == 1));
            node.Stop();
            node.Destroy();
            Assert.True(Host.Until(() => board.Digital[13] == 0 && board.Digital[8] == 0));
        }
    }
}
