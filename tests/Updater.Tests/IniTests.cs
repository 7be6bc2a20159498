/*
 * Checks that Ini skips comments, ignores the case of section and key names, falls back to the
 * default for an unknown key or section, and gives only defaults when the file does not exist.
 */
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests
{
    public class IniTests
    {
        [Fact]
        public void ReadsValuesWithNamesInAnyCase()
        {
            string file = Path.GetTempFileName();
            System.IO.File.WriteAllText(file, "; comment\n[General]\nURL = http://updates.test/App/\n[processes]\n1=app\n");
            var config = new Ini(file);

            Assert.Equal("http://updates.test/App/", config.GetString("General", "URL", "default"));
            Assert.Equal("app", config.GetString("PROCESSES", "1", ""));
            Assert.Equal("", config.GetString("Processes", "2", ""));
            Assert.Equal("default", config.GetString("Other", "URL", "default"));
            System.IO.File.Delete(file);
        }

        [Fact]
        public void MissingFileGivesDefaults()
        {
            var config = new Ini(Path.Combine(Path.GetTempPath(), "no-such-updater.ini"));

            Assert.Equal("default", config.GetString("General", "URL", "default"));
        }
    }
}
