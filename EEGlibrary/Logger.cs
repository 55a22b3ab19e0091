using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;


namespace EEGlibrary
{
    // classes used to log the EEG data output by a running Session

    /// <summary>
    /// base class of temporal logging
    /// </summary>
    /// 
    public abstract class Logger : IDisposable
    { // class
        public string fileName;
        protected StreamWriter writer;
        /// <summary>
        /// Index 0 holds the time and indices 1..n hold the variables. NaN marks a slot not yet
        /// filled in the observation being built.
        /// </summary>
        protected double[] buffer;   // buffers outputs of all the observations of data, 
                                   // made at the same time
        protected string title;   // title written on File preablmle
        public int observation = 0;

        public abstract string getFileName(string aFileName);

        private string lastSampleClass = "none";
        public Logger(string aFileName, string title)
        {
            fileName = getFileName(aFileName);
            this.title = title;
            buffer = new double[Sample.variables.Count + 1]; // one extra for the time
            setMissing(buffer);
            try
            {
                // A file name containing the pipe name makes the logger a named-pipe server. The
                // constructor blocks until a client connects.
                if (aFileName.Contains(DeviceEmulator.pipeName))
                {
                    NamedPipeServerStream namedPipeServerStream = new NamedPipeServerStream(DeviceEmulator.pipeName);
                    // wait for remote to connect...
                    namedPipeServerStream.WaitForConnection();
                    writer = new StreamWriter(namedPipeServerStream);
                }
                else
                {
                    writer = new StreamWriter(fileName);
                }
            } // try
            catch (Exception e)
            {
                throw new ApplicationException(
                    "cannot open output file " + aFileName + Environment.NewLine + e.Message);
            } // catch

        } // Logger

        public abstract int logEvent(string eventType, string eventText="");
        public static string logEndEvent = "LogEnds";
        public static string logStartEvent = "LogStarts";
        public static string logBaselineEndEvent = "EndBaseline";
        public static string logBaselineStartEvent = "StartBaseline";
        public static string logDeriveFormula = "DeriveFormula";

        public static string makeFileName(string aFileName, string suffix)
        {	// strip off last suffix in aFileName to create the real file name 
            // for logging
            string fileName = aFileName;
            // This strips every extension, so "run.Rdata.txt" becomes "run" before the logger's
            // own suffix is added.
            while (true)
            {
                string noSuffix = Path.GetFileNameWithoutExtension(fileName);
                if (noSuffix == fileName)
                    break;
                fileName = noSuffix;
            } // while
            string fileDir = Path.GetDirectoryName(aFileName);
            return Path.Combine(fileDir, fileName + suffix);
        } // makeFileName

        public void Dispose()
        {       // write lastSample if incomplete, alert fileWriter it is finished
            try
            {
                finishUp();
                if (writer != null) writer.Dispose();
                writer = null;
            }
            catch (Exception e)
            { // cannot finish the log
                throw new ApplicationException("cannot finishup/Dispose logger: " + e.Message);
            } // catch
        } // Dispose

        void finishUp()
        {   //  call before closing the Writer for this Logger
            // write the last partial or observation if there is anything in it
            if (writer == null) return;
            bool writeIt = false;
            // Index 0 is skipped because the time is always set; a partial observation is written
            // only when some data slot is filled.
            for (int i = 1; i < buffer.Length; i++)
            {
                if (!Double.IsNaN(buffer[i]))
                {
                    writeIt = true;
                    break;
                }
            }
            if (String.IsNullOrWhiteSpace(lastSampleClass) || lastSampleClass == "")
                lastSampleClass = "X";
            if (writeIt)
                writeSample(buffer, lastSampleClass);
            logEvent(Logger.logEndEvent);
        } // finishUp

        public bool logSample(double[] sample, string className)
        {       // accept a new and complete observation of all data
            if (writer == null)
                return true;

            if (String.IsNullOrWhiteSpace(className) || className == "")
                className = "X";

            // Samples arrive in parts, such as band power or attention, and are merged into one
            // row. When a slot that is already filled arrives again, the row so far is written and
            // a new one starts, so each row holds at most one value for each variable.
            for (int i = 1; i < buffer.Length; i++)
            {
                if (Double.IsNaN(sample[i])) // skip 0 sample - not counted
                    continue;
                // The row that is flushed keeps the time and class of the samples it gathered.
                if (!Double.IsNaN(buffer[i]))
                { // one of the sample fields to fill in was already filled in
                  //- meaning overwritting an undefined -> this is same as the 
                  // beginning of a new para
                    if (!writeSample(buffer, lastSampleClass))
                        return false;
                    setMissing(buffer);
                }
                buffer[i] = sample[i];
            } // for
            // A row takes the time and class of the latest sample merged into it.
            buffer[0] = sample[0]; // time is always defined
            lastSampleClass = className;
            return true;
        } // logSample

        abstract protected bool writeSample(double[] sample, string className);

        public static void setMissing(double[] buffer)
        {   // set all the  values to missing except the timeIN the first slot
            for (int i = 1; i < buffer.Length; i++)
                buffer[i] = Double.NaN;
        } // setMissing

    }   // Logger

    public class CSVlogger : Logger
    {   // Comma Separated Value format - use things like excel
        public static string suffix = ".csv";

        public CSVlogger(string fileName, string title) : base(fileName, title)
        {
            writer.WriteLine(cHeader());
        } // constructor

