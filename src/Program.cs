/*
 * Checks for and fetches application updates by comparing a remote JSON file list with SHA-256
 * hashes of the files installed beside the running assembly. The constructor reads the base URL
 * from updater.ini. UpdateNeeded or UpdaterUpdateNeeded then downloads and parses a list into
 * RemoteFilelist, which FileCount, Files and the zip downloads read afterwards, so one of those
 * two must run first. UpdateNeeded hashes the install folder tree with GetFiles, which uses
 * MakeRelative, and counts differences in CompareFilelists. Program.Main only starts the MainForm
 * window.
 */
using System;
using System.Data;

using System.Security;
using System.Security.Policy;

using System.Security.Cryptography;

using System.Net;
using System.Net.Cache;

using System.IO;

using System.Reflection;
using System.Collections.Generic;

using System.Text;
using System.Text.RegularExpressions;


using System.Windows.Forms;
using System.Diagnostics;

namespace Updater
{
    public class updater
    {
        /// <summary>
        /// Raised once per remote entry during comparison, always with Value 1; MinValue and
        /// MaxValue are never set here.
        /// </summary>
        public event EventHandler<ProgressEventArgs> Progress;

        /// <summary>
        /// Always ends in '/', so appending the zip name forms a URL under it; UpdaterUpdateNeeded
        /// may replace it with the updater's own location.
        /// </summary>
        public String UpdateURL;
        /// <summary>
        /// Null until a list is parsed; the most recent call to UpdateNeeded or UpdaterUpdateNeeded
        /// wins.
        /// </summary>
        private updater.FileList RemoteFilelist;

        public string sFileList;

        /// <summary>
        /// Reads the whole file into memory and returns 64 lower-case hex characters, e.g. a byte
        /// 0x0A becomes "0a". Checksums are compared as case-sensitive strings, so remote lists
        /// need the same lower-case form.
        /// </summary>
        private static string ComputeSha256Hash(string filename)
        {
            byte[] byteData = System.IO.File.ReadAllBytes(filename);
            
            using (SHA256 sha256Hash = SHA256.Create())
            {
                byte[] bytes = sha256Hash.ComputeHash(byteData);
                
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Only its scheme and host are used, by TestConnection.
        /// </summary>
        private Uri UpdateURI;
        /// <summary>
        /// Install root with no trailing backslash; updater.ini, Updater.exe and the hashed tree
        /// are all located from here.
        /// </summary>
        private string IniPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); 

        public updater()
        {
            Ini config = new Ini(string.Format(@"{0}\updater.ini", IniPath));
            UpdateURL = config.GetString("General", "URL", "https://updates.raldefen.example/");

            // A base ending in "app" becomes "app/", so the zip is then fetched from
            // "app/Zip/updates.zip" rather than "appZip/updates.zip".
            if (!UpdateURL.EndsWith(@"/"))
            {
                UpdateURL += @"/";
            }

            // A malformed configured URL makes Uri throw, so construction fails.
            UpdateURI = new Uri(UpdateURL);

        }

        /// <summary>
        /// Requests the host root (path and port dropped) and succeeds only if the body is exactly
        /// "OK". It tries TLS 1.1/1.2, then TLS 1.0, then TLS 1.2 alone, moving on only when a
        /// request throws. SecurityProtocol is process-wide, so the last protocol set stays in
        /// force for every later WebClient call.
        /// </summary>
        public bool TestConnection()
        {

            //First test TLS 1.1/1.2
            
            bool success = true;
            string testresult = "";

            try
            {
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                WebClient client = new WebClient();

                string testdata= UpdateURI.Scheme + @"://" + UpdateURI.Host;
                testresult = client.DownloadString(testdata);
                
            }
            catch (Exception)
            {
                success = false;
            }
            if (success)
            {
                // A completed request with any other body ends the test here; the other protocols
                // are not tried.
                return (testresult == "OK");
            }

            //If that failed, try TLS 1.0 instead

            success = true;
            try
            {
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                WebClient client = new WebClient();

                string testdata = UpdateURI.Scheme + @"://" + UpdateURI.Host;
                testresult = client.DownloadString(testdata);

            }
            catch (Exception)
            {
                success = false;
            }
            if (success)
            {
                return (testresult == "OK"); 
            }
            
            //If that failed, try TLS 1.2 once more, never SSL3

            success = true;
            try
            {
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                WebClient client = new WebClient();

                string testdata = UpdateURI.Scheme + @"://" + UpdateURI.Host;
                testresult = client.DownloadString(testdata);

            }
            catch (Exception)
            {
                success = false;
            }
            if (success)
            {
                return (testresult == "OK"); 
            }

            // All three attempts threw.
            return false;
        }

        /// <summary>
        /// Returns true when at least one remote entry is missing locally or has a different hash;
        /// local files absent from the list do not count. Any failure, including download, parse or
        /// file read errors, is printed and reported as false.
        /// </summary>
        public bool UpdateNeeded()
        {
            if (!System.IO.File.Exists(string.Format(@"{0}\updater.ini", IniPath)))
                return false; //Don't update library installs

            try
            {
                WebClient client = new WebClient();
                client.Encoding = System.Text.Encoding.UTF8;

                // The list is fetched from the base URL itself, so the server must answer it with
                // the JSON list.
                string content = client.DownloadString(UpdateURL);
                RemoteFilelist = new updater.FileList(content);
                // Hashes every file under the install folder, subfolders and updater.ini included.
                updater.FileList localFilelist = GetFiles(IniPath, IniPath);

                return (CompareFilelists(RemoteFilelist, localFilelist)>0);
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message);
                return false;
            }
        }

