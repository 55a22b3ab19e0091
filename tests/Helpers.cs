/*
 * Helpers shared by the tests. pump runs the Windows Forms message loop for a set time or until a
 * condition holds, and newWave finds the WAV file that a sound device writes in the current
 * folder. readWave reads that file back as float samples, and amplitude measures one frequency in
 * them. Tests call newWave to create the device, pump to let it play, then readWave and amplitude
 * to check what was played.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;

namespace Tests
{
    static class Helpers
    {
        /// <summary>Runs the form's message loop until the condition holds or the time is up.</summary>
        public static bool pump(int ms, Func<bool> until = null)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < ms)
            {
                // DoEvents lets queued UI work, such as label updates sent from the play thread,
                // run on this thread.
                Application.DoEvents();
                if (until != null && until())
                    return true;
                Thread.Sleep(5);
            }
            // With no condition, waiting the full time counts as success; with one, running out of
            // time gives false.
            return until == null;
        }

        /// <summary>The WAV file of the one sound device that open makes.</summary>
        public static string newWave(Action open)
        {
            // Old files are removed so that Single finds only the one the action made; it throws
            // if none or several appear.
            foreach (string f in Directory.GetFiles(Directory.GetCurrentDirectory(), "waveout*.wav"))
                File.Delete(f);
            open();
            return Directory.GetFiles(Directory.GetCurrentDirectory(), "waveout*.wav").Single();
        }

        public static float[] readWave(string fileName)
        {
            // Shared read-write access lets the file be read while its writer still holds it open.
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new WaveFileReader(stream))
            {
                var samples = new List<float>();
                ISampleProvider provider = reader.ToSampleProvider();
                float[] buffer = new float[4096];
                int read;
                while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
                    samples.AddRange(buffer.Take(read));
                return samples.ToArray();
            }
        }

        /// <summary>Amplitude of one frequency in the samples (Goertzel).</summary>
        public static double amplitude(float[] samples, double freq, int rate = 44100)
        {
            // A Goertzel recurrence at w radians per sample; the final magnitude, scaled by 2/N,
            // gives the peak amplitude, so a 0.5 sine at freq gives about 0.5.
            double w = 2 * Math.PI * freq / rate, s1 = 0, s2 = 0;
            foreach (float x in samples)
            {
                double s0 = x + 2 * Math.Cos(w) * s1 - s2;
                s2 = s1;
                s1 = s0;
            }
            return 2 * Math.Sqrt(s1 * s1 + s2 * s2 - 2 * Math.Cos(w) * s1 * s2) / samples.Length;
        }
    }
}
