/*
 * Bridges six digital outputs and six digital inputs of a board reached over a serial line. Update
 * watches a linked SWITCH ON socket: true calls Start() when not running, false calls Stop(),
 * drives the output pins low and releases the port. UpdateAsync opens the port when none is held,
 * pings it with an echo command, and on a matching reply writes the OUT sockets and reads the IN
 * sockets. A failed ping or any exception clears CONNECTED, tries to drive the pins low and
 * disposes the port, so the next cycle reopens it.
 */
using System;
using System.IO.Ports;
using ConnectIO.Plugins;

namespace DAQUinoDigital
{
    [Category("DAQUino"), SubCategory("Arduino Digit"), Name("DAQUino_Digit"), Documentation("Daquino_Digit.txt")]
    public class DAQUinoDigit : CustomNodeAsync
    {
        /// <summary>
        /// Null whenever no port is held; every teardown path disposes it and sets it back to null.
        /// </summary>
        private SerialPort ArduinoSp;
        private SocketBitInput SwitchOn;
        private SocketBitInput[] DigitInput;
        private SocketBitOutput[] DigitOutput;
        private SocketBitOutput Connected;
        private SocketStringInput PortArduino;
        private string cmd;

        public bool CheckConnection()
        {
            try
            {
                // The 100 ms timeout makes a silent board throw on ReadLine, which the catch turns
                // into false instead of a block.
                ArduinoSp.ReadTimeout = 100;
                ArduinoSp.WriteLine("<Echo|1>");
                string data = ArduinoSp.ReadLine();
                // ReadLine splits at "\n", so a reply ending in "\r\n" keeps its "\r"; only an
                // exact "1\r" counts as connected.
                if (data == "1\r") return true;
                else return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public void Communicate()
        {
            int cnt = 0;
            foreach (var item in DigitInput)
            {
                // Socket index cnt 0..5 maps to pin 13 down to 8; for example cnt 2 set to true
                // sends <WriteDigital|11|1>.
                cmd = "<WriteDigital|" + (13 - cnt) + "|" + (item.Value ? "1" : "0") + ">";
                ArduinoSp.WriteLine(cmd);
                cnt += 1;
            }
            cnt = 0;
            foreach (var item in DigitOutput)
            {
                // Socket index cnt reads pin cnt + 2, so cnt 0 sends <ReadDigital|2>; any reply
                // other than "1\r" reads as false, and a timeout throws to UpdateAsync's catch.
                cmd = "<ReadDigital|" + (cnt + 2) + ">";
                ArduinoSp.WriteLine(cmd);
                string data = ArduinoSp.ReadLine();
                item.Value = data == "1\r";
                cnt += 1;
            }
        }
        public void StopPins()
        {
            int cnt = 0;
            foreach (var item in DigitOutput)
            {
                // The IN sockets are cleared outside the try, so they go false even when the
                // writes below fail.
                item.Value = false;
            }
            // A write fails when the board is gone; the callers go on to release the port.
            try
            {
                foreach (var item in DigitInput)
                {
                    // Uses the same 13 − cnt pin mapping as Communicate.
                    cmd = "<WriteDigital|" + (13 - cnt) + "|0>";
                    ArduinoSp.WriteLine(cmd);
                    cnt += 1;
                }
            }
            catch (Exception)
            {

            }
        }

        public override void Initialize()
        {
            cmd = "";
            DigitInput = new SocketBitInput[6];
            DigitOutput = new SocketBitOutput[6];

            SwitchOn = CreateSocketBitInput("SWITCH ON");

            Connected = CreateSocketBitOutput("CONNECTED");

            ArduinoSp = null;

            for (int i = 0; i < 6; i++)
            {
                // Socket labels carry the pin numbers that Communicate addresses.
                DigitInput[i] = CreateSocketBitInput("OUT - " + (13 - i));
                DigitOutput[i] = CreateSocketBitOutput("IN - " + (2 + i));
            }
            PortArduino = CreateSocketStringInput("PORT (COM256 by def.)");
        }
        public override void Update(long cycleTime)
        {
            try
            {
                // With SWITCH ON unlinked this method does nothing.
                if (SwitchOn.IsLinked)
                {
                    if (SwitchOn.Value == true && !IsRunning)
                    {
                        Start();
                    }
                    else if (SwitchOn.Value == false)
                    {
                        Stop();

                        // Pins are driven low while the port is still open, then it is closed,
                        // disposed and nulled so UpdateAsync opens a fresh one.
                        if (ArduinoSp != null)
                        {

                            if (ArduinoSp.IsOpen)
                            {
                                StopPins();
                                ArduinoSp.Close();

                            }
                            ArduinoSp.Dispose();
                            ArduinoSp = null;
                        }
                        Connected.Value = false;

                    }
                }

            }
            catch (Exception)
            {

            }
        }

        public override void UpdateAsync(long cycleTime)
        {
            try
            {
                if (ArduinoSp == null)
                {
                    // Used when PORT is unlinked; a linked PORT is read only when a new port is
                    // created.
                    string _port = "COM256";
                    if (PortArduino.IsLinked)
                    {
                        _port = PortArduino.Value;
                    }
                    ArduinoSp = new SerialPort(_port, 9600, Parity.None, 8, StopBits.One);
                    ArduinoSp.Open();

                }
                if (CheckConnection())
                {
                    Communicate();
                    Connected.Value = true;

                }
                else
                {
                    // A failed echo tears the port down so the next cycle retries from opening.
                    Connected.Value = false;
                    if (ArduinoSp.IsOpen)
                    {
                        StopPins();
                        ArduinoSp.Close();

                    }
                    ArduinoSp.Dispose();
                    ArduinoSp = null;
                }
            }
            catch (Exception)
            {
                // Reached when opening fails or a read times out; the port may still be null if
                // creating or opening it threw.
                Connected.Value = false;
                if (ArduinoSp != null)
                {
                    if (ArduinoSp.IsOpen)
                    {
                        StopPins();
                        ArduinoSp.Close();

                    }
                    ArduinoSp.Dispose();
                    ArduinoSp = null;
                }
            }
        }
        public override void Reset()
        {
            // Same release sequence as in Update, leaving the node with no port held.
            if (ArduinoSp != null)
            {
                if (ArduinoSp.IsOpen)
                {
                    StopPins();
                    ArduinoSp.Close();
                }
                ArduinoSp.Dispose();
                ArduinoSp = null;
            }
        }
        public override void Destroy()
        {
            if (ArduinoSp != null)
            {
                if (ArduinoSp.IsOpen)
                {
                    StopPins();
                    ArduinoSp.Close();
                }
                ArduinoSp.Dispose();
                ArduinoSp = null;
            }
        }
    }
}
