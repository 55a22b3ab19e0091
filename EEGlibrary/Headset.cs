/*
 * Connects to either a hardware reader or an emulator for emulate, replay-log and pipe modes, and
 * relays every device event to onStatusUpdate subscribers as a HeadSetEventArgs. Once connected, a
 * data handler is subscribed that turns each incoming record into a Sample and passes it to the
 * static lastSampler. startupAsync starts a new sampler session, then scans for the device. On
 * hardware, a failure reported during the scan is latched and announced only after the scan
 * finishes. Dispose disconnects and disposes whichever connector exists, at most once, under a
 * shared static lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.IO.Pipes;

using MindWaveIF;
using XMLconfigLib;
using RDparser;

namespace EEGlibrary
{
    /// <summary>
    /// Payload for status updates; the data arrays and normedY are filled in only by broadCast.
    /// </summary>
    public class HeadSetEventArgs : EventArgs
    {
        public HeadSetEventType eventType;
        public Exception exception;
        public double normedY; // normed value - set for VALUE type events
        public double[] data;
        public double[] normData;
        public string msg;

        public HeadSetEventArgs(string msg) : this(msg, HeadSetEventType.INFO) { }

        public HeadSetEventArgs(string msg, HeadSetEventType eType)
        {
            this.eventType = eType;
            this.msg = msg;
        }
    }   // HeadSetEventArgs

    // wrapper class for MindWaveIF library -- see mindWaveNK.cs
    public class Headset : IDisposable
    {
        public DateTime connectTime = DateTime.MinValue;
        public DateTime disconnectTime = DateTime.MinValue;
        public DeviceType deviceType;
        /// <summary>
        /// True once connectTime has been moved off its DateTime.MinValue default.
        /// </summary>
        public bool connected { get { return connectTime != DateTime.MinValue; } }
        /// <summary>
        /// Static, and replaced by each constructor call, so the data handlers of every Headset
        /// feed the sampler of the most recently constructed one.
        /// </summary>
        public static Sampler lastSampler = null;
        MWreader connector; // hardware connector this wraps
        public ConnectorEmulator connectorE;
        public bool blinkDetectionEnabled = true;
        public List<string> infoMsgs = new List<string>(10);   
        public event EventHandler<HeadSetEventArgs> onStatusUpdate;
        EventHandler dataReceivedHandler;
        public static bool pausing = false;

        /// <summary>
        /// Only one of connector and connectorE is created; the other stays null, and later code
        /// tests for null to tell the modes apart. Construction failures are rethrown as an
        /// ApplicationException whose message joins the outer and any inner message.
        /// </summary>
        public Headset(DeviceType deviceType, Logger[] logger,
            int disconnectTime, Evaluator evaluator, 
            int selectPerfIndx, string replayFile="", int replaySpeed=1)
        {
                this.deviceType = deviceType;

                lastSampler = new Sampler(this, evaluator, selectPerfIndx);
           
                autoDisconnect = disconnectTime;
                bool emulate = (deviceType == DeviceType.EMULATE || 
                    deviceType == DeviceType.REPLAY_LOG || 
                    deviceType == DeviceType.PIPE);
                this.replaySpeed = replaySpeed;

            try
            {
                if (emulate)
                {
                    connectorE = new ConnectorEmulator(deviceType, this,replayFile, replaySpeed);
                    connectorE.onDeviceConnected += deviceConnected;
                    connectorE.onDeviceDisconnected += deviceDisconnected;
                }
                else
                {
                    connector = new MWreader();
                    connector.DeviceConnected += deviceConnected;
                    connector.DeviceConnectFail += deviceFail;
                    connector.DeviceValidating += deviceValidating;
                    connector.DeviceDisconnected += deviceDisconnected;
                    connector.InfoMsg += infoMsg;
                }
            } // try
            catch (Exception e)
            {
                throw new ApplicationException (e.Message + e.InnerException?.Message);
            } // catch
        } // Headset

        /// <summary>
        /// Shared lock object for Dispose across all Headset instances.
        /// </summary>
        public static HeadSetEventArgs lockObj = new HeadSetEventArgs("");
        
        /// <summary>
        /// Does nothing without subscribers. Otherwise data and normData must be non-null and are
        /// copied, so subscribers get a snapshot the caller can keep overwriting.
        /// </summary>
        public  void broadCast(object sender, string msg, HeadSetEventType eType, double yVal,
            double[] data, double [] normData)
        {
            if (onStatusUpdate != null)
            {
                HeadSetEventArgs e = new HeadSetEventArgs(msg, eType);
                e.normedY = yVal;
                e.data = new double[data.Length];
                Array.Copy(data, e.data, data.Length);
                e.normData = new double[normData.Length];
                Array.Copy(normData, e.normData, normData.Length);
 
                onStatusUpdate.Invoke(sender, e);
            }
        } // broadCast

        /// <summary>
        /// One Sample per dictionary, passed to lastSampler in the order the emulator supplied
        /// them.
        /// </summary>
        void dataReceivedEmulate(object sender, EventArgs e)
        {
            DataDictEventArgs d = (DataDictEventArgs)e;
            foreach (Dictionary<string, double> dict in d.dicts)
            {
                List<KeyValuePair<string, double>> kvList = new List<KeyValuePair<string, double>>(dict);
                Sample aSample = new Sample(kvList, lastSampler);
                lastSampler.newSample(aSample);
            } // foreach
        } // dataReceivedEmulate

        /// <summary>
        /// The raw rows are decoded by TGParser, and each parsed record becomes a Sample in arrival
        /// order.
        /// </summary>
        void dataReceived(object sender, EventArgs e)
        {
            DataEventArgs d = (DataEventArgs)e;
            TGParser p = new TGParser();
            p.Read(d.DataRowArray);
            int ln = p.ParsedData.Length;
            for (int i=0; i < ln;i++)
            {
                Sample aSample = new Sample(new List<KeyValuePair<string, double>>(p.ParsedData[i]), lastSampler);
                lastSampler.newSample(aSample);
            }
        } // dataReceived


        /// <summary>
        /// Subscribes the mode's data handler and keeps it in dataReceivedHandler so
        /// deviceDisconnected can remove it later. Emulated devices also route their own disconnect
        /// to deviceDisconnected.
        /// </summary>
        void deviceConnected(object sender, EventArgs e)
        {
            if (deviceType == DeviceType.HARDWARE)
            {
                DeviceEventArgs d = (DeviceEventArgs) e;
                dataReceivedHandler = new EventHandler(dataReceived);
                d.Device.DataReceived += dataReceivedHandler;
                string portName = d.Device.PortName;
                // Saving the port lets the next startupAsync try it first, since it reads
                // "portUsed".
                XConfig.theConfig["portUsed"] = portName;
                this.port= portName;
            }
            else
            {
                DeviceEmmulatorEventArgs d = (DeviceEmmulatorEventArgs)e;
                dataReceivedHandler = new EventHandler(dataReceivedEmulate);
                DeviceEmulator device = d.device;
                device.onDataReceivedEmulate += dataReceivedHandler;
                device.onDisconnectEmulate += deviceDisconnected;
                this.port = "none";
            }
            HeadSetEventArgs ea = new HeadSetEventArgs("device connected", HeadSetEventType.CONNECTION_OK);
            onStatusUpdate.Invoke(this, ea); // DeviceConnected, no state change
        }   // deviceConnected

        /// <summary>
        /// The message says whether the disconnect was normal. The data handler is removed from the
        /// device and cleared, and the hardware connector, if any, is told to disconnect before
        /// DISCONNECTED is reported.
        /// </summary>
        void deviceDisconnected(object sender, EventArgs e)
        {   // MWreader has disconnected from the device
            string msg = "device disconnected";
            DeviceEventArgs d = (DeviceEventArgs)e;
            if (d != null)
            {
                if (!d.normalDisconnect)
                    msg += ": abnormally -- " + d.msg;
                else msg += ": " + d.msg;
                if (dataReceivedHandler != null && d != null)
                    d.Device.DataReceived -= dataReceivedHandler;
            }
            dataReceivedHandler = null;
            if (connector != null) connector.Disconnect();
            onStatusUpdate.Invoke(this, new HeadSetEventArgs(msg,HeadSetEventType.DISCONNECTED));
        }   // deviceDisconnected

        /// <summary>
        /// While startupAsync is awaiting the scan, the failure is only recorded, and startupAsync
        /// reports it afterwards. Otherwise a hardware connector is disconnected and HEADSET_FAILED
        /// is raised with the device's message.
        /// </summary>
        void deviceFail(object sender, EventArgs e)
        {   // problem, very likely connection failed
            if (waitingToConnect)
            {
                failedWhileConnecting = true;
                return;
            }

            if (connector != null)
            {
                DeviceEventArgs d = e as DeviceEventArgs;
                connector.Disconnect();
                onStatusUpdate.Invoke(this, new HeadSetEventArgs(d.msg,HeadSetEventType.HEADSET_FAILED));
            }
        }   // deviceFail

        void deviceValidating(object sender, EventArgs e)
        {
            InfoEventArgs d = e as InfoEventArgs;
            onStatusUpdate.Invoke(this, new HeadSetEventArgs(d.msg, HeadSetEventType.VALIDATING));
        }

        public int autoDisconnect;
        public int replaySpeed;
        bool disposed;

        /// <summary>
        /// Takes the static lock so concurrent Dispose calls on any headset run one at a time.
        /// </summary>
        public void Dispose()
        {
            lock (Headset.lockObj)
                Dispose(true);
            GC.SuppressFinalize(this);
        } // Dispose()

        /// <summary>
        /// The disposed flag makes repeat calls return immediately; the disposing argument is not
        /// consulted.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;         // disposing work do it at most once

            disposed = true;
            if (connector != null)
            {
                connector.Disconnect();
                connector.Dispose();
            }
            connector = null;
            if (connectorE != null)
                connectorE.Dispose();
            connectorE = null;
        }   // Dispose(disposing)
         public Exception nkExcept = null;
        public string port;
        public string classLabel;

        void infoMsg(object sender, EventArgs e)
        {
            InfoEventArgs d = e as InfoEventArgs;
            infoMsgs.Add(d.msg);
            onStatusUpdate.Invoke(this, new HeadSetEventArgs(d.msg, HeadSetEventType.INFO));
        } // infoMsg
        public bool waitingToConnect = false;
        public bool failedWhileConnecting = false;
        /// <summary>
        /// The sampler session is started before connecting so samples from the new connection land
        /// in it.
        /// </summary>
        public async Task startupAsync()
        {
            string tryPort = null;
            lastSampler.newSession();
            XConfig.theConfig.addInitValue("portUsed", "COM3");
            tryPort = XConfig.theConfig["portUsed"];
            if (deviceType == DeviceType.HARDWARE)
            {
                // Set for the duration of the scan so deviceFail latches failures instead of
                // reporting them.
                waitingToConnect = true;
                Task t = Task.Run(() =>
                {
                    connector.ConnectScan(tryPort);
                });
                connector.connectScanTaskId = t.Id;
                await t;
            }
            else
            {   // ConnectorEmulator - not async, just initializes, but doesn't begin emulation
                // Always passes "COM3" here; the configured port is only used on hardware.
                connectorE.ConnectScan("COM3");
            }
            waitingToConnect = false;
            // Reports a latched failure once and clears the flag so the next startup begins clean.
            if (failedWhileConnecting)
            {
                HeadSetEventArgs e = new HeadSetEventArgs(
                    "failed while connecting", HeadSetEventType.HEADSET_FAILED);
                failedWhileConnecting = false;
                onStatusUpdate.Invoke(this, e);
            }  
        }   // startupAsync

    } // Headset
}
