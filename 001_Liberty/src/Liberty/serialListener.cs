using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace Liberty
{
    public class serialListener : ListenerClass
    {
        private SerialPort comPort;
        private List<string> _availablePorts;

        public List<string> GetAvailablePorts
        {
            get { return _availablePorts; }
        }

        private static serialListener _instance;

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
            // The port list is read once per instance and is not refreshed while it lives.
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
                log.Debug("Error with comPort", e);
                if (comPort != null && comPort.IsOpen)
                {
                    comPort.Close();
                    comPort.Dispose();
                }
                // Start failures are logged at Debug level only, and the caller gets false.
                return false;
            }
            return true;
        }

        /// <summary>
        /// SerialPort raises this on a worker thread, not the Windows Forms UI thread.
        /// </summary>
        void comPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            // Each event passes whatever text is buffered at that moment as one command.
            // ReadExisting does not wait for a line ending, so a command can arrive in pieces or
            // several can arrive together.
            String communication = sp.ReadExisting();
            ApplicatorController.Instance.relayCommand(ApplicatorController.StringToCommand(communication));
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
                if (communicationThread != null && communicationThread.IsAlive)
                {
                    communicationThread.Abort();
                    communicationThread.Join();
                }
                // Clearing the singleton makes the next Instance access build a new listener and
                // list the available ports again.
                _instance = null;
                ApplicationLogger.Info("Applicator serial listener stopped!");
            }
            catch (Exception e)
            { log.Error("Error while trying to stop SerialListener: ", e); }
            // Returns true whether or not closing succeeded; failures are only logged.
            return true;
        }

        public override void sendData(string data)
        {
            // While the applicator is disabled, replies are dropped without any log entry.
            if (ApplicatorOptions.isApplicatorEnabled == false)
            {
                return;
            }
            if(comPort != null && comPort.IsOpen)
            {
                try
                {
                    // Each reply is terminated with CR LF.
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
