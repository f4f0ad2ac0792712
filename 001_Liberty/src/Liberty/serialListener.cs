/*
 * Keeps one shared serial-port listener that opens a port using the stored applicator options,
 * turns incoming text into commands one line at a time, and writes outgoing text ending in CRLF.
 * StartListener creates and opens the port and attaches the receive handler. The handler keeps
 * partial input in a shared buffer under a lock and passes each complete line to the controller.
 * StopListener closes the port and clears the shared instance, so the next Instance access builds
 * a new listener.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace Liberty
{
    public class serialListener : ListenerClass
    {
        private SerialPort comPort;
        /// <summary>
        /// Filled once, in the constructor, from ApplicatorOptions.getAvailableComPorts.
        /// </summary>
        private List<string> _availablePorts;
        /// <summary>
        /// Holds text that has arrived but has no line ending yet. It is locked because SerialPort
        /// raises DataReceived on a secondary thread.
        /// </summary>
        private readonly StringBuilder _received = new StringBuilder();

        public List<string> GetAvailablePorts
        {
            get { return _availablePorts; }
        }

        private static serialListener _instance;

        /// <summary>
        /// Created on first access. StopListener sets _instance back to null, so a later access
        /// makes a new listener and reads the available ports again.
        /// </summary>
        public static serialListener Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new serialListener();
                }
                return _instance;
            }
        }

        private serialListener()
        {
            _availablePorts = ApplicatorOptions.getAvailableComPorts();
        }

        /// <summary>
        /// Uses stored com port settings to create new SerialPort object and configure its events and opens com port for receiving data.
        /// </summary>
        /// <param name="configParameters"></param>
        /// <returns></returns>
        public override bool StartListener(Dictionary<string, string> configParameters)
        {
            try
            {
                // Port name, baud rate, parity, data bits and stop bits all come from
                // ApplicatorOptions.Instance.
                comPort = new SerialPort(ApplicatorOptions.Instance.comPort, ApplicatorOptions.Instance.baudRate, ApplicatorOptions.Instance.parityBits, ApplicatorOptions.Instance.dataBits, ApplicatorOptions.Instance.stopBits);
                comPort.Handshake = Handshake.None;
                comPort.DataReceived += new SerialDataReceivedEventHandler(comPort_DataReceived);
                listen = true;
                if (comPort != null && comPort.IsOpen)
                {
                    comPort.Close();
                    comPort.Dispose();
                }
                comPort.Open();
                ApplicationLogger.Info("Applicator started listening on Serial, Port: "
                    + ApplicatorOptions.Instance.comPort + " BaudRate: " +
                    ApplicatorOptions.Instance.baudRate + " Paritybits: " +
                    ApplicatorOptions.Instance.parityBits + " DataBits: " +
                    ApplicatorOptions.Instance.dataBits + "StopBits: " +
                    ApplicatorOptions.Instance.stopBits);
            }
            catch (Exception e)
            {
                // On any failure the port is closed if it was opened, and false is returned so the
                // caller knows the listener did not start.
                log.Debug("Error with comPort", e);
                if (comPort != null && comPort.IsOpen)
                {
                    comPort.Close();
                    comPort.Dispose();
                }
                return false;
            }
            return true;
        }

        void comPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            // Received text is buffered until a line ending arrives, and each complete line is
            // passed on as one command.
            String communication = sp.ReadExisting();
            string[] commands;
            lock (_received)
            {
                _received.Append(communication);
                string text = _received.ToString();
                // For example, a buffer holding "A\r\nB" gives end 2. The buffer keeps "B", and
                // "A\r" splits into the single command "A".
                int end = text.LastIndexOfAny(new[] { '\r', '\n' });
                if (end < 0)
                {
                    // With no line ending yet, the text stays in the buffer until a later event
                    // completes the line.
                    return;
                }
                _received.Remove(0, end + 1);
                commands = text.Substring(0, end).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
            // Commands are relayed outside the lock, so a slow command does not hold up buffering
            // of the next chunk.
            foreach (string command in commands)
            {
                ApplicatorController.Instance.relayCommand(ApplicatorController.StringToCommand(command));
            }
        }

        public override bool StopListener()
        {
            listen = false;
            try
            {
                if (comPort != null && comPort.IsOpen)
                {
                    comPort.Close();
                    comPort.Dispose();
                }
                // A running communication thread is aborted and joined, so it has finished before
                // the instance is dropped.
                if (communicationThread != null && communicationThread.IsAlive)
                {
                    communicationThread.Abort();
                    communicationThread.Join();
                }
                _instance = null;
                ApplicationLogger.Info("Applicator serial listener stopped!");
            }
            catch (Exception e)
            { log.Error("Error while trying to stop SerialListener: ", e); }
            // Returns true even if closing threw; the error is only logged.
            return true;
        }

        public override void sendData(string data)
        {
            // When the applicator is disabled, the data is dropped without any log entry.
            if (ApplicatorOptions.isApplicatorEnabled == false)
            {
                return;
            }
            if(comPort != null && comPort.IsOpen)
            {
                try
                {
                    // The CRLF ending matches the line splitting that comPort_DataReceived uses on
                    // received text.
                    comPort.Write(data + "\r\n");
                }
                catch(Exception e)
                {
                    log.Error("Error in sendData: ", e);
                }
            }
            else
            {
                log.Error("Error in sendData: Com port is closed, cannot send data!");
            }
        }
    }
}