        public static string cHeader()
        {
            string cListHeader = "obs, time, ";
            for (int i = 0; i < Sample.variables.Count; i++)
            {
                cListHeader += Sample.variables[i] + ", ";
            }
            cListHeader += "class ";
            return cListHeader;
        }   // cHeader
        public override string getFileName(string aFileName)
        {
            return Logger.makeFileName(aFileName, suffix);
        } // getFileName

        public override int logEvent(string anEvent, string logText = "")
        {
            return observation;
        } // logEvent

        protected override bool writeSample(double[] sample, string className)
        {
            observation++;
            string line = observation.ToString() + ", ";
            // The time is kept in milliseconds and written as seconds to one decimal, so 1234 ms
            // gives "1.2".
            line += (sample[0] / 1000.0).ToString("f1", CultureInfo.InvariantCulture) + ", "; // write time as seconds
            for (int i = 1; i < sample.Length; i++)
            {
                if (!Double.IsNaN(sample[i]))
                {
                    string format = "f0";
                    // Whole numbers are written without decimals and other values with two, so 12
                    // gives "12" and 0.456 gives "0.46".
                    if (sample[i] != Math.Floor(sample[i]))
                        format = "f2";
                    line += sample[i].ToString(format, CultureInfo.InvariantCulture) + ", ";
                }
                else line += "NA, ";
            }
            line += " " + className;
            try { 
            writer.WriteLine(line);
                writer.Flush();
                return true;
            } // try
            catch (Exception e)
            { // probably a pipe disconnect from the client
                throw new ApplicationException(e.Message);
            } // catch
        } // writeSample
    } // CSVlogger

    public class Rlogger : Logger
    { // logger for R library - 1 header for this many observations, 
      // >= 1 NA written always for time 
      // comments as R comments

        public static string suffix = ".Rdata.txt";
        public Rlogger(string fileName, string title) : base(fileName, title)
        {
            writer.WriteLine("# " + title + " " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString());
            writer.WriteLine(rVarHeader());
        } // constructor

        public static string rVarHeader()
        {
            string rVarHeader = "time ";
            for (int i = 0; i < Sample.variables.Count; i++)
            {
                rVarHeader += Sample.variables[i] + " ";
            }
            rVarHeader += " class ";
            return rVarHeader;
        } //rVarHeader
        public override string getFileName(string aFileName)
        {
            return Logger.makeFileName(aFileName, suffix);
        } // getFileName

        public override int logEvent(string anEvent, string logText = "")
        {
            string line = "# " + anEvent + ": " + logText + " " + DateTime.Now.ToShortDateString() + " -- " + DateTime.Now.ToShortTimeString() +
                ": obs " + observation.ToString();
            writer.WriteLine(line);
            return observation;
        } // logEvent

        protected override bool writeSample(double[] sample, string className)
        {
            observation++;
            // The observation number is written ahead of the time, but rVarHeader begins with
            // "time", so the header has one column fewer than the data rows.
            string line = observation.ToString() + " ";
            line += (sample[0] / 1000.0).ToString("f1", CultureInfo.InvariantCulture) + " "; // write time as seconds
            for (int i = 1; i < sample.Length; i++)
            {
                if (!Double.IsNaN(sample[i]))
                {
                    string format = "f0";
                    if (sample[i] != Math.Floor(sample[i]))
                        format = "f2";
                    line += sample[i].ToString(format, CultureInfo.InvariantCulture) + " ";
                }
                else line += "NA ";
            }
            line += " " + className;
            try { 
            writer.WriteLine(line);
            writer.Flush();
                return true;
            } // try
            catch (Exception e)  
            { // probably a pipe disconnect from the client
                throw new ApplicationException(e.Message);
            } // catch
        } // writeSample
    } // RLogger

    public class ARFFlogger : Logger
    {
        public static string suffix = ".ARFFdata.txt"; // which file
        public ARFFlogger(string fileName, string title) : base(fileName, title)
        {
            string header = "% " + title + " " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();

            writer.WriteLine(header);
            writer.WriteLine();
            writer.WriteLine("@relation EEG");
            writer.WriteLine();
            writer.WriteLine("@attribute time numeric");
            for (int i = 0; i < Sample.variables.Count; i++)
            {
                if (i < Sample.derivedIndx)     // output raw data, not derived data
                    writer.WriteLine("@attribute " + Sample.variables[i] + " numeric");
            }
            writer.WriteLine("@attribute class string");
            writer.WriteLine();
            writer.WriteLine("@data");
        }   // constructor
        public override string getFileName(string aFileName)
        {
            return Logger.makeFileName(aFileName, suffix);
        } // getFileName
        public override int logEvent(string anEvent, string eventText)
        {
            return observation;
        } // logEvent

        protected override bool writeSample(double[] sample, string className)
        {
            // Unlike the CSV and R writers, this neither counts observations nor flushes, so rows
            // may stay in the buffer until Dispose.
            string line = (sample[0] / 1000.0).ToString("f1", CultureInfo.InvariantCulture) + ", ";
            // Only slots 1..derivedIndx are written, which matches the attribute lines in the
            // header; the derived value and totPwr are left out.
            for (int i = 1; i < Sample.derivedIndx + 1; i++)
            {
                if (!Double.IsNaN(sample[i]))
                {
                    // ARFF values are always written as whole numbers, so any fractional part is
                    // rounded off.
                    line += sample[i].ToString("f0", CultureInfo.InvariantCulture) + ", ";
                }
                else line += "?, ";
            }
            line += "\"" + className + "\"";
            writer.WriteLine(line);
            return true;
        } // writeSample
    } // ARFFlogger
}
