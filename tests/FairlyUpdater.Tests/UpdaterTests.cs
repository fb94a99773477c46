/*
 * Runs the updater end to end against a local HttpListener that returns the version string for any
 * path and a zip holding Launcher.exe at the launcher path. The test sets FAIRLYPLAY_UPDATES to
 * the listener's base address. Each Start runs Main's assembly inside a separate AppDomain based
 * in a temp install folder, while the current directory is a second temp folder. The tests then
 * check the install files, the stored version and launcher.log. The Serve thread and the tests
 * share the request counter, the cut flag and the status seen during the download.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Updater.Utils;
using Xunit;

namespace FairlyUpdater.Tests
{
    /// <summary>
    /// Shares a non-parallel collection with WinRegTests, because both touch the registry and the
    /// process-wide current directory.
    /// </summary>
    [Collection("registry and current folder")]
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Body for every request except the zip, and the version a successful update must store.
        /// </summary>
        const string Served = "2.0.0";
        /// <summary>
        /// Launcher.exe beside the test assembly, zipped by Serve or copied in to pre-populate the
        /// install folder.
        /// </summary>
        static readonly string Launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe");
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Becomes the current directory, so relative files such as unrelated.txt and launcher.log
        /// land outside the install folder.
        /// </summary>
        readonly string elsewhere = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Kept so Dispose can restore the process-wide current directory.
        /// </summary>
        readonly string before = Directory.GetCurrentDirectory();
        readonly HttpListener server = new HttpListener();
        /// <summary>
        /// messages counts extra forms closed by Start and is not reset between runs, so a second
        /// run in one test expects 2.
        /// </summary>
        int zipRequests, messages;
        bool zipCut;
        string statusWhileDownloading;
        Updater updater;

        public UpdaterTests()
        {
            // Binding port 0 makes the OS pick a free loopback port, which is released and then
            // taken by the listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            // Background, so a thread blocked in GetContext cannot keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("FAIRLYPLAY_UPDATES", "http://127.0.0.1:" + port + "/FairlyPlay");
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(elsewhere);
            Directory.SetCurrentDirectory(elsewhere);
            // ApplicationBase makes BaseDirectory inside the new domain resolve to the install
            // folder.
            var domain = AppDomain.CreateDomain(folder, null, new AppDomainSetup { ApplicationBase = folder });
            // Updater derives from MarshalByRefObject, so this is a proxy, and every member call
            // executes in the other domain.
            updater = (Updater)domain.CreateInstanceFromAndUnwrap(typeof(Updater).Assembly.Location, typeof(Updater).FullName);
        }

        void Serve()
        {
            var zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after disposing the archive writes its
            // central directory, which ToArray then includes.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                archive.CreateEntryFromFile(Launcher, "Launcher.exe");
            while (server.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once the listener is stopped, which ends this thread.
                try { context = server.GetContext(); } catch (HttpListenerException) { return; }
                byte[] body = System.Text.Encoding.ASCII.GetBytes(Served);
                if (context.Request.Url.AbsolutePath == "/FairlyPlay/raw/main/Launcher.zip")
                {
                    zipRequests++;
                    // Holds the zip response for up to 100 × 100 ms = 10 s, polling until Main
                    // shows the updating status, so the test can assert that text.
                    for (int i = 0; i < 100 && statusWhileDownloading != "Updating FairlyPlay.."; i++)
                    {
                        Thread.Sleep(100);
                        statusWhileDownloading = updater.Status;
                    }
                    body = zip.ToArray();
                    // Halving drops the archive's end, where the zip central directory lives, so
                    // the download cannot be read as a zip.
                    if (zipCut) Array.Resize(ref body, body.Length / 2);
                }
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        // Runs in the updater's domain, based in the install folder; Mono's registry caches per domain.
        public class Updater : MarshalByRefObject
        {
            public string Version { get => WinReg.GetWinReg("_ver_FairlyPlay"); set => WinReg.SetWinReg("_ver_FairlyPlay", value); }
            public void Run() => AppDomain.CurrentDomain.ExecuteAssembly(typeof(Main).Assembly.Location);
            /// <summary>
            /// Null when no Main form is open, otherwise the text of its control named Status.
            /// </summary>
            public string Status => Application.OpenForms.OfType<Main>().FirstOrDefault()?.Controls["Status"].Text;
            public bool CloseMessage()
            {
                // Any open form that is not Main counts as a message; it is closed through Invoke
                // on its own UI thread.
                var message = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !(form is Main));
                message?.Invoke(new MethodInvoker(message.Close));
                return message != null;
            }
        }

        void Start()
        {
            Exception error = null;
            // The exception is captured here and asserted after the join, because an exception on
            // this thread would not reach xUnit.
            var thread = new Thread(() => { try { updater.Run(); } catch (Exception e) { error = e; } });
            // WinForms needs an STA thread, matching [STAThread] on Main.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits up to 600 × 100 ms = 60 s, and closes a message after each timed-out join so a
            // modal dialog cannot block the run.
            for (int i = 0; i < 600 && thread.IsAlive; i++)
                if (!thread.Join(100) && updater.CloseMessage()) messages++;
            Assert.False(thread.IsAlive, "the updater did not end");
            Assert.Null(error);
        }

        static void AssertLauncherStarted()
        {
            string log = "";
            // Polls up to 10 s for the launcher's line in launcher.log under the current folder.
            for (int i = 0; i < 100 && !log.Contains("FairlyPlay launcher started"); i++)
            {
                Thread.Sleep(100);
                if (File.Exists("launcher.log")) log = File.ReadAllText("launcher.log");
            }
            Assert.Contains("FairlyPlay launcher started", log);
        }

        [Fact]
        public void OlderVersionIsReplacedByTheServedOneThenLaunched()
        {
            updater.Version = "1.0.0";
            File.WriteAllText(Path.Combine(folder, "stale.txt"), "old");
            Directory.CreateDirectory(Path.Combine(folder, "stale"));
            // Written in the current folder to show that the update clears only the install
            // folder.
            File.WriteAllText("unrelated.txt", "kept");

            Start();

            Assert.Equal("Updating FairlyPlay..", statusWhileDownloading);
            Assert.False(File.Exists(Path.Combine(folder, "stale.txt")));
            Assert.False(Directory.Exists(Path.Combine(folder, "stale")));
            Assert.True(File.Exists(Path.Combine(folder, "Launcher.exe")));
            Assert.Equal(Served, updater.Version);
            // The downloaded archive must not remain in the install folder.
            Assert.False(File.Exists(Path.Combine(folder, "updatefile.zip")));
            Assert.True(File.Exists("unrelated.txt"));
            AssertLauncherStarted();
        }

        [Fact]
        public void CutDownloadOrNoServerKeepsTheInstallAndIsShown()
        {
            updater.Version = "1.0.0";
            File.Copy(Launcher, Path.Combine(folder, "Launcher.exe"));
            // The server now sends half the archive.
            zipCut = true;

            Start();

            Assert.Equal(1, messages);
            Assert.True(File.Exists(Path.Combine(folder, "Launcher.exe")));
            Assert.Equal("1.0.0", updater.Version);

            // With the server stopped, the second run cannot connect and must show one more
            // message.
            server.Stop();
            Start();
            Assert.Equal(2, messages);
        }

        [Fact]
        public void CurrentVersionLaunchesWithoutDownloading()
        {
            updater.Version = Served;
            File.Copy(Launcher, Path.Combine(folder, "Launcher.exe"));

            Start();

            Assert.Equal(0, zipRequests);
            AssertLauncherStarted();
        }

        public void Dispose()
        {
            // The current directory is restored before deletion, so the elsewhere folder is no
            // longer in use.
            server.Stop();
            Directory.SetCurrentDirectory(before);
            Directory.Delete(folder, true);
            Directory.Delete(elsewhere, true);
        }
    }
}
