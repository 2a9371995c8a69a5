/*
 * End-to-end tests run the built program as its own process against feeds served locally, then
 * check the merged feed it serves, its log lines and its exit code. ProgramRun prepares a
 * temporary folder holding the build output and a settings file, serves the source feeds from a
 * background thread, and starts the program with its stdout and stderr gathered into one list
 * under a lock. Tests poll through WaitFor, which fails after 30 seconds and prints the gathered
 * output. Dispose kills the process tree, stops the listener, which ends the serving thread, and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace rssWeave.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void WeavesTheFirstItemsOfEachSourceAndServesTheMerge()
        {
            // With a limit of 2, a.xml's three items are cut to A1 and A2 and b.xml's single B1 is
            // kept, so the expected titles are A1, A2, B1 in that order.
            using var run = new ProgramRun(2, ("a.xml", Feed("A1", "A2", "A3")), ("b.xml", Feed("B1")));
            // The constructor deletes any rssWeave.xml copied from the build, so this file
            // appearing means this run has written it.
            run.WaitFor(() => File.Exists(Path.Combine(run.Folder, "rssWeave.xml")));

            var (status, body) = run.Get();

            Assert.Equal(HttpStatusCode.OK, status);
            XElement channel = XDocument.Parse(body).Root.Element("channel");
            Assert.Equal("rssWeave Feed", (string)channel.Element("title"));
            Assert.Equal(run.Url, (string)channel.Element("link"));
            Assert.Equal(new[] { "A1", "A2", "B1" }, channel.Elements("item").Select(item => (string)item.Element("title")));

            // Requests more often than refreshDelay don't hold the next update back.
            run.Feeds["/b.xml"] = Feed("B2");
            // Each Get is a fresh request, so polling sees the new body as soon as the program
            // fetches the changed source again.
            run.WaitFor(() => run.Get().Body.Contains("B2"));
        }

        [Fact]
        public void FailedUpdateWarnsOfAnEmptySourceLogsAnErrorAndServesNoFeed()
        {
            // A null body makes the listener answer 404 for missing.xml, while empty.xml is valid
            // RSS with no items.
            using var run = new ProgramRun(10, ("empty.xml", Feed()), ("missing.xml", null));
            run.WaitFor(() => run.Lines.Any(line => line.StartsWith("ERROR")));

            Assert.Contains(run.Lines, line => line.StartsWith("WARN") && line.Contains("No results found for " + run.SourceUrl + "empty.xml"));
            // No merged feed was written after the failed update, so the program's url answers
            // 404.
            Assert.Equal(HttpStatusCode.NotFound, run.Get().Status);
        }

        [Fact]
        public void MissingSettingsLogsFatalAndExitsNonZero()
        {
            // A null limit leaves the folder without a settings file.
            using var run = new ProgramRun(null);
            run.WaitFor(() => run.Process.HasExited);
            // The parameterless WaitForExit also waits for the redirected output handlers to
            // finish, so Lines then holds every line.
            run.Process.WaitForExit();

            Assert.NotEqual(0, run.Process.ExitCode);
            Assert.Contains(run.Lines, line => line.StartsWith("FATAL"));
        }

        /// <summary>
        /// Each title becomes an item whose title and guid are both that title; with no titles the
        /// channel has no items.
        /// </summary>
        static string Feed(params string[] titles) =>
            new XElement("rss", new XAttribute("version", "2.0"),
                new XElement("channel", new XElement("title", "source"),
                    titles.Select(title => new XElement("item", new XElement("title", title), new XElement("guid", title))))).ToString();
    }

    /// <summary>
    /// Runs the built program as its users do, with `dotnet rssWeave.dll` in a fresh folder, and
    /// serves the given source feeds (a null body answers 404) from this test's own listener. The
    /// program updates every second.
    /// </summary>
    sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// Two separate free ports: one for the program's url and one for the source listener.
        /// </summary>
        public readonly string Url = $"http://localhost:{FreePort()}/";
        public readonly string SourceUrl = $"http://localhost:{FreePort()}/";
        public readonly string Folder = Directory.CreateTempSubdirectory("rssWeave").FullName;
        public readonly Process Process;
        readonly HttpListener sources = new HttpListener();
        readonly List<string> lines = new List<string>();
        /// <summary>
        /// Keys carry a leading slash so they match the request's AbsolutePath in Serve.
        /// </summary>
        public readonly Dictionary<string, string> Feeds;

        /// <param name="sourceFeedLimit">null leaves the folder without rssWeaveSettings.xml</param>
        public ProgramRun(long? sourceFeedLimit, params (string Name, string Body)[] feeds)
        {
            // Copying the build output lets `dotnet rssWeave.dll` run from Folder as its working
            // directory.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            // A build copies along any rssWeave.xml and rssWeaveSettings.xml beside rssWeave.dll.
            File.Delete(Path.Combine(Folder, "rssWeave.xml"));
            string settings = Path.Combine(Folder, "rssWeaveSettings.xml");
            File.Delete(settings);
            if (sourceFeedLimit != null)
                new XElement("rssWeave", new XElement("url", Url),
                    new XElement("feeds", feeds.Select(feed => new XElement("feed", SourceUrl + feed.Name))),
                    new XElement("refreshDelay", 1), new XElement("sourceFeedLimit", sourceFeedLimit)).Save(settings);

            sources.Prefixes.Add(SourceUrl);
            sources.Start();
            // A source named a.xml is requested at SourceUrl + "a.xml", whose AbsolutePath is
            // "/a.xml".
            Feeds = feeds.ToDictionary(feed => "/" + feed.Name, feed => feed.Body);
            // A background thread does not keep the test host alive once the tests are done.
            new Thread(Serve) { IsBackground = true }.Start();

            Process = new Process { StartInfo = new ProcessStartInfo("dotnet", "rssWeave.dll") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true } };
            // Handlers run on other threads, hence the lock; a null Data marks the end of a
            // stream.
            DataReceivedEventHandler collect = (_, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
            Process.OutputDataReceived += collect;
            Process.ErrorDataReceived += collect;
            Process.Start();
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        public string[] Lines { get { lock (lines) return lines.ToArray(); } }

        public void WaitFor(Func<bool> condition)
        {
            // Checks every 100 ms; the Assert throws once 30 seconds pass, ending the test with
            // the output seen so far.
            for (var watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(100))
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out; output:\n" + string.Join("\n", Lines));
        }

        /// <summary>GETs the settings' url, retrying until the program listens.</summary>
        public (HttpStatusCode Status, string Body) Get()
        {
            using var client = new HttpClient();
            HttpResponseMessage response = null;
            WaitFor(() => {
                // Blocking on .Result wraps connection errors in AggregateException, which means
                // the program is not listening yet; error statuses such as 404 do not throw and
                // are returned.
                try { response = client.GetAsync(Url).Result; return true; }
                catch (AggregateException) { return false; }
            });
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        void Serve()
        {
            try {
                while (true) {
                    // GetContext blocks until a request arrives and throws once Dispose stops the
                    // listener.
                    HttpListenerContext context = sources.GetContext();
                    if (Feeds.TryGetValue(context.Request.Url.AbsolutePath, out string body) && body != null)
                        context.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(body));
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch (Exception) { } // the listener was stopped
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read back and then released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill(true) also ends child processes of the program.
            if (!Process.HasExited) Process.Kill(true);
            Process.WaitForExit();
            sources.Stop();
            Directory.Delete(Folder, true);
        }
    }
}
