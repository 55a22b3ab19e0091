/*
 * Drives a Chorus on a shown form and checks it in three ways: which voice plays is read from the
 * label that turns pink, the label texts are compared with the strengths and settings given, and
 * the WAV file written by the Chorus's sound device is checked with the Goertzel helper. The
 * constructor builds a list, four labels and the Chorus, sets four frequencies and makes voices 2,
 * 0 and 1 active, so voice 3 is never active here. xUnit makes a fresh instance for each test, so
 * every test starts from this state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ChorusCntl;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudioLib;
using Xunit;
using static Tests.Helpers;

namespace Tests
{
    public class ChorusTests
    {
        Form form = new Form();
        Label[] labels = new Label[4];
        List<int> played = new List<int>();
        /// <summary>
        /// Voice 3's 450 Hz is never made active, so its tone must be absent from the recording.
        /// </summary>
        int[] freqs = { 600, 300, 900, 450 };
        Chorus chorus;
        /// <summary>
        /// Path of the one WAV file that newWave saw appear while the Chorus was built.
        /// </summary>
        string wave;

        public ChorusTests()
        {
            // the play loop runs off the UI thread: a label touched there without Invoke throws
            Control.CheckForIllegalCrossThreadCalls = true;
            var list = new ListBox();
            list.Items.AddRange(new object[] { "Delta", "Theta", "Alpha1", "Alpha2" });
            form.Controls.Add(list);
            for (int i = 0; i < labels.Length; i++)
            {
                labels[i] = new Label { Top = 100 + 25 * i };
                form.Controls.Add(labels[i]);
            }
            // The form is shown before the Chorus is made, so the labels already have handles; the
            // second test covers labels that do not.
            form.Show();
            // newWave requires exactly one new waveout file to appear while the constructor runs.
            wave = newWave(() => chorus = new Chorus(list, labels));
            chorus.setFrequencies(freqs);
            chorus.setActive(new List<int> { 2, 0, 1 });
        }

        /// <summary>Pumps, noting each voice as it turns pink, until the played voices end with these.</summary>
        bool plays(params int[] voices)
        {
            played.Clear();
            int pink = -1;
            return pump(8000, () =>
            {
                // Gives -1 when no label is pink. A change to a different label, or back to the
                // same label after a gap, counts as a new note, so repeats of one voice are
                // recorded.
                int now = Array.FindIndex(labels, l => l.BackColor == Color.Pink);
                if (now >= 0 && now != pink)
                    played.Add(now);
                pink = now;
                // Only the tail must match, so notes played before the call or a partial cycle
                // don't matter; it gives up after 8 seconds.
                return played.Count >= voices.Length &&
                    played.Skip(played.Count - voices.Length).SequenceEqual(voices);
            });
        }

        [Fact]
        public void MusicPlaysActiveVoicesInOrderAndStops()
        {
            chorus.turnOnMusic(true);
            chorus.setStrengths(new[] { 0.5, 0.8, 0.2, 0.4 });
            // Waits for the labels to take the new strengths before the order is checked; the
            // third field of each text is that voice's strength.
            Assert.True(pump(3000, () => labels[1].Text == "0.75, 300, 0.80"));
            // In the default order the active voices 2, 0 and 1 play by ascending index.
            Assert.True(plays(0, 1, 2));
            Assert.Equal("0.61, 300, 0.50", labels[0].Text);
            Assert.Equal("0.49, 300, 0.20", labels[2].Text);
            // Inactive voice 3 shows 0 in its middle field.
            Assert.Equal("0.57, 0, 0.40", labels[3].Text);

            chorus.noteOrder = "byFreq";
            chorus.noteDuration = "viaStrength";
            chorus.setStrengths(new[] { 0.5, 0.8, 0.2, 0.4 });
            // byFreq plays by ascending frequency: voice 1 at 300, voice 0 at 600, voice 2 at 900.
            Assert.True(plays(1, 0, 2));
            Assert.Equal("0.61, 600, 0.50", labels[0].Text);
            Assert.Equal("0.75, 900, 0.80", labels[1].Text);
            Assert.Equal("0.49, 300, 0.20", labels[2].Text);

            chorus.noteOrder = "byStrength";
            chorus.setStrengths(new[] { 0.5, 0.8, 0.2, 0.4 });
            // byStrength plays by ascending strength: 0.2 for voice 2, 0.5 for voice 0, 0.8 for
            // voice 1; inactive voice 3, at 0.4, never plays.
            Assert.True(plays(2, 0, 1));
            Assert.DoesNotContain(3, played);

            chorus.turnOnMusic(false);
            // After a pause to let playing end, the file must not grow over a further 300 ms,
            // showing that no more audio is written.
            pump(1200);
            long length = new FileInfo(wave).Length;
            pump(300);
            Assert.Equal(length, new FileInfo(wave).Length);

            float[] samples = readWave(wave);
            // The whole recording is tested: every active voice's tone is present and the inactive
            // voice's 450 Hz is not.
            foreach (int active in new[] { 0, 1, 2 })
                Assert.True(amplitude(samples, freqs[active]) > 0.05);
            Assert.True(amplitude(samples, freqs[3]) < 0.01);
        }

        [Fact]
        public void MusicStartsAgainOnceTheLabelsHaveHandles()
        {
            var hidden = new Form();
            var list = new ListBox();
            list.Items.AddRange(new object[] { "Delta", "Theta" });
            hidden.Controls.Add(list);
            // Replaces the field so that plays watches these two labels rather than the fixture's.
            labels = new[] { new Label(), new Label { Top = 25 } };
            hidden.Controls.AddRange(labels);
            var later = new Chorus(list, labels);
            later.setFrequencies(new[] { 600, 300 });
            later.setActive(new List<int> { 0, 1 });
            // Turned on while the form is hidden; the test only requires that turning on again
            // after Show makes both voices play.
            later.turnOnMusic(true);
            pump(500);
            hidden.Show();
            later.turnOnMusic(true);
            Assert.True(plays(0, 1));
            later.turnOnMusic(false);
            pump(1000);
        }

        [Fact]
        public void BalancingPlaysEveryVoiceAtHalfStrengthWithEq()
        {
            chorus.turnOnEQ(true);
            // With EQ on, every label shows strength 0.50 even though no strengths were set.
            Assert.True(pump(3000, () => labels[0].Text == "0.75, 300, 0.50"));
            Assert.True(plays(0, 1));
            // The clock starts as voice 1 turns pink, so the time until voice 2 turns pink is
            // about one note's length.
            var start = DateTime.Now;
            Assert.True(plays(2));
            Assert.InRange((DateTime.Now - start).TotalMilliseconds, 450, 1000);

            chorus.setEq(new[] { 1, 2, 3, 4 });
            // setEq changes the first field of each text, while the strength stays 0.50 and voice
            // 3 still shows 0 in the middle.
            Assert.True(pump(3000, () => labels[2].Text == "0.53, 300, 0.50"));
            Assert.Equal("0.27, 300, 0.50", labels[0].Text);
            Assert.Equal("0.75, 0, 0.50", labels[3].Text);

            chorus.turnOnEQ(false);
            pump(1500);
            // Once EQ is off and a settling pause has passed, no label may turn pink for a full
            // second.
            Assert.False(pump(1000, () => labels.Any(l => l.BackColor == Color.Pink)));
        }

        [Fact]
        public void AudioPlaysSignalAndLoopedFileAtVolume()
        {
            // getVolume maps 0 to 1 linearly onto lowVolume to highVolume, checked to six places;
            // getFrequency does the same onto the frequency range.
            Assert.Equal(Audio.lowVolume, Audio.getVolume(0), 6);
            Assert.Equal((Audio.lowVolume + Audio.highVolume) / 2, Audio.getVolume(0.5), 6);
            Assert.Equal(Audio.highVolume, Audio.getVolume(1), 6);
            Assert.Equal(Audio.lowFrequency, Audio.getFrequency(0));
            Assert.Equal((Audio.lowFrequency + Audio.highFrequency) / 2, Audio.getFrequency(0.5));
            Assert.Equal(Audio.highFrequency, Audio.getFrequency(1));

            Audio audio = null;
            // A 440 Hz sine of amplitude 0.5; the first half of the recording plays at HIGH, the
            // second after the setting beyond HIGH.
            string signalWave = newWave(() => audio = new Audio(new SignalMaker(SignalGeneratorType.Sin, 440, 0.5f)));
            audio.setVolume(AudioVolume.HIGH);
            pump(300);
            audio.setVolume(AudioVolume.HIGH + 1);
            pump(300);
            audio.stopAudio();
            audio.Dispose();
            float[] samples = readWave(signalWave);
            int half = samples.Length / 2;
            // 2000 samples are cut from each edge of the first half to leave out the start and the
            // switch; the measured amplitude must be near the 0.5 generated.
            Assert.InRange(amplitude(samples.Take(half - 2000).Skip(2000).ToArray(), 440), 0.45, 0.55);
            // No sample after the switch may be above zero.
            Assert.Equal(0, samples.Skip(half + 2000).Max());

            string file = Path.GetTempFileName();
            // 0.1 s of a constant 0.8 at 44100 Hz mono, which is 4410 samples.
            using (var writer = new WaveFileWriter(file, new WaveFormat(44100, 16, 1)))
                writer.WriteSamples(Enumerable.Repeat(0.8f, 4410).ToArray(), 0, 4410);
            string loopWave = newWave(() => audio = new Audio(new LoopStream(file)));
            audio.setVolume(0.5);
            pump(400);
            audio.Dispose();
            samples = readWave(loopWave);
            // 400 ms of playing covers more than three 4410-sample passes, so the file must loop.
            Assert.True(samples.Length > 3 * 4410);
            // At volume 0.5 the 0.8 level is expected near 0.4 across three loops, so there can be
            // no gap at the seams.
            Assert.InRange(samples.Skip(2000).Take(3 * 4410).Min(), 0.39, 0.41);
            File.Delete(file);
        }
    }
}
