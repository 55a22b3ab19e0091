/*
 * Grades each incoming value against a band of bounds and drives an audio feedback signal from
 * where the value falls in that band. gradeSample stores the value and converts it to a 0..1
 * position between low and high. It then calls assess to count passes and fails per phase, track
 * the longest run above intervalMin and pick one of five grades, and finally sets audio volume and
 * frequency from the position. Bounds come from the constructor or resetBounds, or, with default
 * grading, from the Sampler's running statistics for the current phase on every assess call. One
 * of the setAudio methods chooses the audio source, and Dispose releases it and unhooks this
 * grader from its Sampler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using NAudioLib;
using XMLconfigLib;

namespace EEGlibrary
{
    public class Grader : IDisposable
    {
        #region data

        /// <summary>
        /// FAIL lies below low, LOW, FAIR and GOOD cover the three equal thirds up to high, and
        /// HIGH is at or above high.
        /// </summary>
        public enum Grade { FAIL = 0, LOW, FAIR, GOOD, HIGH };
        public double low;
        public double fair = 33;
        public double good = 66;
        public double high = 100;
        /// <summary>
        /// Counts of values at or above low (passed) or below it (failed), kept separately for the
        /// baseline and performance phases.
        /// </summary>
        public int basePassed = 0;
        public int baseFailed = 0;
        public int perfPassed = 0;
        public int perfFailed = 0;
        /// <summary>
        /// Length in samples of the longest run of consecutive values at or above intervalMin, and
        /// the sampler time, truncated to int, at which that run last grew.
        /// </summary>
        public int bestInterval = 0;
        public int bestIntervalEndTime = 0;
        public double intervalMin = 0;
        /// <summary>
        /// Length of the current run; it drops to 0 on any value below intervalMin.
        /// </summary>
        public int intervalCntr = 0;
        public string performanceCurve;
        private Audio audio;
        public bool reverseAudio = false;
        public bool defaultGrading = false;
        public bool audioIsOff = true;
        public int perfIndx;
        /// <summary>
        /// Set by gradeSample from the most recent value.
        /// </summary>
        public Grade lastGrade;
        public double lastPercent;      // from 0..1
        public double lastY;

        private Sampler sampler;
        private XConfig config;
        /// <summary>
        /// Set by Disconnect and cleared by Connect; while it is set, audio stays muted.
        /// </summary>
        private bool disconnected;

        #endregion

        #region publ
        
        /// <summary>
        /// Bounds go through resetBounds, so min and high may be passed in either order. The Audio
        /// class's frequency and volume limits are handed to the shared configuration as initial
        /// values under the minFreq, maxFreq, minVol and maxVol keys.
        /// </summary>
        public Grader(int perfIndx, double min, double high, double intervalMin, bool useDefault, bool reverseAudio, bool audioIsOff, Sampler sampler) {
            this.reverseAudio = reverseAudio;
            this.audioIsOff = audioIsOff;
            defaultGrading = useDefault;
            this.sampler = sampler;
            this.perfIndx = perfIndx;
            this.intervalMin = intervalMin;
            resetBounds(min, high);
            config = XConfig.theConfig;
            config.addInitValues(new Dictionary<string, object>() { { "minFreq", Audio.lowFrequency }, 
                                                                { "maxFreq", Audio.highFrequency }, 
                                                                { "minVol", Audio.lowVolume }, 
                                                                { "maxVol", Audio.highVolume } });      
        }

        /// <summary>
        /// Counting and run tracking happen before grading, so under default grading they use the
        /// bounds just recalculated from the phase's statistics.
        /// </summary>
        public Grade assess(double y, bool inBaseline) {
            // if default grading recalc ranges
            if (defaultGrading) {
                Stats stat;
                if (inBaseline) {
                    stat = sampler.baselineData[perfIndx];
                }
                else {
                    stat = sampler.performanceData[perfIndx];
                }
                // The band runs from the phase's mean up to 90% of its maximum, e.g. mean 0.2 and
                // max 0.5 give low 0.2 and high 0.45, with fair about 0.28 and good about 0.37.
                resetBounds(stat.mean, 0.9 * stat.max);

            }

            if (y >= low) {    // all above low is passed
                if(inBaseline)
                    basePassed++;
                else
                    perfPassed++;
            } else {
                if (inBaseline)
                    baseFailed++;
                else
                    perfFailed++;
            }

            // count time above y min for "in interval" and record max interval
            if (y >= intervalMin) {
                // Example with intervalMin 4: values 5, 6, 2, 5 give counter 1, 2, 0, 1, so
                // bestInterval stays 2 with its end time taken at the value 6.
                intervalCntr++;
                if (intervalCntr > bestInterval) {
                    bestInterval = intervalCntr;
                    bestIntervalEndTime = (int)sampler.lastSampleTime;
                }
                
            } else {
                intervalCntr = 0;
            }

            // grade it
            if (y < low) {
                return Grade.FAIL;
            }
            // Each band includes its lower bound, so a value exactly equal to fair grades FAIR and
            // one equal to high grades HIGH.
            if (y < fair)
                return Grade.LOW;
            else if (y < good)
                return Grade.FAIR;
            else if (y < high)
                return Grade.GOOD;
            else
                return Grade.HIGH;
        }

        /// <summary>
        /// Sets the volume one step past AudioVolume.HIGH, and does nothing when no audio source
        /// has been set.
        /// </summary>
        public void audioOff() {
            if (audio != null) audio.setVolume(AudioVolume.HIGH + 1);
        }

        /// <summary>
        /// Maps a 0..1 position to a volume and a frequency through Audio's static helpers; with
        /// reverseAudio the position is mirrored first, so 0.8 is treated as 0.2.
        /// </summary>
        private void calcAudio(double percent) {
            if (audio == null) return;
            if (audioIsOff || disconnected) {
                audioOff();
                return;
            }
            if (reverseAudio) {
                percent = 1 - percent;
            }
            float newVol = Audio.getVolume(percent);
            if (audio != null) audio.setVolume(newVol);
            int newFreq = Audio.getFrequency(percent);
            if (audio != null) audio.setFrequency(newFreq);

        }

        /// <summary>
        /// Picks fixed frequency and volume steps for each grade; with reverseAudio a second table
        /// gives FAIL the settings HIGH gets normally, and HIGH those of FAIL.
        /// </summary>
        private void calcAudio(Grade aGrade) {
            if (audio == null || audioIsOff || disconnected) {

                audioOff();
                return;
            }
            AudioFrequency freq = AudioFrequency.LOW;
            AudioVolume vol = AudioVolume.OFF;

            if (reverseAudio) {
                switch (aGrade) {
                    case Grade.FAIL:
                        freq = AudioFrequency.HIGH;
                        vol = AudioVolume.HIGH;
                        break;
                    case Grade.LOW:
                        freq = AudioFrequency.HIGH;
                        vol = AudioVolume.LOW2;
                        break;
                    case Grade.FAIR:
                        freq = AudioFrequency.MID;
                        vol = AudioVolume.LOW2;
                        break;
                    case Grade.GOOD:
                        freq = AudioFrequency.LOW;
                        vol = AudioVolume.OFF;
                        break;
                    case Grade.HIGH:
                        freq = AudioFrequency.LOW;
                        vol = AudioVolume.HIGH + 1;
                        break;

                }
            } else

                switch (aGrade) {
                    case Grade.FAIL:
                        freq = AudioFrequency.LOW;
                        vol = AudioVolume.HIGH + 1;
                        break;
                    case Grade.LOW:
                        freq = AudioFrequency.LOW;
                        vol = AudioVolume.OFF;
                        break;
                    case Grade.FAIR:
                        freq = AudioFrequency.LOW;
                        vol = AudioVolume.LOW2;
                        break;
                    case Grade.GOOD:
                        freq = AudioFrequency.MID;
                        vol = AudioVolume.LOW2;
                        break;
                    case Grade.HIGH:
                        freq = AudioFrequency.HIGH;
                        vol = AudioVolume.HIGH;
                        break;

                }
            if (audio != null) audio.setVolume(vol);
            if (audio != null) audio.setFrequency(freq);
        }

        public void Connect() {
            disconnected = false;
        }

        /// <summary>
        /// Mutes audio at once instead of waiting for the next graded sample.
        /// </summary>
        public void Disconnect() {
            disconnected = true;
            audioOff();
        }

        /// <summary>
        /// Clearing sampler.grader drops the Sampler's reference to this grader; the sampler passed
        /// to the constructor must not be null here.
        /// </summary>
        public void Dispose() {
            if(audio != null)
                audio.stopAudio();
            if (audio != null)
                audio.Dispose();
            sampler.grader = null;
        }

        /// <summary>
        /// The position is computed before assess runs, so under default grading it uses the bounds
        /// left by the previous call while the grade uses the fresh ones. Audio follows the
        /// position, not the grade.
        /// </summary>
        public Grade gradeSample(double y, bool inBaseline) {
            lastY = y;
            lastPercent = lastYToPercent();
            lastGrade = assess(y, inBaseline);
            calcAudio(lastPercent);
            return lastGrade;
        }


        /// <summary>
        /// Maps each grade to the quarter steps 0, 0.25, 0.5, 0.75 and 1.
        /// </summary>
        public static double gradeToPercent(Grade aGrade) {
            switch (aGrade) {
                case Grade.FAIL:
                    return 0.0;
                case Grade.LOW:
                    return 0.25;
                case Grade.FAIR:
                    return 0.5;
                case Grade.GOOD:
                    return 0.75;
                case Grade.HIGH:
                    return 1.0;
            }
            return 0;   // never gets here
        }

        /// <summary>
        /// Linear position of lastY between low and high, clamped to 0..1; e.g. low 0.2, high 0.45
        /// and lastY 0.3 give 0.1 / 0.25 = 0.4.
        /// </summary>
        public double lastYToPercent() {
            double val = lastY;
            double high = this.high;
            double low = this.low;
            if (val <= low) return 0;
            if (val >= high) return 1.0;
            if (high == low) return 0;
            return (val - low) / (high - low);
        }

        /// <summary>
        /// Swaps the arguments if given in reverse, then splits the range into equal thirds: min 10
        /// and high 40, or 40 and 10, give low 10, fair about 20, good about 30 and high 40.
        /// </summary>
        public void resetBounds(double min, double high) {
            double temp;
            if (min > high) {
                temp = min;
                min = high;
                high = temp;
            }
            low = min;
            this.high = high;
            double range = high - min;
            fair = min + range * .33333333;
            good = min + range * .66666666;
        }

        /// <summary>
        /// Replaces any current audio source with a looping playback of the file and mutes it. On
        /// failure a message box is shown and audio is left null, which makes later audio calls
        /// here do nothing.
        /// </summary>
        public void setAudioFile(string fileName) {
            try {
                if (audio != null) audio.Dispose();
                audio = new Audio(new LoopStream(fileName));
                audioOff();
            }
            catch (Exception e) {
                MessageBox.Show("audio (file) not available: " + e.Message);
                audio = null;
            }
        }

        /// <summary>
        /// Works like setAudioFile, but with a generated signal whose type is switched to pink
        /// noise after construction.
        /// </summary>
        public void setAudioPink() {
            try {
                SignalMaker signal = new SignalMaker(NAudio.Wave.SampleProviders.SignalGeneratorType.Sin, 440, 0.5f);
                signal.type = NAudio.Wave.SampleProviders.SignalGeneratorType.Pink;
                if (audio != null) audio.Dispose();
                audio = new Audio(signal);
                audioOff();
            }
            catch (Exception e) {
                MessageBox.Show("audio (pink) not available: " + e.Message);
                audio = null;
            }
        }

        /// <summary>
        /// Works like setAudioPink, with the generated signal switched to a sawtooth wave.
        /// </summary>
        public void setAudioTone() {
            try {
                SignalMaker signal = new SignalMaker(NAudio.Wave.SampleProviders.SignalGeneratorType.Sin, 440, 0.5f);
                signal.type = NAudio.Wave.SampleProviders.SignalGeneratorType.SawTooth;
                if (audio != null) audio.Dispose();
                audio = new Audio(signal);
                audioOff();
            }
            catch (Exception e) {
                MessageBox.Show("audio (tone) not available: " + e.Message);
                audio = null;
            }
        }
        #endregion

    }

}
