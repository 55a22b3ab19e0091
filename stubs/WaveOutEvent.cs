// Stand-in for the sound card: NAudio's WaveOutEvent (NAudio.WinMM) plays through Windows'
// winmm.dll, which cannot load here. Like a sound card, while playing it pulls the provider's
// samples at the real rate on its own thread; it multiplies them by Volume and writes them to
// waveoutN.wav in the current folder (N counts the devices opened in this process, from 1).
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NAudio.Wave
{
    public class WaveOutEvent : IDisposable
    {
        static int opened;
        ISampleProvider source;
        WaveFileWriter writer;
        Thread thread;
        volatile bool playing;

        public float Volume { get; set; } = 1;

        public void Init(IWaveProvider provider)
        {
            source = provider.ToSampleProvider();
            string fileName = Path.Combine(Directory.GetCurrentDirectory(),
                "waveout" + Interlocked.Increment(ref opened) + ".wav");
            writer = new WaveFileWriter(fileName, source.WaveFormat);
        }

        public void Play()
        {
            if (playing)
                return;
            playing = true;
            thread = new Thread(play) { IsBackground = true };
            thread.Start();
        }

        void play()
        {
            WaveFormat format = source.WaveFormat;
            float[] buffer = new float[format.SampleRate / 50 * format.Channels];  // 20 ms
            Stopwatch clock = Stopwatch.StartNew();
            long written = 0;
            while (playing)
            {
                int read = source.Read(buffer, 0, buffer.Length);
                if (read == 0)
                    break;
                float volume = Volume;
                for (int i = 0; i < read; i++)
                    buffer[i] *= volume;
                lock (this)
                {
                    writer.WriteSamples(buffer, 0, read);
                    writer.Flush();
                }
                written += read / format.Channels;
                long ahead = written * 1000 / format.SampleRate - clock.ElapsedMilliseconds;
                if (ahead > 0)
                    Thread.Sleep((int)ahead);
            }
            playing = false;
        }

        public void Stop()
        {
            playing = false;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        public void Dispose()
        {
            Stop();
            lock (this)
            {
                if (writer != null)
                    writer.Dispose();
                writer = null;
            }
        }
    }
}
