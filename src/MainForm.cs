/*
 * Runs a whole update when the window first appears. It tests the connection, replaces the updater
 * itself if that is needed, and otherwise compares files and asks the user. It then ends the
 * listed processes, downloads a zip and extracts it over the program's folder. A failed connection
 * test, download or extraction stops the run with a status message. The updater object raises
 * Progress while it checks files, and that moves the bar. ApplyZip is used by both the program
 * update and the self-update.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Updater.Properties;

namespace Updater
{
    public partial class MainForm : Form
    {
        private updater update;
        /// <summary>
        /// This is the folder of the running assembly. Updates are extracted into it, and its
        /// folder name is put into the download question.
        /// </summary>
        private string AppFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public MainForm()
        {
            InitializeComponent();
            update = new updater();
            update.Progress += Update_Progress;
        }

        private void SetStatus(string text)
        {
            lblStatus.Text = text;
            // Everything runs synchronously on the UI thread inside the Shown handler, so the
            // label is repainted at once; otherwise the statuses in between would not show.
            lblStatus.Refresh();
        }

        private void Update_Progress(object sender, updater.ProgressEventArgs e)
        {
            // Maximum is reset from FileCount on every event and each event's Value is added to
            // the bar. For example, two files that each report 1 fill a bar whose maximum is 2.
            prgFiles.Maximum = update.FileCount;
            prgFiles.Increment((int)e.Value);
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            SetStatus(Resources.txtTestConnection);
            if (!update.TestConnection())
            {
                picConnection.Image = Resources.Network_Disconnected_icon;
                SetStatus(Resources.txtErrorConnect);
                return;
            }
            picConnection.Image = Resources.Network_Connected_icon;

            SetStatus(Resources.txtCheckUpdates);
            // When the updater itself needs an update, that update takes the place of the program
            // update for this run.
            if (update.UpdaterUpdateNeeded())
            {
                UpdateUpdater();
                return;
            }
            if (!update.UpdateNeeded())
            {
                SetStatus(Resources.txtVersionUpToDate);
                return;
            }

            foreach (updater.File file in update.Files)
            {
                lstFiles.Items.Add(file.path + file.file, 0);
            }
            SetStatus(Resources.txtUpdatesAvailable.Replace("%a", update.FileCount.ToString()));
            string question = Resources.txtDownloadUpdate.Replace("%a", Path.GetFileName(AppFolder));
            if (MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                SetStatus(Resources.txtUpdateCancelled);
                return;
            }

            SetStatus(Resources.txtKillingProcesses);
            // Processes are ended before the download and extraction, so that their files can be
            // overwritten.
            update.Killprocesses();
            // GetTempFileName creates an empty file, and DownloadZip writes the archive into it.
            string tempfile = Path.GetTempFileName();
            if (!update.DownloadZip(tempfile))
            {
                SetStatus(Resources.txtErrorConnect);
                return;
            }
            if (!ApplyZip(tempfile, AppFolder)) return;
            SetStatus(Resources.txtCleaning);
            System.IO.File.Delete(tempfile);
            SetStatus(Resources.txtUpdateDone);
        }

        private void UpdateUpdater()
        {
            string tempfile = Path.GetTempFileName();
            if (!update.DownloadUpdateZip(tempfile))
            {
                SetStatus(Resources.txtErrorConnect);
                return;
            }
            string exe = Path.Combine(AppFolder, "Updater.exe");
            // File.Delete does not throw when the .old file is absent, so the first self-update
            // works too.
            System.IO.File.Delete(exe + ".old"); //Windows can't overwrite a running program, but can rename it
            System.IO.File.Move(exe, exe + ".old");
            if (!ApplyZip(tempfile, AppFolder)) return;
            System.IO.File.Delete(tempfile);
            SetStatus(Resources.txtRestaring);
            // The newly extracted Updater.exe is started and this instance closes.
            Process.Start(exe);
            Close();
        }

        internal bool ApplyZip(string zipfile, string folder)
        {
            SetStatus(Resources.txtUnzipping);
            using (ZipArchive zip = ZipFile.OpenRead(zipfile))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // FullName keeps the folder part, so "docs/changes.txt" goes to
                    // folder/docs/changes.txt. The directory is created before the name check, so
                    // a folder-only entry still gets its directory.
                    string target = Path.Combine(folder, entry.FullName);
                    string dir = Path.GetDirectoryName(target);
                    if (!Directory.Exists(dir))
                    {
                        SetStatus(Resources.txtCreating);
                        try
                        {
                            Directory.CreateDirectory(dir);
                        }
                        catch (Exception)
                        {
                            SetStatus(Resources.txtErrorCreating.Replace("%s", dir));
                            return false;
                        }
                    }
                    if (entry.Name == "") continue; //A folder entry

                    SetStatus(Resources.txtPatching);
                    try
                    {
                        // Existing files are overwritten. The first entry that fails ends the
                        // loop, the entries already extracted stay in place, and the status names
                        // the entry that failed.
                        entry.ExtractToFile(target, true);
                    }
                    catch (Exception)
                    {
                        SetStatus(Resources.txtErrorCopying.Replace("%s", entry.Name));
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