        /// <summary>
        /// Hashes Updater.exe and compares it only with the first entry of the fixed updater list,
        /// ignoring that entry's name and path. RemoteFilelist is replaced even when no update is
        /// needed. A missing Updater.exe throws inside the try and yields false.
        /// </summary>
        public bool UpdaterUpdateNeeded()
        {
            string updateFile = "";

            if (UpdateURL.StartsWith("http://"))
            {
                updateFile = "http://updates.raldefen.example/Updater/";
            }
            else
            {
                updateFile = "https://updates.raldefen.example/Updater/";
            }

            try
            {
                WebClient client = new WebClient();
                client.Encoding = System.Text.Encoding.UTF8;
                string content = client.DownloadString(updateFile);
                RemoteFilelist = new updater.FileList(content);

                sFileList = content;


                string fname = string.Format(@"{0}\Updater.exe", IniPath);

                var file = new updater.File {
                    file = Path.GetFileName(fname),
                    path = IniPath,
                    checksum = ComputeSha256Hash(fname) 
                };

               if ((RemoteFilelist.Files.Count>0) && (RemoteFilelist.Files[0].checksum != file.checksum))
               {
                   // Points the later zip download at the updater's location.
                   UpdateURL = updateFile;
                   return true;
               }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Throws NullReferenceException if no list has been parsed yet.
        /// </summary>
        public int FileCount
        {
            get { return RemoteFilelist.Files.Count; }
        }

        /// <summary>
        /// Returns the live list, so changes by the caller alter RemoteFilelist.
        /// </summary>
        public List<File> Files
        {
            get { return RemoteFilelist.Files; }
        }

        public class ProgressEventArgs : EventArgs
        {
            public long Value { get; set; }
            public long MinValue { get; set; }
            public long MaxValue { get; set; }
        }

        /// <summary>
        /// Reads names from keys "1" to "9" of the Processes section and stops at the first empty
        /// one, so names after a gap are ignored. GetProcessesByName expects names without ".exe",
        /// and an exception from Kill is not caught here.
        /// </summary>
        internal void Killprocesses()
        {
            Ini config = new Ini(string.Format(@"{0}\updater.ini", IniPath));
            String processname = "";
            for (int i = 1; i < 10; i++)
            {
                 processname = config.GetString("Processes", i.ToString(),"");
                 if (processname == "") break;
                 Process[] p = Process.GetProcessesByName(processname);
                 foreach (Process pr in p)
                 {
                    pr.Kill();
                 }
            }
        }

        /// <summary>
        /// For each remote entry a linear Find looks for the same name and relative path, so the
        /// cost is remote count times local count. Example: remote "a.dll" at "\bin\" found locally
        /// with another hash counts 1.
        /// </summary>
        private int CompareFilelists(updater.FileList filelist, updater.FileList localFilelist)
        {
            int updatesNeeded = 0;
            foreach (updater.File rf in filelist.Files)
            {
                SendProgress(1);
                updater.File lf = localFilelist.Find(rf);
                if (lf == null)
                {
                    updatesNeeded++;
                    Console.WriteLine(string.Format("New file: {0}, {1}", rf.path, rf.file));
                }
                else if (lf.checksum != rf.checksum)
                {
                    Console.WriteLine(string.Format("Changed file: {0}", rf.file));
                    updatesNeeded++;
                }

            }
            return updatesNeeded;
        }
        
        private void SendProgress(long value)
        {
            if (Progress!=null)
            {
                ProgressEventArgs prg = new updater.ProgressEventArgs();
                prg.Value = value;
                Progress(this, prg);
            }
        }

        /// <summary>
        /// Any failure, including RemoteFilelist still being null inside the try, returns false; an
        /// existing tempfile is overwritten.
        /// </summary>
        internal bool DownloadZip(string tempfile)
        {
            WebClient client = new WebClient();

            try
            {
                client.DownloadFile(UpdateURL + RemoteFilelist.zip, tempfile);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Behaves exactly like DownloadZip.
        /// </summary>
        internal bool DownloadUpdateZip(string tempfile)
        {
            WebClient client = new WebClient();

            try
            {
                client.DownloadFile(UpdateURL + RemoteFilelist.zip, tempfile);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }


        private FileList GetFiles(string path, string root)
        {
            // The trailing backslash makes MakeRelative yield paths like "\bin\" for subfolders
            // and "\" for the root, the same form the parser produces from "/bin/" and "/".
            if (!path.EndsWith(@"\")) path = path + @"\";
            if (!root.EndsWith(@"\")) root = root + @"\";
            
            var result = new FileList();
            
            foreach (string d in Directory.GetDirectories(path))
            {

                if ((d == ".") || (d == "..")) continue;
                // Subfolder results come first and keep the same root, so every path stays
                // relative to the install folder.
                result.Add(GetFiles(d, root));
            }

            foreach (string f in Directory.GetFiles(path))
            {  
                string relpath = @"\" + updater.MakeRelative(root, path);
                updater.File file = new updater.File
                {
                    file = Path.GetFileName(f),
                    path = relpath,
                    checksum = ComputeSha256Hash(f)
                };
                result.Add(file);
            }
            return result;
        }



        /// <summary>
        /// Splits both paths on the separator, finds the longest common prefix case-insensitively,
        /// adds ".." for each remaining non-empty from-segment, then appends the remaining
        /// to-segments. Different roots or no common first segment return toPath unchanged.
        /// Example: "C:\App\" to "C:\App\bin\" shares "C:" and "App", the empty from-segment adds
        /// nothing, and "bin" plus an empty segment join to "bin\".
        /// </summary>
        public static string MakeRelative(string fromDirectory, string toPath)
        {
            if (fromDirectory == null)
                throw new ArgumentNullException("fromDirectory");
            if (toPath == null)
                throw new ArgumentNullException("toPath");
            if (Path.IsPathRooted(fromDirectory) && Path.IsPathRooted(toPath)) {
                if (string.Compare(Path.GetPathRoot(fromDirectory), Path.GetPathRoot(toPath), true) != 0)
                    return toPath;
            }
            List<string> relativePath = new List<string>();
            string[] fromDirectories = fromDirectory.Split(new char[] { Path.DirectorySeparatorChar });
            string[] toDirectories = toPath.Split(new char[] { Path.DirectorySeparatorChar });
            int length = Math.Min(fromDirectories.Length, toDirectories.Length);
            int lastCommonRoot = -1;
            // find common root
            for (int x = 0; x < length; x++)
            {
                if (string.Compare(fromDirectories[x], toDirectories[x], true) != 0)
                    break;
                lastCommonRoot = x;
            }
            if (lastCommonRoot == -1)
                return toPath;
            // add relative folders in from path
            for (int x = lastCommonRoot + 1; x < fromDirectories.Length; x++)
                if (fromDirectories[x].Length > 0)
                    relativePath.Add("..");
            // add to folders to path
            for (int x = lastCommonRoot + 1; x < toDirectories.Length; x++)
                relativePath.Add(toDirectories[x]);
            // create relative path
            return string.Join(Path.DirectorySeparatorChar.ToString(), relativePath);
        }


        [Serializable]
        public class File
        {
            public string file;
            public string path;
            public string checksum;

            public override string ToString()
            {
                return string.Format("file: {0}, path: {1}", file, path);
            }
        }

        /// <summary>
        /// zip is never changed by the parser, so every download uses UpdateURL plus
        /// "Zip/updates.zip".
        /// </summary>
        private class FileList
        {
          public List<File> Files
          {
              get { return files; }
          }

          public string zip = "Zip/updates.zip";
     
          private List<File> files = new List<File>();
  
          public FileList()
          {
  
          }

          /// <summary>
          /// Strips whitespace outside quoted strings so the regexes see compact text, and turns
          /// every backslash into '/'. inString toggles on each quote character.
          /// </summary>
          public FileList(string input)
          {
              bool inString = false;
              string json = "";

              for (int i = 0; i <= input.Length - 1; i++)
              {
                  char ch = input[i];
                  switch (ch)
                  {
                      case ' ':
                      case '\t':
                      case '\r':
                      case '\n':
                          if (inString)
                              json += ch;
                          break;
                      case '\\':
                          json += '/';
                          break;
                      case '"':
                          inString = !inString;
                          json += ch;
                          break;
                      default:
                          json += ch;
                          break;
                  }
              }
              // Greedy, so the capture runs from "files":[ to the last ']' in the text.
              Regex myRegex = new Regex("\"files\":\\[(.*)\\]");
              Match myMatch = myRegex.Match(json);


              if (myMatch.Success) {
                    String strFiles = myMatch.Groups[1].Value;
                    // Each brace pair without nested braces becomes one entry.
                    Regex myRegexData = new Regex("{([^}]*)}");
                    foreach (Match dataMatch in myRegexData.Matches(strFiles))
                    {
                        // Entries split on ',' and pairs on ':', with quotes removed, so a value
                        // keeps only the text before its first comma or colon. Unknown keys are
                        // ignored and missing keys leave null fields, yet the entry is still
                        // added. Example: {"file":"a.dll","path":"/bin/","checksum":"ab12"} gives
                        // a.dll at "\bin\" with checksum ab12.
                        String[] items = dataMatch.Groups[1].Value.Split(',');
                        var file = new File();
                        foreach (String item in items)
                        {
                            String[] keyvalue=item.Split(':');
                            if (keyvalue.Length >= 2)
                            {
                                String key = keyvalue[0].Replace("\"","");
                                String val = keyvalue[1].Replace("\"","");
                                    if (key=="file")
                                    {
                                        file.file = val;
                                    }
                                    else if (key == "checksum")
                                    {
                                        file.checksum = val;
                                    }
                                    else if (key == "path")
                                    {
                                        file.path = val.Replace('/','\\');
                                    }
                            }
                        }
                        files.Add(file);                        
                    }
              }
          }
  
          /// <summary>
          /// Appends another list's entries; GetFiles uses it to merge subfolder results.
          /// </summary>
          internal void Add(FileList fileList)
          {
              foreach (File f in fileList.files)
              {
                  Add(f);
              }
          }


          internal void Add(File file)
          {
              files.Add(file);
          }

          /// <summary>
          /// Returns the first entry whose name and path match exactly and case-sensitively, or
          /// null; with duplicates the first wins.
          /// </summary>
          internal File Find(File remotefile)
          {

              foreach (File f in files)
              {
                  if ((f.file == remotefile.file) && (f.path == remotefile.path))
                  {
                      return f;
                  }
              }
              return null;
          }
        }


    }

    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread; visual styles are
        /// enabled before MainForm creates any control, and Run returns when that form closes.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }

}
