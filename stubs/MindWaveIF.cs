// Stand-in for the headset's serial driver (MindWave, ThinkGear protocol). The port names a file
// or device path on this machine that carries the headset's byte stream; the Device reads it on
// its own thread and hands on each packet (0xAA 0xAA, length, payload, checksum). TGParser decodes
// the packets' rows for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace MindWaveIF
{
    public class InfoEventArgs : EventArgs
    {
        public string msg;
    }

    public class DeviceEventArgs : EventArgs
    {
        public Device Device;
        public bool normalDisconnect;
        public string msg;
    }

    public class DataEventArgs : EventArgs
    {
        public byte[] DataRowArray;
    }

    public class Device
    {
        public string PortName;
        public event EventHandler DataReceived;
        internal Stream stream;
        internal volatile bool reading = true;

        /// <summary>
        /// Reads packets until the end of the stream, then calls done.
        /// </summary>
        internal void read(Action<Device> done)
        {
            try
            {
                int b, last = -1;
                while (reading && (b = stream.ReadByte()) >= 0)
                {
                    if (last == 0xAA && b == 0xAA)
                    {
                        int length = stream.ReadByte();
                        if (length < 0)
                            break;
                        if (length > 169)
                        {   // not a packet: look for the next sync
                            last = -1;
                            continue;
                        }
                        byte[] packet = new byte[length + 4];
                        packet[0] = packet[1] = 0xAA;
                        packet[2] = (byte)length;
                        int got = 3;
                        while (got < packet.Length && (b = stream.Read(packet, got, packet.Length - got)) > 0)
                            got += b;
                        if (got < packet.Length)
                            break;
                        DataReceived?.Invoke(this, new DataEventArgs { DataRowArray = packet });
                        b = -1;
                    }
                    last = b;
                }
            }
            catch (Exception)
            {   // the port was closed by Disconnect
            }
            if (reading)
                done(this);
        }
    }

    public class MWreader : IDisposable
    {
        public int connectScanTaskId;
        public event EventHandler DeviceConnected;
        public event EventHandler DeviceConnectFail;
        public event EventHandler DeviceValidating;
        public event EventHandler DeviceDisconnected;
        public event EventHandler InfoMsg;
        Device device;

        public void ConnectScan(string port)
        {
            DeviceValidating?.Invoke(this, new InfoEventArgs { msg = "validating " + port });
            Stream stream;
            try
            {
                stream = new FileStream(port, FileMode.Open, FileAccess.Read);
            }
            catch (Exception e)
            {
                DeviceConnectFail?.Invoke(this, new DeviceEventArgs { msg = "cannot open " + port + ": " + e.Message });
                return;
            }
            device = new Device { PortName = port, stream = stream };
            InfoMsg?.Invoke(this, new InfoEventArgs { msg = "reading " + port });
            DeviceConnected?.Invoke(this, new DeviceEventArgs { Device = device });
            Device reading = device;
            new Thread(() => reading.read(ended)) { IsBackground = true }.Start();
        }

        void ended(Device ended)
        {
            DeviceDisconnected?.Invoke(this, new DeviceEventArgs
            {
                Device = ended, normalDisconnect = true, msg = "end of " + ended.PortName
            });
        }

        public void Disconnect()
        {
            if (device == null)
                return;
            device.reading = false;
            device.stream.Dispose();
            device = null;
        }

        public void Dispose()
        {
            Disconnect();
        }
    }

    /// <summary>
    /// Decodes ThinkGear packets: one dictionary of readings for each packet whose checksum holds.
    /// </summary>
    public class TGParser
    {
        public Dictionary<string, double>[] ParsedData = new Dictionary<string, double>[0];

        static readonly string[] bands = { "EegPowerDelta", "EegPowerTheta", "EegPowerAlpha1",
            "EegPowerAlpha2", "EegPowerBeta1", "EegPowerBeta2", "EegPowerGamma1", "EegPowerGamma2" };

        public void Read(byte[] data)
        {
            var parsed = new List<Dictionary<string, double>>();
            for (int i = 0; i + 3 < data.Length; i++)
            {
                if (data[i] != 0xAA || data[i + 1] != 0xAA)
                    continue;
                int length = data[i + 2];
                int start = i + 3;
                if (start + length >= data.Length)
                    break;
                int sum = 0;
                for (int j = start; j < start + length; j++)
                    sum += data[j];
                if ((~sum & 0xFF) == data[start + length])
                    parsed.Add(rows(data, start, start + length));
                i = start + length;
            }
            ParsedData = parsed.ToArray();
        }

        static Dictionary<string, double> rows(byte[] data, int pos, int end)
        {
            var values = new Dictionary<string, double>();
            while (pos < end)
            {
                int code = data[pos++];
                int length = code >= 0x80 ? data[pos++] : 1;
                // This stub keeps only these codes. It drops raw-wave rows (code 0x80), which the
                // ThinkGear protocol defines, and has no extended-code handling: a 0x55 byte,
                // which ThinkGear uses as an extended-code prefix, is read here as a one-byte row.
                if (code == 0x02)
                    values["PoorSignal"] = data[pos];
                else if (code == 0x04)
                    values["Attention"] = data[pos];
                else if (code == 0x05)
                    values["Meditation"] = data[pos];
                else if (code == 0x16)
                    values["BlinkStrength"] = data[pos];
                else if (code == 0x83)
                    for (int b = 0; b < bands.Length && 3 * b + 2 < length; b++)
                        values[bands[b]] = (data[pos + 3 * b] << 16) | (data[pos + 3 * b + 1] << 8) | data[pos + 3 * b + 2];
                pos += length;
            }
            return values;
        }
    }
}
