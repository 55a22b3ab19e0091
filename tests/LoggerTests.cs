/*
 * Writes the same event and three partial samples through the CSV, R and ARFF loggers under a
 * German culture, then checks the exact lines. Samples A and B merge into one row at B's time, C
 * stays a row of its own, and missing values show as NA or ?. makeFileName is also checked: it
 * keeps the name up to the first dot, and any folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using EEGlibrary;
using Xunit;

namespace Tests
{
    public class LoggerTests
    {
        static string[] log(Logger logger)
        {
            double nan = double.NaN;
            // The culture is restored in finally, so other tests don't run under de-DE.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // a decimal comma must not reach the files
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (logger)
                {
                    logger.logEvent(Logger.logBaselineStartEvent);
                    // A has the bands, derived 0.25 and total 360; B has only attention and
                    // meditation; C has only delta. Times are given in ms and written in seconds.
                    logger.logSample(new double[] { 1000, 10, 20, 30, 40, 50, 60, 70, 80, nan, nan, 0.25, 360 }, "A");
                    logger.logSample(new double[] { 1500, nan, nan, nan, nan, nan, nan, nan, nan, 55, 66, nan, nan }, "B");
                    logger.logSample(new double[] { 2000, 11, nan, nan, nan, nan, nan, nan, nan, nan, nan, nan, nan }, "C");
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // Read after the using has ended the logger, so every buffered line is in the file.
            return File.ReadAllLines(logger.fileName);
        }

        [Fact]
        public void CsvLoggerWritesHeaderAndMergedRows()
        {
            var logger = new CSVlogger(Path.Combine(Path.GetTempPath(), "merge.any.txt"), "t");
            // makeFileName keeps the part before the first dot and adds the CSV suffix.
            Assert.Equal(Path.Combine(Path.GetTempPath(), "merge.csv"), logger.fileName);
            string[] lines = log(logger);
            Assert.Equal(3, lines.Length);
            Assert.Equal(CSVlogger.cHeader(), lines[0]);
            Assert.StartsWith("obs, time, Delta, Theta, Alpha1", lines[0]);
            // A's bands and B's attention and meditation share one row at B's time of 1.5, with
            // B's label after two spaces.
            Assert.Equal("1, 1.5, 10, 20, 30, 40, 50, 60, 70, 80, 55, 66, 0.25, 360,  B", lines[1]);
            // C's time shows one decimal, 2.0, and every missing value is NA.
            Assert.Equal("2, 2.0, 11, NA, NA, NA, NA, NA, NA, NA, NA, NA, NA, NA,  C", lines[2]);
        }

        [Fact]
        public void RLoggerWritesTitleHeaderEventsAndMergedRows()
        {
            string[] lines = log(new Rlogger(Path.Combine(Path.GetTempPath(), "merge.txt"), "title"));
            Assert.StartsWith("# title ", lines[0]);
            Assert.Equal(Rlogger.rVarHeader(), lines[1]);
            Assert.StartsWith("# StartBaseline: ", lines[2]);
            Assert.Equal("1 1.5 10 20 30 40 50 60 70 80 55 66 0.25 360  B", lines[3]);
            Assert.Equal("2 2.0 11 NA NA NA NA NA NA NA NA NA NA NA  C", lines[4]);
            Assert.StartsWith("# LogEnds: ", lines[5]);
            // The closing event ends with the number of observations written, 2.
            Assert.EndsWith("obs 2", lines[5]);
        }

        [Fact]
        public void ArffLoggerIsFlushedOnDispose()
        {
            string[] lines = log(new ARFFlogger(Path.Combine(Path.GetTempPath(), "merge.txt"), "t"));
            Assert.Contains("@attribute Meditation numeric", lines);
            // The ARFF rows carry no observation number and no derived or total power columns;
            // they use ? for missing values and quote the label.
            Assert.Equal("@data", lines[lines.Length - 3]);
            Assert.Equal("1.5, 10, 20, 30, 40, 50, 60, 70, 80, 55, 66, \"B\"", lines[lines.Length - 2]);
            Assert.Equal("2.0, 11, ?, ?, ?, ?, ?, ?, ?, ?, ?, \"C\"", lines[lines.Length - 1]);
        }

        [Fact]
        public void BareFileNameStaysInTheCurrentFolder()
        {
            // A bare file name gets no folder added; a relative folder is kept.
            Assert.Equal("run.csv", Logger.makeFileName("run.Rdata.txt", CSVlogger.suffix));
            Assert.Equal(Path.Combine("logs", "run.csv"), Logger.makeFileName(Path.Combine("logs", "run.txt"), CSVlogger.suffix));
        }
    }
}
