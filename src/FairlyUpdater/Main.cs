/*
 * Keeps a local install in step with a remote version string. The constructor builds the version
 * and archive URLs and calls CheckForUpdate, which compares the version stored in the registry
 * with the downloaded one. On a mismatch, FairlyUpdate replaces the application folder with the
 * downloaded archive, records the version and checks again. On a match, Launcher.exe is started
 * and the form closes. The timer only turns the shared status field into label text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Updater.Utils;

namespace FairlyUpdater
{
    public partial class Main : Form
    {
        UpdaterStatus status;
        string rootPath, versionUrl, updateUrl, updateFilePath, version;

        public Main()
        {
            rootPath = AppDomain.CurrentDomain.BaseDirectory;
            // When the environment variable is set, it replaces the default base address for both
            // URLs.
            string updates = Environment.GetEnvironmentVariable("FAIRLYPLAY_UPDATES") ?? "https://updates.example/FairlyPlay";
            versionUrl = updates + "/main/Version.txt";
            updateUrl = updates + "/raw/main/Launcher.zip";
            updateFilePath = Path.Combine(rootPath, "updatefile.zip");
            InitializeComponent();
            // Runs before the form is shown, so the synchronous version download blocks
            // construction.
            CheckForUpdate();
        }

        enum UpdaterStatus
        {
            checking,
            updating,
            starting
        }

        public async void FairlyUpdate()
        {
            WebClient wc = new WebClient();
            try
            {
                wc.DownloadString(new Uri(versionUrl));
                await wc.DownloadFileTaskAsync(updateUrl, updateFilePath);
                wc.Dispose();
                // Opening the archive makes a corrupt or non-zip download throw here, before any
                // local file is deleted.
                ZipFile.OpenRead(updateFilePath).Dispose();

                string[] files = Directory.GetFiles(rootPath);
                string[] directories = Directory.GetDirectories(rootPath);
                foreach (var file in files)
                {
                    // Keeps the running executable and the downloaded archive. Every other
                    // top-level file and every subdirectory is removed.
                    if(file != Application.ExecutablePath && file != updateFilePath)
                    {
                        File.Delete(file);
                    }
                }
                foreach (var dir in directories)
                {
                    Directory.Delete(dir, true);
                }

                // Emptying the folder first matters because this ExtractToDirectory overload
                // throws when an extracted file already exists.
                await Task.Run(() => { ZipFile.ExtractToDirectory(updateFilePath, rootPath); });
                // Stores the string CheckForUpdate fetched, so the check that follows normally
                // finds a match and starts the launcher.
                WinReg.SetWinReg("_ver_FairlyPlay", version);
                await Task.Run(() => { File.Delete(updateFilePath); });
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Text);
                Close();
                return;
            }

            CheckForUpdate();
        }

        public void CheckForUpdate()
        {
            this.status = UpdaterStatus.checking;
            WebClient client = new WebClient();
            
            // A missing or empty value yields "0.0.0", which makes a fresh install update.
            string currentVersion = WinReg.GetWinReg("_ver_FairlyPlay", "0.0.0");
            try
            {
                version = client.DownloadString(versionUrl);
                client.Dispose();
            }
            catch (WebException e)
            {
                MessageBox.Show(e.Message, Text);
                Close();
                return;
            }

            // Exact string comparison, so any difference, even a trailing newline, triggers an
            // update.
            if (currentVersion != version)
            {
                this.status = UpdaterStatus.updating;
                FairlyUpdate();
            } 
            else
            {
                this.status = UpdaterStatus.starting;
                Process.Start(Path.Combine(rootPath, "Launcher.exe"));
                Close();
            }
        }

        /// <summary>
        /// With an interval of 1, this fires as often as the UI thread allows.
        /// </summary>
        private void ActionTimer_Tick(object sender, EventArgs e)
        {
            switch (status)
            {
                case UpdaterStatus.checking:
                    {
                        this.Status.Text = "Checking for Updates..";
                        break;
                    }
                case UpdaterStatus.updating:
                    {
                        this.Status.Text = "Updating FairlyPlay..";
                        break;
                    }
                case UpdaterStatus.starting:
                    {
                        this.Status.Text = "Starting FairlyPlay..";
                        break;
                    }
            }
        }
    }
}
