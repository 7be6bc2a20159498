/*
 * Tests ApplyZip against a scratch folder that holds readme.txt with "version 1", and a zip that
 * replaces that file and adds docs/changes.txt. xUnit builds a new instance for each test, so
 * every test gets a fresh folder and zip, and Dispose removes them. The second test puts a
 * directory where readme.txt should be, so extraction fails and the status label must name that
 * entry.
 */
using System;
using System.IO;
using System.IO.Compression;
using Updater.Properties;
using Xunit;

namespace Updater.Tests
{
    public class MainFormTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "app-" + Guid.NewGuid().ToString("N"));
        private readonly string zip = Path.GetTempFileName();

        public MainFormTests()
        {
            Directory.CreateDirectory(folder);
            System.IO.File.WriteAllText(Path.Combine(folder, "readme.txt"), "version 1");
            // GetTempFileName has already created the file, and Create mode needs a new path, so
            // the file is deleted first.
            System.IO.File.Delete(zip);
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("readme.txt").Open()))
                    writer.Write("version 2");
                using (var writer = new StreamWriter(archive.CreateEntry("docs/changes.txt").Open()))
                    writer.Write("changes");
            }
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
            System.IO.File.Delete(zip);
        }

        [Fact]
        public void ApplyZipReplacesFilesAndCreatesFolders()
        {
            using (var form = new MainForm())
            {
                Assert.True(form.ApplyZip(zip, folder));
            }
            Assert.Equal("version 2", System.IO.File.ReadAllText(Path.Combine(folder, "readme.txt")));
            Assert.Equal("changes", System.IO.File.ReadAllText(Path.Combine(folder, "docs", "changes.txt")));
        }

        [Fact]
        public void ApplyZipShowsAFileThatCannotBeWritten()
        {
            System.IO.File.Delete(Path.Combine(folder, "readme.txt"));
            // Extracting onto a directory throws, and ApplyZip catches that and reports it.
            Directory.CreateDirectory(Path.Combine(folder, "readme.txt"));

            using (var form = new MainForm())
            {
                Assert.False(form.ApplyZip(zip, folder));
                Assert.Equal(Resources.txtErrorCopying.Replace("%s", "readme.txt"), form.lblStatus.Text);
            }
        }
    }
}
