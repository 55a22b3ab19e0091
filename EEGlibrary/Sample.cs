using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace EEGlibrary
{
    /// <summary>
    /// this class instances contain all the raw data samples from the headset (and ConnectorEmulator),
    ///   persisted with the Session - one sample is created just
    /// before the Power spectrum sample is emitted by the headset
    /// </summary>
    public class SampleEventArgs : EventArgs
    {   // OnNewSample event args - a new Sample(list of key-values) has just
        // been collected as the headset data-forward is operating

        public SampleEventArgs() { }

    } // SampleEventArgs

    public class DataPoint
    {
        public double time;
        public double value;

        public DataPoint(double time, double value)
        {
            this.time = time;
            this.value = value;
        }
        public static int sortByTime(DataPoint one, DataPoint two)
        {
            return one.time.CompareTo(two.time);
        }
    } // DataPoint
    public class Stats
    {
        public int n;
        public double min = Double.MaxValue;
        public double max = Double.MinValue;
        public double mean = 0;
        public double M2 = 0;

        public void addSample(double x)
        {
            if (Double.IsNaN(x))
                return;
            n++;
            double delta = x - mean;
            mean += delta / n;
            M2 += delta * (x - mean);
            if (x < min)
                min = x;
            if (x > max)
                max = x;
        }
        public double stdDev()
        {
            // This returns 0 until there are two values, and it divides by n, not n - 1.
            if (n > 1)
                return Math.Sqrt(variance());
            else return 0;
        }  // stdDev

        public double variance()
        {
            if (n > 1)
                return M2 / n;
            else return 0;
        }
    } // Stats

    public class Sample
    {
        public List<KeyValuePair<string,double>> kv;
        public Sampler sampler;
        public Sample(List<KeyValuePair<string,double>> sample,
             Sampler sampler)
        {
            kv = sample;
            this.sampler = sampler;
        }

        public double[] getValues(DateTime startTime)
        { // returns null if this does not give any new values
            // except it always returns sample[0] with the time in it
            double[] retValue = new double[variables.Count + 1]; // value [0] holds the time
            int valueCnt = 0;
            retValue[0] = -1;
            for (int i = 1; i < retValue.Length; i++)
                retValue[i] = Double.NaN;
            // By default the time is the elapsed milliseconds since startTime; a TimeSecs entry
            // replaces it.
            retValue[0] = (DateTime.Now - startTime).TotalSeconds * 1000.0; // ms
            foreach (KeyValuePair<string, double> key_val in kv)
            {
                string key = key_val.Key;

                switch (key)
                {
                    case "TimeSecs":
                        retValue[0] = key_val.Value * 1000.0;
                        break;
                    // A value of 10 or less means good contact and is otherwise ignored. Any
                    // higher value discards all the data in this sample and returns a row with no
                    // data, not null. Only 128 or more marks the headset as off the head.
                    case "PoorSignal":
                        sampler.poorSignal = (int)key_val.Value;
                        if (key_val.Value <= 10)
                        {
                            sampler.headSetOffHead = false;
                            continue;
                        }
                        if (key_val.Value >= 128)
                            sampler.headSetOffHead = true;

                        for (int i = 1; i < retValue.Length; i++) // missing value for this field
                            retValue[i] = Double.NaN;
                        if(sampler.grader != null) sampler.grader.audioOff(); // new baseline might be bad
                        sampler.poorSignal = (int)key_val.Value;
                        return retValue;
                    case "EegPowerDelta":
                        retValue[1] = key_val.Value;
                        valueCnt++;
                        break;
                    case "EegPowerTheta":
                        retValue[2] = key_val.Value;
                        valueCnt++;
                        break;
                    case "EegPowerAlpha1":
                        retValue[3] = key_val.Value;
                        valueCnt++;
                        break;
                    case "EegPowerAlpha2":
                        retValue[4] = key_val.Value;
                        valueCnt++;
                        break;
                    case "EegPowerBeta1":
                        retValue[5] = key_val.Value;
                        valueCnt++;
                        break;
                    case "EegPowerBeta2":
                        retValue[6] = key_val.Value;
                        valueCnt++;
                        break;
                    case "EegPowerGamma1":
                        retValue[7] = key_val.Value;
                        valueCnt++;
                        break;
                    case "EegPowerGamma2":
                        retValue[8] = key_val.Value;
                        valueCnt++;
                        break;
                    // Zero attention or meditation is skipped as missing, which keeps it out of
                    // both valueCnt and the logs.
                    case "Attention":
                        if (key_val.Value == 0)
                            continue;
                        retValue[9] = key_val.Value;
                        valueCnt++;
                        break;
                    case "Meditation":
                        if (key_val.Value == 0)
                            continue;
                        retValue[10] = key_val.Value;
                        valueCnt++;
                        break;
                    // Blink strength has no slot among the variables (slot 11 holds the derived
                    // value), so like an unknown key it is passed over.
                    case "BlinkStrength":
                        continue;
                } // switch
            } // foreach
            // Null means no data keys were seen; a sample with only a good PoorSignal or an
            // unknown key gives null.
            if (valueCnt == 0) return null; // nothing in this!
            return retValue;
        } // getValues

        /// <summary>
        /// Slots 9 and 10 are Attention and Meditation, and slot 1 is Delta, each offset by one for
        /// the time.
        /// </summary>
        public static SampleType sampleType(double[] sample)
        {
            if (!Double.IsNaN(sample[10]) && !Double.IsNaN(sample[9]) && !Double.IsNaN(sample[1]))
                return SampleType.BOTH;
            // A sample with neither attention nor meditation is classed as POWER, even if it holds
            // no band data.
            if (Double.IsNaN(sample[10]) && Double.IsNaN(sample[9]))
                return SampleType.POWER;
            return SampleType.DERIVED;
        } // sampleType

        // one less because of extra addition to always have the time value in [0]
        public static List<string> variables = new List<string> {
            "Delta", "Theta", "Alpha1", "Alpha2",
             "Beta1", "Beta2", "Gamma1", "Gamma2", "Attention","Meditation",
             "Derived","totPwr"
        };

        /// <summary>
        /// These are indices into this list; in a sample array the derived value sits at
        /// derivedIndx + 1.
        /// </summary>
        public static int derivedIndx = 10;
        public static int totPwrIndx = 11;
    } // class Sample
} // namespace
