/*
 * Reads the device kind, an optional replay file, a log file name and a formula from the command
 * line. It rejects a bad formula before any device is made, then builds the headset, logger,
 * grader and a form whose list and labels drive the chorus. All per-sample work happens in the
 * headset's onStatusUpdate handler. The headset is started only once the form is shown, and
 * Application.Run holds the thread until the handler closes the form after a disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ChorusCntl;
using EEGlibrary;
using ErrorLog;
using RDparser;
using XMLconfigLib;

namespace Example
{
    /// <summary>
    /// Joins the four parts as the program does: a headset feeds the sampler, each good sample is
    /// logged, graded and played by the chorus, and a summary is printed at the end.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// These are the first eight names of Sample.variables, the same band names the emulator
        /// uses.
        /// </summary>
        static readonly string[] bands = Sample.variables.GetRange(0, 8).ToArray();
        /// <summary>
        /// The baseline ends once this many good samples have arrived.
        /// </summary>
        const int baselineSamples = 10;

        static int usage()
        {
            Console.WriteLine("usage: Example.exe emulate|replay FILE|pipe|hardware LOGFILE FORMULA");
            return 1;
        }

        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            var devices = new Dictionary<string, DeviceType> {
                { "emulate", DeviceType.EMULATE }, { "replay", DeviceType.REPLAY_LOG },
                { "pipe", DeviceType.PIPE }, { "hardware", DeviceType.HARDWARE } };
            if (args.Length == 0 || !devices.ContainsKey(args[0]))
                return usage();
            DeviceType deviceType = devices[args[0]];
            // replay takes an extra FILE argument, so the log name and formula shift by one.
            // "replay f.csv log.csv F" needs 4 arguments, while "emulate log.csv F" needs 3.
            int next = deviceType == DeviceType.REPLAY_LOG ? 2 : 1;
            if (args.Length != next + 2)
                return usage();
            string replayFile = next == 2 ? args[1] : "";
            string logName = args[next];
            string formula = args[next + 1];
            try
            {
                XConfig.getConfig();
                var evaluator = new Evaluator();
                RDError error;
                // A formula that does not parse ends the program with exit code 1 before any
                // device or file is opened.
                if (!evaluator.parse(formula, out error))
                {
                    Console.WriteLine(formula + ": " + error);
                    return 1;
                }
                var headset = new Headset(deviceType, null, 20, evaluator, Sample.derivedIndx, replayFile);
                Sampler sampler = Headset.lastSampler;
                var logger = new CSVlogger(logName, "example " + formula);
                var grader = new Grader(Sample.derivedIndx, 0, 1, 0.5, true, false, false, sampler);
                grader.setAudioTone();
                // The grader is attached before the headset starts, so the very first sample is
                // graded.
                sampler.grader = grader;

                var form = new Form { Text = "EEG example", Height = 320 };
                var list = new ListBox { Width = 100, Height = 260 };
                list.Items.AddRange(bands);
                form.Controls.Add(list);
                Label[] labels = new Label[bands.Length];
                for (int i = 0; i < bands.Length; i++)
                {
                    // The labels sit 26 pixels apart: label i has Top = 26 * i, so the eighth is
                    // at 182.
                    labels[i] = new Label { Left = 110, Top = 13 * i * 2, Width = 150 };
                    form.Controls.Add(labels[i]);
                }
                var chorus = new Chorus(list, labels);
                // There is one frequency per band, in list order.
                chorus.setFrequencies(new[] { 262, 294, 330, 349, 392, 440, 494, 523 });
                chorus.setActive(Enumerable.Range(0, bands.Length).ToList());

                // This guard makes teardown run once even if both DISCONNECTED and HEADSET_FAILED
                // arrive.
                bool ended = false;
                headset.onStatusUpdate += (sender, e) =>
                {
                    if (e.eventType == HeadSetEventType.GOOD_SAMPLE)
                    {
                        // The baseline start is logged just before the first good sample itself.
                        if (sampler.goodSamples == 1)
                            logger.logEvent(Logger.logBaselineStartEvent);
                        logger.logSample(e.data, "X");
                        grader.gradeSample(e.normedY, sampler.inBaseline);
                        // The first value of normData is skipped and the next eight are passed on,
                        // one per band.
                        chorus.setStrengths(e.normData.Skip(1).Take(bands.Length).ToArray());
                        // gradeSample runs before this check, so the tenth sample is still graded
                        // as baseline, and samples from the eleventh on count as performance.
                        if (sampler.goodSamples == baselineSamples)
                        {
                            sampler.inBaseline = false;
                            logger.logEvent(Logger.logBaselineEndEvent);
                        }
                    }
                    else if ((e.eventType == HeadSetEventType.DISCONNECTED ||
                        e.eventType == HeadSetEventType.HEADSET_FAILED) && !ended)
                    {
                        ended = true;
                        Console.WriteLine(e.msg);
                        // The summary is printed before the objects whose figures it reads are
                        // disposed.
                        summary(sampler, grader);
                        logger.Dispose();
                        grader.Dispose();
                        headset.Dispose();
                        // The form and chorus are reached through BeginInvoke, so these calls run
                        // on the UI thread.
                        form.BeginInvoke(new Action(async () =>
                        {
                            chorus.turnOnMusic(false);
                            await Task.Delay(1000);     // the note playing ends
                            form.Close();
                        }));
                    }
                };
                form.Shown += async (sender, e) =>
                {
                    chorus.turnOnMusic(true);
                    // The form's handle exists once Shown fires, which BeginInvoke in the handler
                    // needs.
                    await headset.startupAsync();
                };
                // This blocks until the form closes and returns 0 even after HEADSET_FAILED.
                Application.Run(form);
                return 0;
            }
            catch (Exception e)
            {
                // An exception thrown while setting up is logged and gives exit code 1.
                ErrorLogger.log(e.ToString(), true, true);
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        static void summary(Sampler sampler, Grader grader)
        {
            int derived = Sample.derivedIndx;
            Console.WriteLine("good samples {0}, bad samples {1}", sampler.goodSamples, sampler.badSamples);
            Console.WriteLine("derived mean: baseline {0:f3}, performance {1:f3}, significant {2}",
                sampler.baselineData[derived].mean, sampler.performanceData[derived].mean, sampler.diffSignificant(derived));
            Console.WriteLine("baseline passed {0} failed {1}, performance passed {2} failed {3}, best interval {4}",
                grader.basePassed, grader.baseFailed, grader.perfPassed, grader.perfFailed, grader.bestInterval);
        }
    }
}
