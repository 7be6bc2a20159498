/*
 * Runs updater against the local server, which is reached by setting the static web proxy to it,
 * so requests for the ini's host go there. Each test starts with updater.ini naming the "App"
 * release and local copies of app.txt and appsub/data.txt that match the server. A test then
 * changes one side to force a different answer. Everything sits in the test output folder next to
 * Updater.exe, and Dispose removes the ini and the local files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Xunit;

namespace Updater.Tests
{
    // The updater class as the program uses it, against the stand-in update server.
    public class UpdaterTests : IClassFixture<UpdateServer>, IDisposable
    {
        private readonly UpdateServer server;
        private readonly string folder = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string ini;

        public UpdaterTests(UpdateServer server)
        {
            this.server = server;
            ini = Path.Combine(folder, "updater.ini");
            // The proxy is static and shared, so it is set again for every test; this undoes the
            // test that points it at a dead port.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", server.Port);
            WriteIni("[General]\nURL=http://updates.test/App\n");
            server.Write("App", "app.txt", "version 2");
            server.Write("App", Path.Combine("appsub", "data.txt"), "data 2");
            WriteLocal("app.txt", "version 2");
            WriteLocal(Path.Combine("appsub", "data.txt"), "data 2");
        }

        public void Dispose()
        {
            System.IO.File.Delete(ini);
            System.IO.File.Delete(Path.Combine(folder, "app.txt"));
            Directory.Delete(Path.Combine(folder, "appsub"), true);
        }

        private void WriteIni(string content)
        {
            System.IO.File.WriteAllText(ini, content);
        }

        private void WriteLocal(string file, string content)
        {
            string path = Path.Combine(folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, content);
        }

        [Fact]
        public void TestConnectionReachesTheServer()
        {
            Assert.True(new updater().TestConnection());
        }

        [Fact]
        public void TestConnectionFailsWhereNothingAnswers()
        {
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", UpdateServer.FreePort());

            Assert.False(new updater().TestConnection());
            // When the connection test fails, it must also leave Ssl3 out of the enabled
            // protocols.
            Assert.False(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3));
        }

        [Fact]
        public void NoUpdateWhenAllFilesMatch()
        {
            var update = new updater();
            int progress = 0;
            // Each checked file raises Progress with a value of 1, so the two matching files add
            // up to 2.
            update.Progress += (sender, e) => progress += (int)e.Value;

            Assert.False(update.UpdateNeeded());
            Assert.Equal(2, progress);
        }

        [Fact]
        public void UpdateNeededForAChangedOrMissingFile()
        {
            WriteLocal(Path.Combine("appsub", "data.txt"), "data 1");
            Assert.True(new updater().UpdateNeeded());

            System.IO.File.Delete(Path.Combine(folder, "appsub", "data.txt"));
            // A local file with changed content and a missing local file each count as needing an
            // update.
            Assert.True(new updater().UpdateNeeded());
        }

        [Fact]
        public void NoUpdateWithoutUpdaterIni()
        {
            WriteLocal("app.txt", "version 1");
            System.IO.File.Delete(ini);

            // Without updater.ini no update is reported, even though app.txt differs from the
            // server copy.
            Assert.False(new updater().UpdateNeeded());
        }

        [Fact]
        public void UpdaterUpdateNeededWhenItsOwnExeDiffers()
        {
            server.Write("Updater", "Updater.exe", "another build");
            var update = new updater();

            Assert.True(update.UpdaterUpdateNeeded());
            // The updater's own files come from an "Updater" release on a host other than the
            // ini's URL.
            Assert.Equal("http://updates.raldefen.example/Updater/", update.UpdateURL);

            // Copying the local Updater.exe to the server makes the two identical, so the check
            // becomes false.
            System.IO.File.Copy(Path.Combine(folder, "Updater.exe"), Path.Combine(server.Releases, "Updater", "Updater.exe"), true);
            Assert.False(new updater().UpdaterUpdateNeeded());
        }

        [Fact]
        public void DownloadZipHoldsTheRelease()
        {
            var update = new updater();
            // UpdateNeeded runs first, in the same order MainForm uses. The zip entries use "/"
            // separators and cover both release files.
            update.UpdateNeeded();
            string zip = Path.GetTempFileName();

            Assert.True(update.DownloadZip(zip));
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                Assert.Equal(new[] { "app.txt", "appsub/data.txt" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
            }
            System.IO.File.Delete(zip);
        }

        [Fact]
        public void DownloadZipFailsWhenTheServerHasNone()
        {
            WriteIni("[General]\nURL=http://updates.test/Gone/\n");
            server.Write("Gone", "app.txt", "version 2");
            var update = new updater();
            update.UpdateNeeded();
            // The release is removed after UpdateNeeded has seen it, so only the download finds it
            // missing.
            Directory.Delete(Path.Combine(server.Releases, "Gone"), true);

            Assert.False(update.DownloadZip(Path.GetTempFileName()));
        }

        [Fact]
        public void KillprocessesEndsTheListedProcess()
        {
            // The name includes this process's id so that no unrelated process shares it.
            // /bin/sleep is copied under that name so that a process with the listed name stays
            // alive for 60 seconds.
            string name = "upd" + Process.GetCurrentProcess().Id;
            string copy = Path.Combine(Path.GetTempPath(), name);
            System.IO.File.Copy("/bin/sleep", copy, true);
            Process process = Process.Start(copy, "60");
            WriteIni("[Processes]\n1=" + name + "\n");

            new updater().Killprocesses();

            // Allows five seconds for Killprocesses to end the process.
            Assert.True(process.WaitForExit(5000));
            System.IO.File.Delete(copy);
        }
    }
}
