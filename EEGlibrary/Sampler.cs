/*
 * Turns raw headset samples into normalized values, running statistics and time-windowed curves,
 * and broadcasts each sample through the headset. newSample drops samples while the headset is
 * pausing and counts bad-signal samples. Good samples are normalized and given a total power and
 * the evaluator's derived value, computed against baseline means. They feed the baseline or
 * performance statistics depending on inBaseline, and they update the selection samples, curves
 * and session statistics. Sample value arrays carry the time at index 0, so variable i sits at
 * index i+1, while the Stats and curve arrays are indexed by i directly. newSession must run
 * before the first good sample, since session statistics start null.
 */
using MindWaveIF;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System;
using XMLconfigLib;
 

namespace EEGlibrary {
    public class Sampler {
        /// <summary>
        /// Any value above 20 marks incoming samples as bad, so the starting 200 rejects samples
        /// until a value of 20 or less is stored.
        /// </summary>
        public int poorSignal = 200;
        public int badSamples = 0;
        public int goodSamples = 0;
        public int baseSamples = 0;
        public int perfSamples = 0;
        public Headset headSet;
        public bool headSetOffHead = false;
        public int badSignals = 0;
        /// <summary>
        /// One list of (time, value) points per variable, trimmed by updateCurves to the last
        /// windowSize*1000 time units plus one earlier point.
        /// </summary>
        public List<DataPoint>[] curveData;
        public DateTime startupTime;
        public double windowSize = 5;
        public double firstSampleTime = -1;
        public double minTime;
        public double maxTime;
        public Stats[] sessionData = null;
        public bool inBaseline = true;
        public Evaluator evaluator;
        public double[] normData;                 // saves latest normalized data        
        public Grader grader;

        /// <summary>
        /// Running statistics per variable for the baseline and performance phases; inBaseline
        /// decides which one a good sample feeds.
        /// </summary>
        public Stats[] baselineData;         
        public Stats[] performanceData;

        /// <summary>
        /// Values of the variable at perfIndx, split by phase; NaN values are not added.
        /// </summary>
        public List<double> baseSelectSamps = new List<double>(1800);
        public List<double> perfSelectSamps = new List<double>(1800);

        /// <summary>
        /// Variable chosen for the selection samples; a negative value turns that collection off.
        /// </summary>
        public int perfIndx;
        /// <summary>
        /// Time of the last good sample, taken from slot 0 of the normalized data; Grader reads it
        /// to stamp its best interval.
        /// </summary>
        public double lastSampleTime;

        /// <summary>
        /// Allocates statistics and curve lists for every variable in Sample.variables; sessionData
        /// stays null until newSession.
        /// </summary>
        public Sampler(Headset headSet, Evaluator evaluator, int perfIndx) {
            this.headSet = headSet;
            this.evaluator = evaluator;
            this.perfIndx = perfIndx;
            startupTime = DateTime.MinValue;
            curveData = new List<DataPoint>[Sample.variables.Count];
            normData = new double[Sample.variables.Count + 1];
            baselineData = new Stats[Sample.variables.Count];
            performanceData = new Stats[Sample.variables.Count];
            for (int i = 0; i < Sample.variables.Count; i++) {
                baselineData[i] = new Stats();
                performanceData[i] = new Stats(); 
            }
            for (int i = 0; i < curveData.Length; i++) {
                curveData[i] = new List<DataPoint>(50);
            }

        }
        /// <summary>
        /// Two-sample z test on the means of variable i between baseline and performance, refused
        /// below 30 samples in either phase; 2.58 is the two-sided 1% critical value of the normal
        /// distribution. Example: means 0.5 and 0.4, variances 0.04 and 100 samples each give sigma
        /// about 0.028 and z about 3.5, so true.
        /// </summary>
        public bool diffSignificant(int i) {
            Stats b = baselineData[i];
            Stats p = performanceData[i];
            if (b == null || p == null || b.n < 30 || p.n < 30) return false;
            double sigma = Math.Sqrt(b.variance() / b.n + p.variance() / p.n);
            double z = Math.Abs(b.mean - p.mean) / sigma;
            return z > 2.58;
        }

