/*
 * Feeds readings straight into the Sampler of an emulated Headset that is never started. It checks
 * derived values, baseline and performance statistics, bad samples, and the Grader's counts,
 * bounds and audio. Each instance makes a temporary config and a Headset whose evaluator computes
 * a1/(a1+b1), then takes its Sampler from Headset.lastSampler and starts a new session. feed adds
 * one reading a second after the last and returns the event raised; a test switches phase by
 * clearing inBaseline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EEGlibrary;
using NAudioLib;
using RDparser;
using XMLconfigLib;
using Xunit;
using static Tests.Helpers;

namespace Tests
{
    public class SamplerTests
    {
        Sampler sampler;
        List<HeadSetEventArgs> events = new List<HeadSetEventArgs>();
        int seconds = 0;

        public SamplerTests()
        {
            new XConfig(Path.GetTempFileName(), null);
            var evaluator = new Evaluator();
            RDError error;
            evaluator.parse("a1/(a1+b1)", out error);
            var headset = new Headset(DeviceType.EMULATE, null, 0, evaluator, Sample.derivedIndx);
            headset.onStatusUpdate += (sender, e) => events.Add(e);
            // Read right after the Headset is built, to reach the sampler that this headset made.
            sampler = Headset.lastSampler;
            sampler.newSession();
        }

        /// <summary>One reading as the headset hands it on, a second after the last.</summary>
        HeadSetEventArgs feed(double alpha1, double beta1 = 1000)
        {
            // Only delta, theta, alpha1 and beta1 carry power, so total power is 2000 plus alpha1
            // and beta1; TimeSecs rises by one with each call.
            var reading = new Dictionary<string, double> {
                { "PoorSignal", 0 }, { "TimeSecs", ++seconds }, { "EegPowerDelta", 1000 },
                { "EegPowerTheta", 1000 }, { "EegPowerAlpha1", alpha1 }, { "EegPowerBeta1", beta1 },
                { "Attention", 50 } };
            sampler.newSample(new Sample(reading.ToList(), sampler));
            return events.Last();
        }

        [Fact]
        public void SamplerDerivesAndSplitsBaselineFromPerformance()
        {
            // 30 baseline readings, with alpha1 running from 1000 to 1290.
            for (int i = 0; i < 30; i++)
                feed(1000 + 10 * i);
            sampler.inBaseline = false;
            HeadSetEventArgs e = null;
            for (int i = 0; i < 29; i++)
                e = feed(4000 + 10 * i);
            // Statistics indices have no time column, so 2 is alpha1 and 8 is attention. After 29
            // performance readings the alpha1 difference is not yet significant; the 30th makes it
            // so, while attention, always 50, never differs.
            Assert.False(sampler.diffSignificant(2));
            e = feed(4290);
            Assert.True(sampler.diffSignificant(2));
            Assert.False(sampler.diffSignificant(8));

            Assert.Equal(HeadSetEventType.GOOD_SAMPLE, e.eventType);
            // Total power is 1000 + 1000 + 4290 + 1000 = 7290, and each band becomes the square
            // root of its share, so a1/(a1+b1) is sqrt(4290/7290) / (sqrt(4290/7290) +
            // sqrt(1000/7290)).
            Assert.Equal(Math.Sqrt(4290.0 / 7290) / (Math.Sqrt(4290.0 / 7290) + Math.Sqrt(1000.0 / 7290)), e.normedY, 9);
            Assert.Equal(e.normedY, e.data[Sample.derivedIndx + 1]);
            Assert.Equal(7290, e.data[Sample.totPwrIndx + 1]);
            Assert.Equal(30, sampler.baseSamples);
            Assert.Equal(30, sampler.performanceData[2].n);
            Assert.Equal(30, sampler.baselineData[Sample.derivedIndx].n);
            Assert.True(sampler.performanceData[2].mean > sampler.baselineData[2].mean);
            Assert.Equal(30, sampler.perfSelectSamps.Count);
            // sessionData counts both phases: 30 + 30 = 60.
            Assert.Equal(60, sampler.sessionData[0].n);

            // the curves keep windowSize seconds and the latest point before them
            Assert.Equal(new double[] { 54000, 55000, 56000, 57000, 58000, 59000, 60000 },
                sampler.curveData[2].Select(p => p.time));
        }

        [Fact]
        public void BaseReadsTheBaselineMeanOfItsVariable()
        {
            RDError error;
            foreach (string formula in new[] { "base(a1)", "base(att)", "totPwr" })
            {
                // The sampler's own evaluator is parsed again, so each formula applies to the next
                // reading fed.
                Assert.True(sampler.evaluator.parse(formula, out error));
                HeadSetEventArgs e = feed(1000 + 100 * seconds);
                // base(a1) and base(att) read the baseline means at indices 2 and 8; totPwr equals
                // the reading's total power.
                double expected = formula == "base(a1)" ? sampler.baselineData[2].mean :
                    formula == "base(att)" ? sampler.baselineData[8].mean : e.data[Sample.totPwrIndx + 1];
                Assert.Equal(expected, e.normedY, 9);
            }
        }

        [Fact]
        public void PoorSignalMakesBadSamples()
        {
            var reading = new List<KeyValuePair<string, double>> {
                new KeyValuePair<string, double>("PoorSignal", 200), new KeyValuePair<string, double>("EegPowerDelta", 5) };
            // A PoorSignal of 200 marks the headset as off the head; the bad sample is counted and
            // adds nothing to the baseline statistics.
            sampler.newSample(new Sample(reading, sampler));
            Assert.Equal(HeadSetEventType.BAD_SAMPLE, events.Last().eventType);
            Assert.True(sampler.headSetOffHead);
            Assert.Equal(1, sampler.badSamples);
            Assert.Equal(0, sampler.baselineData[0].n);
        }

        [Fact]
        public void GraderCountsPassesFailsAndBestInterval()
        {
            var grader = new Grader(Sample.derivedIndx, 0.3, 0.9, 0.5, false, false, true, sampler);
            foreach (double y in new[] { 0.2, 0.6, 0.7, 0.4, 0.8, 0.9, 0.95 })
                grader.gradeSample(y, true);
            grader.gradeSample(0.1, false);
            // Of the seven baseline values, only 0.2 is below the low bound of 0.3; the
            // performance value 0.1 fails and sets lastGrade to FAIL.
            Assert.Equal(6, grader.basePassed);
            Assert.Equal(1, grader.baseFailed);
            Assert.Equal(0, grader.perfPassed);
            Assert.Equal(1, grader.perfFailed);
            // 3 matches the run 0.8, 0.9, 0.95, the longest run with no value under 0.5.
            Assert.Equal(3, grader.bestInterval);
            Assert.Equal(Grader.Grade.FAIL, grader.lastGrade);
            // low 0.3, fair 0.5, good 0.7, high 0.9
            Assert.Equal(Grader.Grade.LOW, grader.assess(0.4, true));
            Assert.Equal(Grader.Grade.FAIR, grader.assess(0.6, true));
            Assert.Equal(Grader.Grade.GOOD, grader.assess(0.8, true));
            Assert.Equal(Grader.Grade.HIGH, grader.assess(0.95, true));
        }

        [Fact]
        public void DefaultGradingFollowsThePhasesStatistics()
        {
            // With the fifth argument true, the bounds checked below follow the phase's statistics
            // rather than the 0 and 1 given.
            var grader = new Grader(Sample.derivedIndx, 0, 1, 0.5, true, false, true, sampler);
            sampler.grader = grader;
            for (int i = 0; i < 5; i++)
                grader.gradeSample(feed(1000 + 500 * i).normedY, true);
            Action<Stats> boundsFollow = stat =>
            {   // the mean and 90% of the maximum, the lower first
                Assert.Equal(Math.Min(stat.mean, 0.9 * stat.max), grader.low, 9);
                Assert.Equal(Math.Max(stat.mean, 0.9 * stat.max), grader.high, 9);
            };
            boundsFollow(sampler.baselineData[Sample.derivedIndx]);
            sampler.inBaseline = false;
            // After the switch the bounds follow the performance statistics, and this grade counts
            // as one performance result.
            grader.gradeSample(feed(500).normedY, false);
            boundsFollow(sampler.performanceData[Sample.derivedIndx]);
            Assert.Equal(1, grader.perfFailed + grader.perfPassed);
        }

        [Fact]
        public void GraderAudioPlaysAtTheGradedVolume()
        {
            var grader = new Grader(Sample.derivedIndx, 0.3, 0.9, 0.5, false, false, false, sampler);
            // setAudioTone opens the grader's sound device; the recording must stay silent until
            // the first grade.
            string tone = newWave(grader.setAudioTone);
            pump(200);
            grader.gradeSample(0.6, true);
            pump(300);
            grader.Dispose();
            float[] samples = readWave(tone);
            Assert.Equal(0, samples.Skip(2000).Take(4000).Max(x => Math.Abs(x)));
            float[] played = samples.Skip(samples.Length - 8000).ToArray();
            // 0.6 lies halfway from 0.3 to 0.9, so the tone is checked against getVolume(0.5) and
            // getFrequency(0.5), with its peak near 0.5 times that volume.
            Assert.InRange(played.Max(), 0.5 * Audio.getVolume(0.5) - 0.01, 0.5 * Audio.getVolume(0.5) + 0.001);
            Assert.True(amplitude(played, Audio.getFrequency(0.5)) > 0.1);
            // Dispose detaches the grader from the sampler.
            Assert.Null(sampler.grader);

            grader = new Grader(Sample.derivedIndx, 0.3, 0.9, 0.5, false, false, false, sampler);
            // The pink source is checked only for silence before grading and for sound after it.
            string pink = newWave(grader.setAudioPink);
            pump(200);
            grader.gradeSample(0.9, true);
            pump(300);
            grader.Dispose();
            samples = readWave(pink);
            Assert.Equal(0, samples.Skip(2000).Take(4000).Max(x => Math.Abs(x)));
            Assert.True(samples.Skip(samples.Length - 8000).Max() > 0.1);
        }
    }
}
