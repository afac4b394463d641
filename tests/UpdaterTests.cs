/*
 * Runs the built AutoUpdate.exe end to end against a local HTTP server, then checks the files it
 * writes, their timestamps and the processes it starts or stops. The constructor builds a fresh
 * temporary tree with two folders: app, holding the updater plus copies of the file standin named
 * etp.exe and ETP_server_default.exe, and site, which the server serves from. Dispose deletes the
 * whole tree. Each test writes a manifest with Manifest and Entry, calls Run, and then inspects
 * the app folder through Read and the lines in standin.log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace AutoUpdate.Tests
{
    // Each test runs the built AutoUpdate.exe as a user does: in a folder of its own, under mono,
    // against an HTTP server on 127.0.0.1. The tests share one class so that they never run in parallel.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance gives every test its own tree, so files left by one test
        /// never reach another.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "autoupdate-" + Guid.NewGuid().ToString("N"));

        private readonly string dir;

        private readonly string site;

        /// <summary>
        /// The test output folder, where the built AutoUpdate.exe and the standin file are expected
        /// to be.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public UpdaterTests()
        {
            dir = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
            site = Directory.CreateDirectory(Path.Combine(root, "site")).FullName;
            File.Copy(Path.Combine(Bin, "AutoUpdate.exe"), Path.Combine(dir, "AutoUpdate.exe"));
            // Both process names get the same executable, and the log lines show which name was
            // started and with what arguments.
            foreach (string name in new[] { "etp.exe", "ETP_server_default.exe" })
            {
                File.Copy(Path.Combine(Bin, "standin"), Path.Combine(dir, name));
            }
            // The site also serves x.txt, so the ../x.txt entry can be downloaded; the first test
            // checks that it still lands nowhere outside the app folder.
            File.WriteAllText(Path.Combine(site, "a.txt"), "new a");
            File.WriteAllText(Path.Combine(site, "b.txt"), "new b");
            File.WriteAllText(Path.Combine(site, "x.txt"), "new x");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// The file attribute and the path element carry the same relative path; version may be
        /// empty.
        /// </summary>
        private static string Entry(string path, string version, string date)
        {
            return $"<name file=\"{path}\"><path>{path}</path><version>{version}</version><date>{date}</date></name>";
        }

        /// <summary>
        /// Replaces site/etp.xml with an update root holding the given entries in order.
        /// </summary>
        private void Manifest(params string[] entries)
        {
            File.WriteAllText(Path.Combine(site, "etp.xml"), "<?xml version=\"1.0\"?><update>" + string.Concat(entries) + "</update>");
        }

        /// <summary>
        /// Binding port 0 makes the OS choose an unused port, which is read back and released so
        /// HttpListener can take it.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Runs the updater with the command line "etp.exe|<server>|etp.xml|etp|" (or the one given)
        // and returns what the stand-ins logged.
        private string[] Run(string commandLine = null, bool serve = true)
        {
            // HttpListener prefixes must end with '/'.
            string url = $"http://127.0.0.1:{FreePort()}/";
            var listener = new HttpListener();
            // With serve false no prefix is added and the listener never starts, so the URL points
            // at a port nothing listens on.
            if (serve)
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // Maps the request path onto the site folder and answers 404 for anything missing;
                // GetContext throws once listener.Stop runs, and the empty catch then ends the
                // thread.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext context = listener.GetContext();
                            string file = Path.Combine(site, context.Request.Url.AbsolutePath.TrimStart('/'));
                            if (File.Exists(file))
                            {
                                byte[] body = File.ReadAllBytes(file);
                                context.Response.OutputStream.Write(body, 0, body.Length);
                            }
                            else
                            {
                                context.Response.StatusCode = 404;
                            }
                            context.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }
            // The whole command line goes in as one quoted argument; by default it has four
            // '|'-separated fields and a trailing '|': the program to start, the server URL, the
            // manifest name and etp.
            var info = new ProcessStartInfo("mono", $"AutoUpdate.exe \"{commandLine ?? $"etp.exe|{url}|etp.xml|etp|"}\"")
            {
                WorkingDirectory = dir,
                UseShellExecute = false
            };
            // Fixes the locale the updater runs under, so parsing the manifest's day.month.year
            // dates does not depend on the machine running the tests.
            info.EnvironmentVariables["LANG"] = "ru_RU.UTF-8";
            using (Process updater = Process.Start(info))
            {
                bool exited = updater.WaitForExit(60000);
                if (serve)
                {
                    // Stopped before the assertion, so a timeout still ends the server thread.
                    listener.Stop();
                }
                Assert.True(exited, "the updater did not exit by itself");
            }
            // Gives programs the updater launched time to start and log before every etp or
            // ETP_server_default process is killed, including any the test started itself.
            Thread.Sleep(500);
            foreach (Process standIn in Process.GetProcessesByName("etp").Concat(Process.GetProcessesByName("ETP_server_default")))
            {
                standIn.Kill();
            }
            string log = Path.Combine(dir, "standin.log");
            // An empty array means nothing was started.
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        private string Read(string name)
        {
            string file = Path.Combine(dir, name);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        [Fact]
        public void UpdateBringsTheFilesStampsTheirDatesAndStartsTheApplication()
        {
            // A date-only entry, one with a version, and one whose path climbs out of the app
            // folder.
            Manifest(Entry("a.txt", "", "20.11.2026 10:00:00"), Entry("b.txt", "1.0.0.1", "21.11.2026 12:30:00"), Entry("../x.txt", "", "22.11.2026 10:00:00"));

            string[] log = Run();

            Assert.Equal("new a", Read("a.txt"));
            Assert.Equal("new b", Read("b.txt"));
            // The manifest date, read as day, month, year and time, must become the file's UTC
            // last-write time exactly.
            Assert.Equal(new DateTime(2026, 11, 20, 10, 0, 0), File.GetLastWriteTimeUtc(Path.Combine(dir, "a.txt")));
            Assert.Equal(new DateTime(2026, 11, 21, 12, 30, 0), File.GetLastWriteTimeUtc(Path.Combine(dir, "b.txt")));
            Assert.False(File.Exists(Path.Combine(root, "x.txt")));
            // The downloaded manifest must not remain in the app folder.
            Assert.Null(Read("etp.xml"));
            // The server was not running, so only etp.exe /Login is started.
            Assert.Equal(new[] { "etp.exe /Login" }, log);
        }

        [Fact]
        public void RunningApplicationAndServersAreStoppedAndTheDefaultServerStartedAgain()
        {
            Manifest(Entry("a.txt", "", "20.11.2026 10:00:00"));
            // The test starts both programs itself, so the first two log lines are its own, and
            // Skip(2) leaves only what the updater started.
            Process app = Process.Start(Path.Combine(dir, "etp.exe"));
            Process server = Process.Start(Path.Combine(dir, "ETP_server_default.exe"));
            Thread.Sleep(300);

            string[] log = Run();

            Assert.True(app.HasExited);
            Assert.True(server.HasExited);
            // The updater must stop both, then start ETP_server_default.exe without arguments
            // before etp.exe /Login.
            Assert.Equal(new[] { "ETP_server_default.exe", "etp.exe /Login" }, log.Skip(2));
        }

        [Fact]
        public void WithEtpIniTheSecondPassEndsAndTheFilesStillCome()
        {
            // The third line of etp.ini carries a host and port; the test only requires that the
            // run finishes and the file still arrives.
            File.WriteAllLines(Path.Combine(dir, "etp.ini"), new[] { "", "", "127.0.0.1:1" });
            Manifest(Entry("a.txt", "", "20.11.2026 10:00:00"));

            string[] log = Run();

            Assert.Equal("new a", Read("a.txt"));
            Assert.Equal(new[] { "etp.exe /Login" }, log);
        }

        [Fact]
        public void AnExistingFileIsFetchedOnlyWhenItsVersionIsHigherOrItsDateLater()
        {
            // All four files exist locally with the same content and the same last-write time, so
            // only the manifest's version and date decide.
            foreach (string name in new[] { "a.txt", "b.txt", "c.txt", "d.txt" })
            {
                File.WriteAllText(Path.Combine(dir, name), "old");
                File.WriteAllText(Path.Combine(site, name), "new");
                File.SetLastWriteTimeUtc(Path.Combine(dir, name), new DateTime(2026, 11, 15));
            }
            Manifest(Entry("a.txt", "", "20.11.2026 10:00:00"), Entry("b.txt", "", "10.11.2026 10:00:00"),
                Entry("c.txt", "1.0", "10.11.2026 10:00:00"), Entry("d.txt", "0.0.0.0", "10.11.2026 10:00:00"));

            Run();

            Assert.Equal(new[] { "new", "old", "new", "old" }, new[] { "a.txt", "b.txt", "c.txt", "d.txt" }.Select(Read));
        }

        [Theory]
        [InlineData("unreachable")]
        [InlineData("not xml")]
        [InlineData("three parts")]
        public void OnErrorsNoFileIsWrittenAndTheApplicationStillStarts(string error)
        {
            // A leftover etp.xml must be replaced or removed even when the run fails.
            File.WriteAllText(Path.Combine(dir, "etp.xml"), "left from an earlier run");
            Manifest(Entry("a.txt", "", "20.11.2026 10:00:00"));
            if (error == "not xml")
            {
                // A truncated document that does not parse as XML.
                File.WriteAllText(Path.Combine(site, "etp.xml"), "<update><name file=");
            }

            // "three parts" drops the last field and the trailing '|'; "unreachable" runs with no
            // server listening.
            string[] log = error == "three parts" ? Run("etp.exe|http://127.0.0.1:1/|etp.xml") : Run(serve: error != "unreachable");

            Assert.Null(Read("a.txt"));
            Assert.NotEqual("left from an earlier run", Read("etp.xml"));
            Assert.Equal(new[] { "etp.exe /Login" }, log);
        }
    }
}