        public void newSample(Sample sample) {
            if (Headset.pausing) return;
            if (startupTime ==DateTime.MinValue) startupTime = DateTime.Now;
            double[] values = sample.getValues(startupTime);
            if (values == null) return; // probably because line couldn't be parsed
            // These stay BAD_SAMPLE and NaN unless the sample passes the signal check, so
            // listeners still get a broadcast for rejected samples.
            HeadSetEventType ev = HeadSetEventType.BAD_SAMPLE;
            double perfVal = double.NaN;
            // bad signals cause a sample to be ignored
            if (signalIsBad()) {
                badSamples++;
            }
            else {
                goodSamples++;
                ev = HeadSetEventType.GOOD_SAMPLE;
                // The update of statistics, curves and normData is done while holding
                // Headset.lockObj.
                lock (Headset.lockObj) {
                    double totPwr;
                    normData = normalize(values, out totPwr);
                    // Total power is rounded and written into both arrays, filling the slot
                    // normalize left NaN.
                    totPwr = Math.Round(totPwr);
                    normData[Sample.totPwrIndx+1] = totPwr;
                    values[Sample.totPwrIndx+1] = totPwr;

                    lastSampleTime = normData[0];      // second N/A in some loads, like mw datasets
                    Stats[] stat;
                    if (inBaseline) {
                        stat = baselineData;
                        baseSamples++;
                    }
                    else {
                        stat = performanceData;
                        perfSamples++;
                    }
                    // Stats indices are one behind the data arrays, hence normData[i + 1]; NaN
                    // values are skipped so missing bands do not enter the statistics.
                    for (int i = 0; i < stat.Length; i++) {
                        if (!double.IsNaN(normData[i + 1])) {  // did the sample have theta or whatever it was
                            stat[i].addSample(normData[i + 1]);
                        }
                    }
                    // calculate the derived value if possible
                    double[] means = new double[baselineData.Length + 1];
                    // The derived value is always computed against baseline means, even during the
                    // performance phase; like normData, slot 0 stands for the time.
                    for (int i = 0; i < baselineData.Length; i++) {
                        means[i + 1] = baselineData[i].mean;
                    }
                    double derived = evaluator.deriveData(normData, means);
                    normData[Sample.derivedIndx+1] = derived;                              // make sure offset  by 1 because the time is at the front of the array
                    values[Sample.derivedIndx+1] = derived;
                    stat[Sample.derivedIndx].addSample(derived);
                    // perfIndx is a variable index, so its value is read one slot later in
                    // normData.
                    if (perfIndx >= 0) {
                        int actIndx = perfIndx + 1;
                        perfVal = normData[actIndx];
                        if (!double.IsNaN(perfVal)) {
                            if (!inBaseline)
                                perfSelectSamps.Add(perfVal);
                            else
                                baseSelectSamps.Add(perfVal);
                        }

                    }
                    // Curves get every non-NaN normalized value, including the derived and total
                    // power slots.
                    updateCurves(normData);
                    // Session statistics take the unnormalized values plus the filled-in total
                    // power and derived slots.
                    for (int i = 1; i < values.Length; i++) {
                        if (!double.IsNaN(values[i]))
                            sessionData[i - 1].addSample(values[i]);
                    }
                }

            }
            // Sent for good and bad samples alike, with the event type, the selected value (NaN if
            // none) and both arrays.
            headSet.broadCast(this, "new sample", ev, perfVal, values, normData);
        }

        /// <summary>
        /// Resets session statistics with one fresh Stats per variable.
        /// </summary>
        public void newSession() {
            sessionData = new Stats[Sample.variables.Count];
            for (int i = 0; i < Sample.variables.Count; i++) {
                sessionData[i] = new Stats();
            }
        }

