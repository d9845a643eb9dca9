using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace TelraVan.Tests
{
    // Updater keeps static state, so its tests share this class and never run side by side.
    public class UpdaterTests
    {
        private static TestServer FeedServer()
        {
            return new TestServer(context => TestServer.Send(context, Encoding.UTF8.GetBytes(
                "<update><version>2.1.0.0</version><url>files/Setup.msi</url></update>")));
        }

        private static UpdateInfoEventArgs CheckForUpdate(string feedUrl)
        {
            TaskCompletionSource<UpdateInfoEventArgs> received = new TaskCompletionSource<UpdateInfoEventArgs>();
            // TrySetResult ignores any further event instead of throwing.
            Updater.UpdateInfoEventHandler handler = (sender, e) => received.TrySetResult(e);
            Updater.updateInfoEvent += handler;
            try
            {
                Updater.checkForUpdate(feedUrl, "update", new Version(1, 0, 0, 0));
                Assert.True(received.Task.Wait(TimeSpan.FromSeconds(30)));
                return received.Task.Result;
            }
            finally
            {
                Updater.updateInfoEvent -= handler;
            }
        }

        [Fact]
        public void CheckForUpdateRaisesEventWithFeedVersionAndAbsoluteUrl()
        {
            using TestServer server = FeedServer();

            UpdateInfoEventArgs info = CheckForUpdate(server.Url + "feed/update.xml");

            Assert.Equal(new Version(2, 1, 0, 0), info.latestVersion);
            Assert.Equal(new Version(1, 0, 0, 0), info.installedVersion);
            Assert.True(info.isUpdateAvailable);
            // The relative URL is resolved against the feed's folder, so feed/update.xml plus
            // files/Setup.msi gives feed/files/Setup.msi.
            Assert.Equal(server.Url + "feed/files/Setup.msi", info.downloadUrl);
            Assert.Equal("", info.error);
        }

        [Fact]
        public void IsNewVersionAvailableReturnsNewerVersionOrNull()
        {
            using TestServer server = FeedServer();

            // Returns the newer version as a string, and null when the installed version equals
            // the feed's.
            Assert.Equal("2.1.0.0", Updater.IsNewVersionAvailable(server.Url, "update", new Version(1, 0)));
            Assert.Null(Updater.IsNewVersionAvailable(server.Url, "update", new Version(2, 1, 0, 0)));
        }

        [Fact]
        public void UnreachableFeedReportsAndLogsTheError()
        {
            string logPath = Path.Combine(Path.GetTempPath(), "Wellarex.log");
            // Counting the lines already there limits the search to lines this test's check writes
            // to the shared log.
            int loggedBefore = File.Exists(logPath) ? File.ReadAllLines(logPath).Length : 0;

            UpdateInfoEventArgs info = CheckForUpdate("http://127.0.0.1:" + TestServer.FreePort() + "/update.xml");

            Assert.NotEqual("", info.error);
            Assert.False(info.isUpdateAvailable);
            // The logged line ends with the same error text the event reports.
            Assert.Contains(File.ReadAllLines(logPath).Skip(loggedBefore),
                line => line.EndsWith(" Exception occurred during fetching update details. " + info.error));
        }
    }
}
