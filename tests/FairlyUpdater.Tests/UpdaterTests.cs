using System;
using System.Collections.Concurrent;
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
    [Collection("registry and current folder")]
    public class UpdaterTests : IDisposable
    {
        const string Served = "2.0.0";
        static readonly string Launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe");
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string before = Directory.GetCurrentDirectory();
        readonly HttpListener server = new HttpListener();
        int zipRequests;
        string statusWhileDownloading;

        public UpdaterTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("FAIRLYPLAY_UPDATES", "http://127.0.0.1:" + port + "/FairlyPlay");
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
        }

        void Serve()
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                archive.CreateEntryFromFile(Launcher, "Launcher.exe");
            while (server.IsListening)
            {
                HttpListenerContext context;
                try { context = server.GetContext(); } catch (HttpListenerException) { return; }
                byte[] body = System.Text.Encoding.ASCII.GetBytes(Served);
                if (context.Request.Url.AbsolutePath == "/FairlyPlay/raw/main/Launcher.zip")
                {
                    zipRequests++;
                    for (int i = 0; i < 100 && statusWhileDownloading != "Updating FairlyPlay.."; i++)
                    {
                        Thread.Sleep(100);
                        statusWhileDownloading = Application.OpenForms.Cast<Form>().FirstOrDefault()?.Controls["Status"].Text;
                    }
                    body = zip.ToArray();
                }
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        // Mono's Windows Forms posts every await's continuation to the first thread that used it,
        // so all starts share one STA thread, as all would in the program.
        static readonly BlockingCollection<Action> starts = new BlockingCollection<Action>();

        static UpdaterTests()
        {
            var thread = new Thread(() => { foreach (var start in starts.GetConsumingEnumerable()) start(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        static void Start()
        {
            Exception error = null;
            var ended = new ManualResetEventSlim();
            starts.Add(() =>
            {
                try { typeof(Main).Assembly.EntryPoint.Invoke(null, null); }
                catch (Exception e) { error = e; }
                ended.Set();
            });
            Assert.True(ended.Wait(60000), "the updater did not end");
            Assert.Null(error);
        }

        static void AssertLauncherStarted()
        {
            string log = "";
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
            WinReg.SetWinReg("_ver_FairlyPlay", "1.0.0");
            File.WriteAllText("stale.txt", "old");
            Directory.CreateDirectory("stale");

            Start();

            Assert.Equal("Updating FairlyPlay..", statusWhileDownloading);
            Assert.False(File.Exists("stale.txt"));
            Assert.False(Directory.Exists("stale"));
            Assert.True(File.Exists("Launcher.exe"));
            Assert.Equal(Served, WinReg.GetWinReg("_ver_FairlyPlay"));
            Assert.False(File.Exists("updatefile.zip"));
            AssertLauncherStarted();
        }

        [Fact]
        public void CurrentVersionLaunchesWithoutDownloading()
        {
            WinReg.SetWinReg("_ver_FairlyPlay", Served);
            File.Copy(Launcher, "Launcher.exe");

            Start();

            Assert.Equal(0, zipRequests);
            AssertLauncherStarted();
        }

        public void Dispose()
        {
            server.Stop();
            Directory.SetCurrentDirectory(before);
            Directory.Delete(folder, true);
        }
    }
}