        /// <summary>
        /// Slots 1 to 8 are treated as powers: each becomes the square root of its share of their
        /// total, e.g. 30 and 10 with the rest NaN give a total of 40 and values about 0.87 and
        /// 0.5. If all are NaN the total stays NaN. Slots 9 and 10 are divided by 100 and slot 11
        /// by 255.
        /// </summary>
        private double[] normalize(double[] sample, out double totPwr) {
            double[] ret = new double[sample.Length];
            ret[0] = sample[0];
            totPwr = double.NaN;
            for (int i = 1; i < 9; i++) {       // sum the powers
                if (!double.IsNaN(sample[i])) {
                    if (double.IsNaN(totPwr)) totPwr = 0;
                    totPwr += sample[i];
                }
            }
            for (int i = 1; i < 9; i++) {       // normalize as part of total
                if (!double.IsNaN(sample[i])) {
                    ret[i] = Math.Sqrt(sample[i] / totPwr);
                } else {
                    ret[i] = double.NaN;
                }
            }

            for (int i = 9; i < 11; i++) {      // normalize attention and meditation -- percent
                if (!double.IsNaN(sample[i])) {
                    ret[i] = sample[i] / 100.0;
                }
                else {
                    ret[i] = double.NaN;
                }
            }

            // normalize poor signal -- percent bad, as opposed to good
            if (!double.IsNaN(sample[11])) {
                ret[11] = sample[11] / 255.0;
            }
            else {
                ret[11] = double.NaN;
            }

            // derived
            ret[Sample.derivedIndx + 1] = double.NaN; // assume evaluaton returns missing value, will be filled in later
            ret[Sample.totPwrIndx + 1] = double.NaN;
            return ret;
        }

        /// <summary>
        /// Increments badSignals on every failing check, so it grows with each rejected sample.
        /// </summary>
        public bool signalIsBad() {
            if (poorSignal > 20) {
                badSignals++;
                return true;
            } else
                return false;
        }



        /// <summary>
        /// Appends each non-NaN value as a point at the sample time and re-sorts only the lists
        /// that grew. It then trims every list to the window ending at the latest time across all
        /// lists.
        /// </summary>
        public void updateCurves(double[] normData) {
            List<int> nonNaNindx = new List<int>(Sample.variables.Count);

            for (int i = 1; i < normData.Length; i++) {
                int j = i - 1;
                if (!double.IsNaN(normData[i])) {
                    nonNaNindx.Add(j);                                       // fill up with data
                    curveData[j].Add(new DataPoint(normData[0], normData[i]));
                }
            }
            for (int j = 0; j < nonNaNindx.Count; j++) {
                curveData[nonNaNindx[j]].Sort(DataPoint.sortByTime);
            }


            // Stays -10 only if every list is empty; otherwise the first non-empty list sets it
            // and later ones may raise it.
            maxTime = -10;
            foreach (List<DataPoint> list in curveData) {
                if (list.Count > 0) {
                    double last = list[list.Count - 1].time;
                    if (maxTime < 0 || last > maxTime) maxTime = last;
                }
            }
            // elimte any points outside window
            minTime = maxTime - (windowSize * 1000);
            // With windowSize 5 and a latest time of 12000, points before 7000 are dropped, except
            // the latest of them, which is kept at the front.
            for (int i = 0; i < curveData.Length; i++) {
                DataPoint latest = null;
                List<DataPoint> temp = new List<DataPoint>(curveData[i].Count);
                foreach (DataPoint d in curveData[i]) {
                    if (d.time >= minTime) {
                        temp.Add(d);
                    }
                    else if (latest == null || latest.time < d.time) {
                        latest = d;
                    }
                }
                // keep the latest point outside the window so the curve does not start empty
                if (latest != null) temp.Insert(0, latest);
                curveData[i] = temp;
            }
        }


    }
}
