/*
 * Runs Headset for each DeviceType that can be fed without a device: the emulator, replay of a CSV
 * log, a pipe written by a CSV logger on another task, and hardware read from a file named as the
 * port in the config. Each test gathers status events until DISCONNECTED or HEADSET_FAILED, then
 * checks the GOOD_SAMPLE events against the rows written. Each instance makes its own temporary
 * folder with a config.xml in it. The assembly's tests don't run in parallel, because
 * XConfig.theConfig is shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EEGlibrary;
using RDparser;
using XMLconfigLib;
using Xunit;

namespace Tests
{
    public class HeadsetTests
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public HeadsetTests()
        {
            Directory.CreateDirectory(folder);
            new XConfig(Path.Combine(folder, "config.xml"), null);
        }

        static Evaluator evaluator(string formula)
        {
            var evaluator = new Evaluator();
            RDError error;
            Assert.True(evaluator.parse(formula, out error));
            return evaluator;
        }

        /// <summary>Starts a headset as a program does and gathers its events until it ends.</summary>
        static List<HeadSetEventArgs> run(DeviceType type, string replayFile = "", int autoDisconnect = 0, string retryPort = null)
        {
            var events = new List<HeadSetEventArgs>();
            var ended = new ManualResetEventSlim();
            // The derived value comes from a1/(a1+b1) on the normalised data, which assertRows
            // checks.
            var headset = new Headset(type, null, autoDisconnect, evaluator("a1/(a1+b1)"), Sample.derivedIndx, replayFile, 100);
            headset.onStatusUpdate += (sender, e) =>
            {
                // Events may arrive off the test thread, so the list is locked while adding.
                lock (events)
                    events.Add(e);
                // Either event ends a scan; run waits up to 20 seconds for one.
                if (e.eventType == HeadSetEventType.DISCONNECTED || e.eventType == HeadSetEventType.HEADSET_FAILED)
                    ended.Set();
            };
            headset.startupAsync().Wait();
            Assert.True(ended.Wait(20000));
            if (retryPort != null)
            {   // the same headset scans again, on another port
                // The handle is reset so that the second scan must raise its own ending event.
                ended.Reset();
                XConfig.theConfig["portUsed"] = retryPort;
                headset.startupAsync().Wait();
                Assert.True(ended.Wait(20000));
            }
            // The list returned holds the events of every scan together.
            headset.Dispose();
            return events;
        }

        static List<HeadSetEventArgs> samples(List<HeadSetEventArgs> events)
        {
            return events.Where(e => e.eventType == HeadSetEventType.GOOD_SAMPLE).ToList();
        }

        /// <summary>
        /// Column 0 is time in ms, and the two NaN columns at the end are filled by the headset;
        /// the third row has no attention, so a missing value must pass through.
        /// </summary>
        static readonly double[][] rows = {
            //          time ms  Delta  Theta  Alpha1 Alpha2 Beta1  Beta2  Gamma1 Gamma2 Att  Med
            new double[] { 1000, 40000, 30000, 20000, 10000, 5000,  4000,  3000,  2000,  50,  60,  double.NaN, double.NaN },
            new double[] { 2000, 41000, 31000, 21000, 11000, 6000,  5000,  4000,  3000,  55,  65,  double.NaN, double.NaN },
            new double[] { 3000, 42000, 32000, 22000, 12000, 7000,  6000,  5000,  4000,  double.NaN, 70, double.NaN, double.NaN },
        };

        static void assertRows(List<HeadSetEventArgs> events)
        {
            var got = samples(events);
            Assert.Equal(rows.Length, got.Count);
            Assert.Equal(new double[] { 1000, 2000, 3000 }, got.Select(e => e.data[0]));
            for (int r = 0; r < rows.Length; r++)
            {
                for (int i = 1; i < 11; i++)
                    Assert.Equal(rows[r][i], got[r].data[i]);
                // Total power is the sum of the eight bands; for the first row
                // 40000+30000+20000+10000+5000+4000+3000+2000 = 114000.
                Assert.Equal(rows[r].Skip(1).Take(8).Sum(), got[r].data[Sample.totPwrIndx + 1]);
                // normData indices 3 and 5 are a1 and b1, so this is run's formula evaluated on
                // the normalised bands.
                Assert.Equal(got[r].normData[3] / (got[r].normData[3] + got[r].normData[5]), got[r].normedY, 9);
            }
            Assert.Equal(HeadSetEventType.DISCONNECTED, events.Last().eventType);
        }

        static void log(Logger logger)
        {
            // The using ends the log, so the file holds every row before it is read.
            using (logger)
                foreach (double[] row in rows)
                    logger.logSample(row, "X");
        }

        [Fact]
        public void EmulateGivesNormalizedSamplesThenDisconnects()
        {
            // autoDisconnect 5 ends the emulated stream after five samples.
            var events = run(DeviceType.EMULATE, autoDisconnect: 5);
            Assert.Equal(HeadSetEventType.CONNECTION_OK, events.First().eventType);
            var got = samples(events);
            Assert.Equal(5, got.Count);
            foreach (var e in got)
            {
                // The eight normalised bands form a unit vector: their squares sum to 1.
                Assert.Equal(1, e.normData.Skip(1).Take(8).Sum(x => x * x), 9);
                Assert.InRange(e.normData[9], 0.01, 1);
            }
            Assert.Equal(new double[] { 1000, 2000, 3000, 4000, 5000 }, got.Select(e => e.data[0]));
            Assert.Equal(HeadSetEventType.DISCONNECTED, events.Last().eventType);
        }

        [Fact]
        public void ReplayGivesBackTheRowsOfACsvLog()
        {
            var logger = new CSVlogger(Path.Combine(folder, "run.csv"), "replay");
            log(logger);
            assertRows(run(DeviceType.REPLAY_LOG, logger.fileName));
            // A missing replay file fails in the constructor, before any scan.
            Assert.Throws<ApplicationException>(() =>
                new Headset(DeviceType.REPLAY_LOG, null, 0, new Evaluator(), -1, Path.Combine(folder, "none.csv")));
        }

        [Fact]
        public void PipeIsFedByACsvLoggerInAnotherThread()
        {
            // The logger's file is named after the pipe plus .csv; it runs on another task while
            // the headset reads the PIPE device.
            Task server = Task.Run(() => log(new CSVlogger(DeviceEmulator.pipeName + ".csv", "pipe")));
            assertRows(run(DeviceType.PIPE));
            Assert.True(server.Wait(5000));
        }

        /// <summary>
        /// Frames a payload as two 0xAA bytes, its length, the payload, and a checksum that inverts
        /// the low byte of the payload sum; for 0x16 0x40 the sum is 0x56, so the checksum is 0xA9.
        /// </summary>
        static byte[] packet(params byte[] payload)
        {
            int sum = payload.Sum(b => (int)b);
            return new byte[] { 0xAA, 0xAA, (byte)payload.Length }.Concat(payload).Concat(new[] { (byte)~sum }).ToArray();
        }

        [Fact]
        public void HardwareReadsPacketsFromThePortInTheConfig()
        {
            // Two leading bytes that are not framed as a packet come before the first packet.
            var bytes = new List<byte> { 0x00, 0x17 };
            foreach (double[] row in rows)
            {
                var payload = new List<byte> { 0x02, 0x00, 0x16, 0x30 };
                // Attention is written only when the row has one, so the third row's NaN stays
                // missing.
                if (!double.IsNaN(row[9]))
                    payload.AddRange(new byte[] { 0x04, (byte)row[9] });
                // The 24 after 0x83 is the eight bands at three bytes each, written big-endian
                // below.
                payload.AddRange(new byte[] { 0x05, (byte)row[10], 0x83, 24 });
                for (int b = 1; b <= 8; b++)
                    payload.AddRange(new[] { (byte)((int)row[b] >> 16), (byte)((int)row[b] >> 8), (byte)row[b] });
                bytes.AddRange(packet(payload.ToArray()));
                bytes.AddRange(packet(0x16, 0x40));     // a blink, in a packet of its own: no sample
            }
            // A packet whose checksum is off by one, placed after the leading bytes; its 99 must
            // not reach any sample.
            byte[] broken = packet(0x04, 99);
            broken[broken.Length - 1]++;
            bytes.InsertRange(2, broken);
            // The port named in the config is a file that holds these bytes.
            string port = Path.Combine(folder, "headset.bin");
            File.WriteAllBytes(port, bytes.ToArray());
            XConfig.theConfig["portUsed"] = port;

            var events = run(DeviceType.HARDWARE);
            // For hardware, the first event is VALIDATING.
            Assert.Equal(HeadSetEventType.VALIDATING, events[0].eventType);
            var got = samples(events);
            Assert.Equal(rows.Length, got.Count);
            for (int r = 0; r < rows.Length; r++)
                for (int i = 1; i < 11; i++)
                    Assert.Equal(rows[r][i], got[r].data[i]);
            Assert.Equal(HeadSetEventType.DISCONNECTED, events.Last().eventType);
            // A fresh read of the config file shows that portUsed was stored there.
            Assert.Equal(port, new XConfig(XConfig.theConfig.fileName, null)["portUsed"]);

            // A port in a folder that doesn't exist makes the first scan fail; run then retries
            // with the good port.
            XConfig.theConfig["portUsed"] = Path.Combine(folder, "none", "port");
            events = run(DeviceType.HARDWARE, retryPort: port);
            var failed = events.Single(e => e.eventType == HeadSetEventType.HEADSET_FAILED);
            Assert.Equal("failed while connecting", failed.msg);
            // the failed scan is reported once: the scan after it reads the packets
            Assert.Equal(rows.Length, samples(events).Count);
            Assert.Equal(HeadSetEventType.DISCONNECTED, events.Last().eventType);
        }
    }
}
