/*
 * Checks XConfig against temporary XML files. Values in the file beat the initial values passed
 * in, and written values persist and are read back by a fresh instance. A missing or unreadable
 * file is replaced by a skeleton, and getConfig uses config.xml beside the program and makes it
 * the shared config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using XMLconfigLib;
using Xunit;

// Headset, Grader and the tests share XConfig.theConfig and the working folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ConfigTests
    {
        static string tempFile()
        {
            // A unique name for each call keeps the tests from reading each other's files.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
        }

        [Fact]
        public void FileValuesWinAndSavedValuesAreReadBack()
        {
            string file = tempFile();
            File.WriteAllText(file, "<config><keyword><!-- the headset --><port>COM7</port></keyword></config>");
            var init = new Dictionary<string, object> { { "port", "COM3" }, { "speed", 5 } };
            var config = new XConfig(file, init);
            // newFile stays false because the file parsed, even with a comment inside keyword.
            Assert.False(config.newFile);
            Assert.Equal("COM7", config["port"]);
            // Initial values come back as strings, so the int 5 reads as "5"; an unknown key gives
            // null.
            Assert.Equal("5", config["speed"]);
            Assert.Null(config["none"]);

            config["speed"] = "9";
            // Both the indexer and the static Set reach this file, as the fresh reread shows.
            XConfig.Set("name", "run1");
            var again = new XConfig(file, init);
            Assert.Equal("9", again["speed"]);
            Assert.Equal("run1", again["name"]);
            Assert.Equal("COM7", again["port"]);

            again.remove("port");
            // Once removed from the file, the key falls back to its initial value.
            Assert.Equal("COM3", again["port"]);
            File.Delete(file);
        }

        [Fact]
        public void MissingOrInvalidFileIsRewrittenAsSkeleton()
        {
            string file = tempFile();
            var config = new XConfig(file, null);
            Assert.True(config.newFile);
            Assert.Contains("<keyword", File.ReadAllText(file));

            File.WriteAllText(file, "not xml");
            config = new XConfig(file, new Dictionary<string, object> { { "a", 1 } });
            // Text that is not XML counts as a new file and is overwritten, so its old content is
            // gone.
            Assert.True(config.newFile);
            Assert.Equal("1", config["a"]);
            Assert.DoesNotContain("not xml", File.ReadAllText(file));
            File.Delete(file);
        }

        [Fact]
        public void AsListDropsEmptyEntries()
        {
            // Empty entries are dropped, but spaces around the other entries are kept.
            Assert.Equal(new List<string> { "a", " b" }, XConfig.asList("a,, b,"));
        }

        [Fact]
        public void GetConfigUsesConfigXmlInProgramFolder()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml");
            // Deleted first so that getConfig must create the file itself.
            File.Delete(file);
            XConfig config = XConfig.getConfig();
            Assert.Same(config, XConfig.theConfig);
            Assert.Equal(file, config.fileName);
            Assert.True(File.Exists(file));
            // For a key not yet present, addInitValue returns the value given.
            Assert.Equal("x", config.addInitValue("made", "x"));
        }
    }
}
