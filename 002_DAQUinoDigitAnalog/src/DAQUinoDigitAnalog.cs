/*
 * Links a board on a serial port to the node's sockets. Initialize creates the sockets; Update
 * starts or stops the node from SWITCH ON and releases the port when the switch goes off.
 * UpdateAsync opens the port the first time it is needed, checks it with an echo, and then has
 * Communicate send the OUT socket values and read the board's pins into the IN and A sockets.
 * Every release of ArduinoSp follows the same steps (StopPins, Close, Dispose, null), so the next
 * UpdateAsync opens a fresh port. Each pin number is taken from the first run of digits in a
 * socket label, so labels and pins must agree.
 */
using ConnectIO.Plugins;
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace DAQUinoDigitAnalog
{
    [Category("DAQUino")]
    [SubCategory("Arduino Analog Digit")]
    [Name("DAQUino_Digit_Analog")]
    [Documentation("Daquino_Digit_Analog.txt")]
    public class DAQUinoDigitAnalog : CustomNodeAsync
    {
        private SerialPort ArduinoSp;
        private SocketBitInput SwitchOn;
        private SocketBitInput[] DigitInputs;
        private SocketBitOutput[] DigitOutputs;
        private SocketBitOutput Connected;
        private SocketByteOutput[] AnalogOutputs;
        private SocketStringInput PortArduino;
        private SocketByteInput[] ByteInputs;
        /// <summary>
        /// Holds only the last command text; each loop overwrites it before writing.
        /// </summary>
        private string cmd = "";

        public bool CheckConnection()
        {
            try
            {
                // The 100 ms timeout stays set on the port, so the ReadLine calls in Communicate
                // also fail after 100 ms and end up in UpdateAsync's catch.
                ArduinoSp.ReadTimeout = 100;
                ArduinoSp.WriteLine("<Echo|1>");
                // ReadLine stops at the port's default "\n", so a board reply ending in CR LF
                // keeps its "\r", which is why the comparisons include it.
                string buffer = ArduinoSp.ReadLine();
                if (buffer == "1\r") return true;
                else return false;
            }
            catch
            {
                return false;
            }
        }

        public void Communicate()
        {
            foreach(var digitInput in DigitInputs)
            {
                // A label such as "OUT - 13" gives pin 13, and "OUT - 10 (PWM)" gives 10 because
                // only the first digit run is matched.
                int pin = int.Parse(Regex.Match(digitInput.Label,@"\d+").Value);
                // Digital outputs are written whether or not their socket is linked, so an
                // unlinked one sends its current value.
                cmd = "<WriteDigital|" + pin.ToString() + "|" + (digitInput.Value ? "1" : "0") + ">";
                ArduinoSp.WriteLine(cmd);
            }

            foreach (var byteInput in ByteInputs)
            {
                int pin = int.Parse(Regex.Match(byteInput.Label, @"\d+").Value);
                // Unlinked PWM sockets send nothing and leave the board pin as it was.
                if (byteInput.IsLinked)
                {
                    cmd = "<WriteAnalog|" + pin.ToString() + "|" + byteInput.Value.ToString() + ">";
                    ArduinoSp.WriteLine(cmd);
                }
            }

            foreach (var digitOutput in DigitOutputs)
            {
                int pin = int.Parse(Regex.Match(digitOutput.Label, @"\d+").Value);
                cmd = "<ReadDigital|" + pin.ToString() + ">";
                ArduinoSp.WriteLine(cmd);
                var reply = ArduinoSp.ReadLine();
                // Any reply other than "1\r", such as "0\r", reads as false.
                digitOutput.Value = reply == "1\r";
            }

            foreach (var analogOutput in AnalogOutputs)
            {
                int pin = int.Parse(Regex.Match(analogOutput.Label, @"\d+").Value);
                if (analogOutput.IsLinked)
                {
                    cmd = "<ReadAnalog|" + pin.ToString() + ">";
                    ArduinoSp.WriteLine(cmd);
                    var reply = ArduinoSp.ReadLine();
                    // int.Parse accepts the trailing "\r" as white space. The reading is scaled
                    // from 0–1023 down to 0–255, for example 512 * 255 / 1023 = 127 and 1023 gives
                    // 255. Multiplying before dividing keeps the precision.
                    int Analog_Read = int.Parse(reply) * 255 / 1023;
                    analogOutput.Value = (byte)Analog_Read;
                }
            }
        }

        public void StopPins()
        {
            // A write fails when the board is gone; the sockets are still cleared below, and the
            // callers go on to release the port.
            try
            {
                foreach (var digitInput in DigitInputs)
                {
                    int pin = int.Parse(Regex.Match(digitInput.Label, @"\d+").Value);
                    cmd = "<WriteDigital|" + pin.ToString() + "|0>";
                    ArduinoSp.WriteLine(cmd);
                }

                foreach (var byteInput in ByteInputs)
                {
                    int pin = int.Parse(Regex.Match(byteInput.Label, @"\d+").Value);
                    cmd = "<WriteAnalog|" + pin.ToString() + "|0>";
                    ArduinoSp.WriteLine(cmd);
                }
            }
            catch(Exception)
            { }

            // The IN and A sockets are zeroed whether or not the writes above succeeded.
            foreach (var digitOutput in DigitOutputs)
            {
                digitOutput.Value = false;
            }

            foreach (var analogOutput in AnalogOutputs)
            {
                analogOutput.Value = 0;
            }
        }

        public override void Initialize()
        {
            cmd = "";
            // There are four plain digital outputs (13, 12, 11, 8) and two PWM outputs (10, 9).
            // They are filled by index below, out of pin order.
            DigitInputs = new SocketBitInput[4];
            ByteInputs = new SocketByteInput[2];
            DigitOutputs = new SocketBitOutput[6];
            AnalogOutputs = new SocketByteOutput[3];
            SwitchOn = CreateSocketBitInput("SWITCH ON");
            Connected = CreateSocketBitOutput("CONNECTED");
            for (int i = 0; i < 3; ++i)
            {
                AnalogOutputs[i] = CreateSocketByteOutput("A" + i.ToString());
            }
            for (int i = 0; i < 6; ++i)
            {
                // The labels run from "IN - 2" to "IN - 7", so the pins read are 2 through 7.
                DigitOutputs[i] = CreateSocketBitOutput("IN - " + (i + 2).ToString());
            }
            DigitInputs[0] = CreateSocketBitInput("OUT - 13");
            DigitInputs[1] = CreateSocketBitInput("OUT - 12");
            DigitInputs[2] = CreateSocketBitInput("OUT - 11");
            ByteInputs[0] = CreateSocketByteInput("OUT - 10 (PWM)");
            ByteInputs[1] = CreateSocketByteInput("OUT - 9 (PWM)");
            DigitInputs[3] = CreateSocketBitInput("OUT - 8");
            PortArduino = CreateSocketStringInput("PORT (COM256 by def.)");
        }

        public override void Update(long cycleTime)
        {
            try
            {
                if (SwitchOn.IsLinked)
                {
                    // Start is called only while IsRunning is false, so a switch held on does not
                    // call it again each cycle.
                    if (SwitchOn.Value && !IsRunning)
                    {
                        Start();
                    }
                    else if (!SwitchOn.Value)
                    {
                        // Turning the switch off stops the node, puts the pins low through
                        // StopPins, and releases the port.
                        Stop();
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
            catch(Exception)
            { }
        }

        public override void UpdateAsync(long cycleTime)
        {
            try
            {
                if (ArduinoSp == null)
                {
                    // This default is used only when the PORT socket is unlinked. The socket label
                    // shows the same value.
                    string ardPort = "COM256";
                    if (PortArduino.IsLinked)
                        ardPort = PortArduino.Value;
                    // The port is fixed at 9600 baud, no parity, 8 data bits and one stop bit, and
                    // the board must use the same settings.
                    ArduinoSp = new SerialPort(ardPort, 9600, Parity.None, 8, StopBits.One);
                    ArduinoSp.Open();
                }

                // The echo check runs on every cycle before any pin traffic. If it fails, the port
                // is released, and the next cycle tries to open it again.
                if (CheckConnection())
                {
                    Communicate();
                    Connected.Value = true;
                }
                else
                {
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
                // Any failure, such as Open on a missing port or a bad reply in Communicate,
                // clears CONNECTED and releases the port the same way as a failed echo.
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

        /// <summary>
        /// Reset and Destroy release the port in the same way, setting the pins low first while the
        /// port is still open.
        /// </summary>
        public override void Reset()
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
