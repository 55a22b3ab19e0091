/*
 * Plays generated tones and looped WAV files through NAudio. Tone and SignalMaker are
 * SignalGenerator subclasses, and each is played through a WaveOutEvent fed by ToWaveProvider.
 * LoopStream wraps a WAV reader so that reads wrap back to the start. Audio owns one output
 * device, starts it as soon as it is built, and maps enum levels onto the static volume and
 * frequency bounds. Those bounds are shared by every Audio object.
 */
using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NAudioLib
{
    /// <summary>
    /// Audio.setVolume uses these values as numbers divided by HIGH, so the order matters: OFF is
    /// 0, LOW2 is 0.5 and HIGH is 1 of the range.
    /// </summary>
    public enum AudioVolume { OFF, LOW2, HIGH };
    /// <summary>
    /// Audio.setFrequency maps these the same way: with the default bounds, LOW gives 200 Hz, MID
    /// gives 600 Hz and HIGH gives 1000 Hz.
    /// </summary>
    public enum AudioFrequency { LOW, MID, HIGH };

    /// <summary>
    /// A mono sine tone with its own output device; Amplitude and Frequency act on the next samples.
    /// </summary>
    public class Tone : SignalGenerator
    {
        /// <summary>
        /// The device is initialised in the constructor but never started here, so a caller must
        /// call WaveOut.Play().
        /// </summary>
        public WaveOutEvent WaveOut;

        public Tone(int sampleRate) : base(sampleRate, 1)
        {
            Type = SignalGeneratorType.Sin;
            WaveOut = new WaveOutEvent();
            WaveOut.Init(this.ToWaveProvider());
            // The tone starts silent and stays silent until turnOnVoume raises the device volume.
            WaveOut.Volume = 0;
        }

        /// <summary>
        /// This is an alias for the generator's Gain, which scales each sample as it is read, so a
        /// change is heard from the next buffer on.
        /// </summary>
        public double Amplitude
        {
            get { return Gain; }
            set { Gain = value; }
        }

        public void turnOnVoume()
        {
            WaveOut.Volume = 1;
        }
    }

    /// <summary>
    /// A signal generator whose waveform can be changed after construction.
    /// </summary>
    public class SignalMaker : SignalGenerator
    {
        /// <summary>
        /// Unlike Tone, the sample rate is fixed at 44100 Hz, mono.
        /// </summary>
        public SignalMaker(SignalGeneratorType type, double frequency, float gain) : base(44100, 1)
        {
            Type = type;
            Frequency = frequency;
            Gain = gain;
        }

        public SignalGeneratorType type
        {
            get { return Type; }
            set { Type = value; }
        }
    }

    /// <summary>
    /// A WAV file that starts again at its end, so it never runs out.
    /// </summary>
    public class LoopStream : WaveStream
    {
        WaveStream source;

        public LoopStream(string fileName)
        {
            source = new WaveFileReader(fileName);
        }

        public override WaveFormat WaveFormat { get { return source.WaveFormat; } }
        public override long Length { get { return source.Length; } }
        public override long Position
        {
            get { return source.Position; }
            set { source.Position = value; }
        }

        /// <summary>
        /// Keeps reading until count bytes are filled and rewinds whenever the source hits its end.
        /// For example, with count 4000 and 1000 bytes left, it reads 1000, then gets 0 and
        /// rewinds, then reads 3000, returning 4000.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = source.Read(buffer, offset + total, count - total);
                if (read == 0)
                {
                    // An empty file would otherwise rewind and read 0 forever; breaking returns a
                    // short count, which the player takes as the end.
                    if (source.Length == 0)
                        break;
                    source.Position = 0;
                }
                // On the pass that rewinds, read is 0, so the total is unchanged.
                total += read;
            }
            return total;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                source.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Plays a looped file or a signal on its own output device from the moment it is made.
    /// </summary>
    public class Audio : IDisposable
    {
        /// <summary>
        /// These are static, so changing a bound changes the mapping of every Audio object for
        /// later calls.
        /// </summary>
        public static int lowFrequency = 200;   // Hz
        public static int highFrequency = 1000;
        public static double lowVolume = 0.1;   // 0..1
        public static double highVolume = 1.0;

        WaveOutEvent device;
        /// <summary>
        /// Holds the LoopStream to close on Dispose; it is null for a signal, which holds no file.
        /// </summary>
        IDisposable source;
        /// <summary>
        /// Kept only so setFrequency can reach the generator; it is null for a looped file.
        /// </summary>
        SignalMaker signal;

        public Audio(LoopStream stream) : this(stream, stream, null) { }

        public Audio(SignalMaker signal) : this(signal.ToWaveProvider(), null, signal) { }

        /// <summary>
        /// Playback starts here, at whatever volume the new device has.
        /// </summary>
        Audio(IWaveProvider provider, IDisposable source, SignalMaker signal)
        {
            this.source = source;
            this.signal = signal;
            device = new WaveOutEvent();
            device.Init(provider);
            device.Play();
        }

        /// <summary>
        /// Linear map of percent onto lowVolume..highVolume, with no clamping. With the defaults,
        /// 0.5 gives 0.1 + 0.5 * 0.9 = 0.55.
        /// </summary>
        public static float getVolume(double percent)
        {
            return (float)(lowVolume + percent * (highVolume - lowVolume));
        }

        /// <summary>
        /// With the defaults, 0.5 gives 200 + 0.5 * 800 = 600 Hz, rounded to the nearest integer.
        /// </summary>
        public static int getFrequency(double percent)
        {
            return (int)Math.Round(lowFrequency + percent * (highFrequency - lowFrequency));
        }

        public void setVolume(double volume)
        {
            device.Volume = (float)volume;
        }

        /// <summary>
        /// OFF, LOW2 and HIGH rise from lowVolume to highVolume; a level above HIGH is silence.
        /// </summary>
        public void setVolume(AudioVolume volume)
        {
            // Worked example: LOW2 is 1, so 1 / 2 = 0.5, which gives 0.55; OFF is 0, which gives
            // lowVolume, 0.1.
            if (volume > AudioVolume.HIGH)
                setVolume(0.0);
            else
                setVolume(getVolume((int)volume / (double)AudioVolume.HIGH));
        }

        /// <summary>
        /// Has no effect for a looped file, because there is no generator to retune.
        /// </summary>
        public void setFrequency(int frequency)
        {
            if (signal != null)
                signal.Frequency = frequency;
        }

        public void setFrequency(AudioFrequency frequency)
        {
            setFrequency(getFrequency((int)frequency / (double)AudioFrequency.HIGH));
        }

        /// <summary>
        /// Stops playback but keeps the device open; only Dispose releases it.
        /// </summary>
        public void stopAudio()
        {
            device.Stop();
        }

        public void Dispose()
        {
            // The device is disposed first so that playback stops reading before the WAV reader
            // beneath it is closed.
            device.Dispose();
            if (source != null)
                source.Dispose();
        }
    }
}
