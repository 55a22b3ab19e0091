using System;
using System.IO;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;

// Simple stand alone generic implementation of an XML Dictionary Config File
// Read values with [] - other methods are for internal purposes only
// Note: You can use [] to ADD values to the config (but *not* remove)
//  Overwriting [] values will save the file.
//
// Note that *all* values are strings when made into abstract C# Objects
// use Convert.ToInt32() and friends to make them more specific.
 
namespace XMLconfigLib
{
    public partial class XConfig : IDisposable
    {
        public string fileName;
        private Dictionary<string, string> keywordConfig = new Dictionary<string, string>(10);
        public Dictionary<string, string> initValues = new Dictionary<string, string>(10);

        public static XConfig theConfig = null;

        /// <summary>
        /// Set only when the load failed and a fresh file was written.
        /// </summary>
        public bool newFile = false;   // flag to check if we created a new config file

        public XConfig(string fileName, Dictionary<string, object> initValues)
        {
            this.fileName = fileName;

            if (initValues == null) initValues = new Dictionary<string, object>(20);
            foreach (var val in initValues)
            {
                // Defaults are kept as strings, so an int 5 is stored as "5".
                this.initValues[val.Key] = val.Value.ToString();
            }
           
            // The static instance is assigned before init runs. The static Set and GetString work
            // on the most recently constructed config.
            theConfig = this;
            init();
        }

        /// <summary>
        /// Uses config.xml in the running program's folder.
        /// </summary>
        public XConfig(Dictionary<string, object> initValues)
            : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml"), initValues)
        {
        }

        public static XConfig getConfig()
        {
            theConfig = new XConfig(null);
            return theConfig;
        }

        /// <summary>
        /// Adds an initial value. 
        /// Not saved and not interacting with any XML elements.
        /// If XML does not contain the value the initialValue is
        /// used in its place.
        /// </summary>
        /// <param name="key">The key of the initial value</param>
        /// <param name="initVal">The value to store converted into a string</param>
        public string addInitValue(string key, object initVal)
        {           
            string val = initVal.ToString();
            initValues[key] = val;
            return this[key];            
        }
        public void addInitValues(Dictionary<string, object> initVals)
        {
            if (initVals == null) return;

            foreach (var val in  initVals)
            {
                initValues[val.Key] = val.Value.ToString();
            }            
        }
        public static List<string> asList(string input)
        {
            // Empty entries are dropped but whitespace is kept, so "a,, b" gives "a" and " b".
            var items = input.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var output = new List<string>(items.Length + 1);
            foreach (var item in items)            
                output.Add(item);            

            return output;
        }


        /// <summary>
        /// Reads/Writes a value from the configuration XML file.
        /// Reads first - falls back to initialized values if key
        /// isn't found.
        /// </summary>
        public string this[string key]
        {
            get
            {
                string value = null;
                // Values from the file win over init values. A key found in neither returns null
                // rather than throwing.
                if (keywordConfig.TryGetValue(key, out value))
                    return value;

                // not found first - try init values
                if (initValues.TryGetValue(key, out value))
                    return value;

                // not found none
                return null;
            }
            set
            {
                // A null assignment is stored as an empty string. The key then exists in
                // keywordConfig and hides any init value for it from then on.
                keywordConfig[key] = value == null ? "" : value;
                save();
            }
        }

        public void Dispose()
        {
            // Disposing persists the current values; the static instance is cleared only when it
            // is this one.
            if (theConfig != null)
                save();

            if (theConfig == this)
                theConfig = null;            // just to make sure..
        }
        /// <summary>
        /// Returns a value as string.
        /// </summary>
        /// <param name="key"></param>
        public static string GetString(string key)
        {
            return theConfig[key];
        }

        /// <summary>
        /// Internal method responsible for loading and initializing the config file.
        /// It reads the XML file into memory and creates a single non-nested dictionary.
        /// Every value in the config file is assumed to be a string!
        /// </summary>
        private string init()
        {
            try
            {
                // Any failure while loading, such as a missing file, bad XML or no root, lands in
                // the catch. That rewrites the file from the current in-memory values and sets
                // newFile.
                XDocument doc = XDocument.Load(this.fileName);

                // Each child element of a keyword element becomes one entry: the element name is
                // the key and its text is the value. A repeated name overwrites the earlier one,
                // so the last one in the file wins.
                foreach (XElement el in doc.Root.Elements("keyword").Elements())
                {                    
                    string key = el.Name.ToString();
                    string val = el.Value;

                    if (keywordConfig.ContainsKey(key))                    
                        keywordConfig[key] = val;                    
                    else                    
                        keywordConfig.Add(key, val);                    
                }
            }
            catch (Exception)
            {
                // no file or invalid
                // reset and write a skeleton of our file out
                reset();

                // so we know we created a new file
                this.newFile = true;
            }

            return null;
        }

        /// <summary>
        /// Resets the configuration XML file and writes a new empty XML skeleton out to disk.
        /// </summary>
        public void reset()
        {
            // Only the file-backed values are cleared. initValues stays untouched, so defaults
            // still answer reads after a reset.
            keywordConfig.Clear();

            // initialize in memory file
            save();
        }

        /// <summary>
        /// Removes a key from the Configuration file.
        /// Must call Save to make it persistent.
        /// </summary>
        /// <param name="key"></param>
        public void remove(string key)
        {
            // After removal the getter falls back to the init value again, if one exists.
            keywordConfig.Remove(key);
        }

        /// <summary>
        /// Saves the configuration file to disk from the in-memory dictionary.
        /// </summary>
        public void save()
        {
            XDocument doc =                 
                new XDocument(
                    new XDeclaration("1.0", "UTF-8", "yes"),
                    new XElement("config")
                );                

            // write global elements
            doc.Root.Add(new XElement("keyword"));
            var keywordNode = doc.Descendants("keyword").FirstOrDefault();

            // Write out Control.Config entries
            foreach (var key in keywordConfig)
            {
                // XElement rejects names that are not valid XML names, so a key such as "my key"
                // or "1abc" throws here.
                XElement el = new XElement(key.Key, key.Value);                
                keywordNode.Add(el);
            }

            try
            {
                // StreamWriter replaces the whole file. Every save writes all current keys, not
                // just the changed one.
                using (var writer = new StreamWriter(fileName))
                {
                    doc.Save(writer);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Static method that allows you to set a single value
        /// and saves the configuration file.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void Set(string key, object value)
        {
            // Unlike the indexer, a null value is not mapped to an empty string here.
            theConfig.keywordConfig[key] = value.ToString();
            theConfig.save();
        }
    }
}
