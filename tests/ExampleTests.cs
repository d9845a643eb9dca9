/*
 * Tests the example program end to end. Each test serves a feed for version 1.1 from a local
 * TestServer and starts the example with installed version 1.0. The tests then judge the example
 * by its console output and exit code. A program from the stubs folder stands in for the installer
 * opener, and its "xdg-open: path (N bytes)" line shows whether and what was opened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace TelraVan.Tests
{
    // Runs the example's own executable: on completion the updater ends every other process of its
    // name and exits, so these tests share one class and never run side by side.
    public class ExampleTests
    {
        /// <summary>
        /// Climbs four levels from the test output folder, such as
        /// tests/bin/Debug/&lt;framework&gt;/, to the folder that holds stubs.
        /// </summary>
        private static readonly string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        private static TestServer Serve(string installerUrl, Action<HttpListenerContext> download)
        {
            return new TestServer(context =>
            {
                if (context.Request.Url.AbsolutePath == "/update.xml")
                {
                    // The installer URL is relative, so the updater resolves it against the feed's
                    // location.
                    TestServer.Send(context, Encoding.UTF8.GetBytes(
                        "<update><version>1.1</version><url>" + installerUrl + "</url></update>"));
                    return;
                }
                download(context);
            });
        }

        private static Process StartExample(TestServer server, out string tempPath)
        {
            tempPath = Directory.CreateTempSubdirectory().FullName;
            // Assumes the example is built with the same configuration and framework layout as the
            // tests, since only the tests/bin segment is swapped.
            ProcessStartInfo start = new ProcessStartInfo(
                AppContext.BaseDirectory.Replace("/tests/bin/", "/example/bin/") + "UpdaterExample",
                server.Url + "update.xml update 1.0")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // Putting stubs first makes the stub's xdg-open win over any system one. The ':'
            // separator assumes a Unix PATH.
            start.Environment["PATH"] = Path.Combine(root, "stubs") + ":" + start.Environment["PATH"];
            // A fresh TMPDIR makes the child's temp path this directory, so downloads land where
            // the assertions expect them.
            start.Environment["TMPDIR"] = tempPath;
            return Process.Start(start);
        }

        private static string WaitForEnd(Process example)
        {
            // If the example doesn't close its output within 60 seconds, Result throws and the
            // test fails rather than hanging.
            string output = example.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(60)).Result;
            example.WaitForExit();
            Assert.Equal(0, example.ExitCode);
            return output;
        }

        [Fact]
        public void DownloadsInstallerAndOpensIt()
        {
            using TestServer server = Serve("files/Setup.msi", context => TestServer.Send(context, new byte[300000]));

            string output = WaitForEnd(StartExample(server, out string tempPath));

            // "100" on a line of its own shows that progress reached completion.
            Assert.Contains("\n100\n", output);
            Assert.Contains("xdg-open: " + tempPath + "/Setup.msi (300000 bytes)", output);
        }

        [Fact]
        public void SavesInstallerUnderTheRedirectedServersFileName()
        {
            using TestServer server = Serve("download", context =>
            {
                if (context.Request.Url.AbsolutePath == "/download")
                {
                    // The redirect chain is /download, then the absolute /files/moved, then the
                    // relative "latest", which resolves to /files/latest. That response then names
                    // the file through Content-Disposition.
                    context.Response.Redirect(context.Request.Url.GetLeftPart(UriPartial.Authority) + "/files/moved");
                    return;
                }
                if (context.Request.Url.AbsolutePath == "/files/moved")
                {
                    context.Response.Redirect("latest");
                    return;
                }
                context.Response.AddHeader("Content-Disposition", "attachment; filename=\"Named Setup.msi\"");
                TestServer.Send(context, new byte[1000]);
            });

            string output = WaitForEnd(StartExample(server, out string tempPath));

            // The saved name comes from Content-Disposition, not from any URL in the chain.
            Assert.Contains("xdg-open: " + tempPath + "/Named Setup.msi (1000 bytes)", output);
        }

        [Fact]
        public void CancelKeepsInstallerClosedAndAppRunning()
        {
            ManualResetEvent bodySent = new ManualResetEvent(false);
            using TestServer server = Serve("Setup.msi", context =>
            {
                // HEAD requests get only the length. A GET streams 10 chunks of 10000 bytes, 100
                // ms apart, so the body takes about a second.
                context.Response.ContentLength64 = 100000;
                if (context.Request.HttpMethod == "GET")
                {
                    for (int i = 0; i < 10; i++)
                    {
                        context.Response.OutputStream.Write(new byte[10000]);
                        Thread.Sleep(100);
                    }
                    bodySent.Set();
                }
            });
            Process example = StartExample(server, out _);

            string line;
            // Skips the prompt lines until the first progress number, which proves the download
            // has started before Enter cancels it.
            while ((line = example.StandardOutput.ReadLine()) != null && !int.TryParse(line, out _))
            {
            }
            Assert.NotNull(line);
            example.StandardInput.WriteLine();
            // One more Enter answers the "Press Enter to end" prompt.
            AssertGoesOnWithoutOpening(example, bodySent, "\n");
        }

        [Fact]
        public void FailedDownloadKeepsInstallerClosedAndAppRunning()
        {
            ManualResetEvent bodyBroken = new ManualResetEvent(false);
            using TestServer server = Serve("Setup.msi", context =>
            {
                context.Response.ContentLength64 = 100000;
                if (context.Request.HttpMethod == "GET")
                {
                    context.Response.OutputStream.Write(new byte[10000]);
                    // Abort breaks the connection after 10000 of the promised 100000 bytes.
                    context.Response.Abort();
                    bodyBroken.Set();
                }
            });

            // The first Enter reaches the cancel prompt, and the second ends the program.
            AssertGoesOnWithoutOpening(StartExample(server, out _), bodyBroken, "\n\n");
        }

        private static void AssertGoesOnWithoutOpening(Process example, ManualResetEvent bodyEnded, string enters)
        {
            // Waits for the server to finish or break the body. The 3-second pause then gives a
            // finishing updater time to exit, so a still-running process shows it did not.
            Assert.True(bodyEnded.WaitOne(TimeSpan.FromSeconds(30)));
            Thread.Sleep(3000);
            Assert.False(example.HasExited);
            example.StandardInput.Write(enters);

            Assert.DoesNotContain("xdg-open", WaitForEnd(example));
        }
    }
}
