using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Updater.Tests
{
    // Starts stubs/update_server.py on a free loopback port, serving release folders that the tests write.
    public sealed class UpdateServer : IDisposable
    {
        public readonly int Port = FreePort();
        public readonly string Releases = Path.Combine(Path.GetTempPath(), "releases-" + Guid.NewGuid().ToString("N"));
        private readonly Process server;

        public UpdateServer()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Each step moves to the parent folder. TrimEnd removes a trailing separator so that
            // GetDirectoryName goes up a level instead of returning the same folder. If no
            // ancestor holds the script, root becomes null and Path.Combine throws.
            while (!System.IO.File.Exists(Path.Combine(root, "stubs", "update_server.py")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Releases);
            server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(root, "stubs", "update_server.py"), Port, Releases)) { UseShellExecute = false });
            // Polls up to 100 times, 100 ms apart, which is about ten seconds, before giving up.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("The update server did not start");
        }

        /// <summary>
        /// Port 0 lets the operating system pick a free port, and the listener is stopped so that
        /// the server can bind to it. UpdaterTests also uses this method to get a port where
        /// nothing listens.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Write(string release, string file, string content)
        {
            string path = Path.Combine(Releases, release, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, content);
        }

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(Releases, true);
        }
    }
}
