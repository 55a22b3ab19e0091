/*
 * Stands in for a headset connection. ConnectScan builds a DeviceEmulator, hands it out through
 * onDeviceConnected, and starts a one-shot timer. Each time the timer elapses, the connector calls
 * DeviceEmulator.tick, which turns one made-up reading or one CSV row into onDataReceivedEmulate.
 * When the data runs out, tick raises onDisconnectEmulate and the timer is no longer restarted.
 * Dispose and tick share locks, so stopping the timer and closing the reader cannot interleave
 * with a read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Timers;

namespace EEGlibrary
{
    public class DeviceEmmulatorEventArgs : EventArgs
    {
        /// <summary>
        /// Subscribers use this to hook the device's onDataReceivedEmulate and onDisconnectEmulate
        /// events.
        /// </summary>
        public DeviceEmulator device;
    }

    public class DataDictEventArgs : EventArgs
    {
        /// <summary>
        /// The emulator always sends a list holding exactly one reading.
        /// </summary>
        public List<Dictionary<string, double>> dicts;
    }

    /// <summary>
    /// An emulated headset: made-up readings (EMULATE), the rows of a CSV log (REPLAY_LOG), or
    /// the rows a CSVlogger serves on the named pipe pipeName (PIPE). Each reading stands for one
    /// second of the headset's time.
    /// </summary>
    public class DeviceEmulator
    {
        /// <summary>
        /// This is static, so it is shared by every connector; the client connects to this pipe
        /// name on the local machine, ".".
        /// </summary>
        public static string pipeName = "EEGpipe";
        public event EventHandler onDataReceivedEmulate;
        public event EventHandler onDisconnectEmulate;

        DeviceType deviceType;
        /// <summary>
        /// This is the number of emulated readings before the device ends; 0 or less means it never
        /// ends. It is ignored when replaying.
        /// </summary>
        int autoDisconnect;
        /// <summary>
        /// This is null for EMULATE; in PIPE mode the connector sets it on the first tick.
        /// </summary>
        internal TextReader reader;
        bool closed;
        /// <summary>
        /// This is null until the first line of the log has been read as the header.
        /// </summary>
        string[] columns;
        /// <summary>
        /// Counts the emulated readings and supplies their TimeSecs.
        /// </summary>
        int seconds = 0;
        Random random = new Random();

        // the eight band powers head Sample.variables
        static readonly List<string> bands = Sample.variables.GetRange(0, 8);

        internal DeviceEmulator(DeviceType deviceType, int autoDisconnect, TextReader reader)
        {
            this.deviceType = deviceType;
            this.autoDisconnect = autoDisconnect;
            this.reader = reader;
        }

        /// <summary>
        /// Hands on the next reading; false, after onDisconnectEmulate, when there is none.
        /// </summary>
        internal bool tick()
        {
            Dictionary<string, double> reading;
            // The lock keeps reads and close apart, so the reader is never disposed in the middle
            // of a ReadLine. Events are raised after the lock is released.
            lock (this)
            {
                // Once closed, the device returns false without raising onDisconnectEmulate, so a
                // disposed connector reports no disconnect.
                if (closed)
                    return false;
                // REPLAY_LOG and PIPE both read CSV rows; only EMULATE makes up values.
                reading = deviceType == DeviceType.EMULATE ? emulate() : readRow();
            }
            if (reading == null)
            {
                onDisconnectEmulate?.Invoke(this, null);
                return false;
            }
            onDataReceivedEmulate?.Invoke(this, new DataDictEventArgs { dicts = new List<Dictionary<string, double>> { reading } });
            return true;
        }

        internal void close()
        {
            lock (this)
            {
                // The flag is set before the reader is disposed, so a later tick sees closed
                // rather than touching a disposed reader.
                closed = true;
                if (reader != null)
                    reader.Dispose();
            }
        }

        Dictionary<string, double> emulate()
        {
            // For example, with autoDisconnect set to 3, readings with TimeSecs 1, 2 and 3 are
            // returned, and the fourth call returns null.
            if (autoDisconnect > 0 && seconds >= autoDisconnect)
                return null;
            var reading = new Dictionary<string, double> { { "PoorSignal", 0 }, { "TimeSecs", ++seconds } };
            // The upper bound of Random.Next is exclusive, so band powers lie in 1000..99999, and
            // Attention and Meditation lie in 1..100.
            foreach (string band in bands)
                reading["EegPower" + band] = random.Next(1000, 100000);
            reading["Attention"] = random.Next(1, 101);
            reading["Meditation"] = random.Next(1, 101);
            return reading;
        }

        /// <summary>
        /// One row of a log as CSVlogger writes it, under the keys that Sample.getValues reads.
        /// </summary>
        Dictionary<string, double> readRow()
        {
            string line = reader.ReadLine();
            // Only the first line is taken as the header, and the column names are kept for the
            // rest of the stream. An empty stream leaves columns null and returns null at once.
            if (line != null && columns == null)
            {   // the header: "obs, time, Delta, ..., class"
                columns = line.Split(',').Select(c => c.Trim()).ToArray();
                line = reader.ReadLine();
            }
            if (line == null)
                return null;
            // Every row gets PoorSignal 0, as emulated readings do.
            var reading = new Dictionary<string, double> { { "PoorSignal", 0 } };
            string[] fields = line.Split(',');
            // Extra fields past the header are ignored; a short row simply leaves those keys out.
            for (int i = 0; i < fields.Length && i < columns.Length; i++)
            {
                double value;
                // The invariant culture makes "1.5" parse the same in any locale. A field that
                // does not parse leaves its key absent rather than 0.
                if (!double.TryParse(fields[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    continue;   // NA
                // "time" becomes TimeSecs and a band column such as "Delta" becomes
                // "EegPowerDelta". Columns such as obs and class are dropped.
                if (columns[i] == "time")
                    reading["TimeSecs"] = value;
                else if (bands.Contains(columns[i]))
                    reading["EegPower" + columns[i]] = value;
                else if (columns[i] == "Attention" || columns[i] == "Meditation")
                    reading[columns[i]] = value;
            }
            return reading;
        }
    }

    /// <summary>
    /// Connects the emulated device of a DeviceType; its readings come on a timer, replaySpeed a
    /// second.
    /// </summary>
    public class ConnectorEmulator : IDisposable
    {
        public event EventHandler onDeviceConnected;
        /// <summary>
        /// This is raised only when the pipe cannot be reached. The end of the data is reported
        /// through the device's own onDisconnectEmulate.
        /// </summary>
        public event EventHandler onDeviceDisconnected;

        DeviceType deviceType;
        Headset headset;
        /// <summary>
        /// The log is opened in the constructor, so a missing file throws there. The device takes
        /// it over at ConnectScan.
        /// </summary>
        TextReader replay;
        int replaySpeed;
        DeviceEmulator device;
        Timer timer;

        public ConnectorEmulator(DeviceType deviceType, Headset headset, string replayFile, int replaySpeed)
        {
            this.deviceType = deviceType;
            this.headset = headset;
            this.replaySpeed = replaySpeed;
            if (deviceType == DeviceType.REPLAY_LOG)
                replay = new StreamReader(replayFile);
        }

        /// <summary>
        /// Does not block: makes the device, reports it connected and starts the timer.
        /// </summary>
        public void ConnectScan(string port)
        {
            device = new DeviceEmulator(deviceType, headset.autoDisconnect, replay);
            onDeviceConnected?.Invoke(this, new DeviceEmmulatorEventArgs { device = device });
            // The interval is 1000 / replaySpeed milliseconds, so replaySpeed 4 gives 250 ms.
            // System.Timers.Timer rejects an infinite or non-positive interval, so replaySpeed
            // must be positive. Because AutoReset is false, the next tick is started only after
            // this one finishes, so slow reads never overlap.
            timer = new Timer(1000.0 / replaySpeed) { AutoReset = false };
            // Elapsed runs on a thread-pool thread, so the device's event handlers run there too.
            timer.Elapsed += tick;
            timer.Start();
        }

        void tick(object sender, ElapsedEventArgs e)
        {
            // In PIPE mode the first tick connects to the pipe. It waits up to 5000 ms, and a
            // timeout or failure ends the run without restarting the timer.
            if (deviceType == DeviceType.PIPE && device.reader == null)
            {
                var pipe = new NamedPipeClientStream(".", DeviceEmulator.pipeName, PipeDirection.In);
                try
                {
                    pipe.Connect(5000);
                }
                catch (Exception)
                {
                    pipe.Dispose();
                    onDeviceDisconnected?.Invoke(this, null);
                    return;
                }
                // The StreamReader owns the pipe, so device.close releases both.
                device.reader = new StreamReader(pipe);
            }
            bool more = device.tick();
            // Dispose sets timer to null under the same lock, so a tick still in flight cannot
            // restart a disposed timer.
            lock (this)
                if (more && timer != null)
                    timer.Start();
        }

        public void Dispose()
        {
            lock (this)
            {
                if (timer != null)
                    timer.Dispose();
                timer = null;
            }
            // Once a device exists it holds the replay reader, so the reader is closed once,
            // through close.
            if (device != null)
                device.close();
            else if (replay != null)
                replay.Dispose();
        }
    }
}
