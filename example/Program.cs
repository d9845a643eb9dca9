/*
 * Checks an update feed and prints what it finds, then, if a newer version exists, starts a
 * download and lets Enter cancel it. Both handlers are attached before the calls that can raise
 * them. The check's result reaches Main only through OnUpdateInfo, which stores it and signals
 * checkDone. Main blocks until then, so it waits forever if the event never fires.
 */
using System;
using System.Threading;
using TelraVan;

namespace UpdaterExample
{
    public class Program
    {
        private static UpdateInfoEventArgs updateInfo;
        private static readonly ManualResetEvent checkDone = new ManualResetEvent(false);

        public static void Main(string[] args)
        {
            Updater.updateInfoEvent += OnUpdateInfo;
            // The arguments are the feed URL, a second value passed through unchanged, and the
            // installed version. For example, "1.0" becomes Version 1.0.
            Updater.checkForUpdate(args[0], args[1], new Version(args[2]));
            checkDone.WaitOne();

            Console.WriteLine("Installed version: " + updateInfo.installedVersion);
            Console.WriteLine("Latest version: " + updateInfo.latestVersion);
            Console.WriteLine("Update available: " + updateInfo.isUpdateAvailable);
            Console.WriteLine("Download URL: " + updateInfo.downloadUrl);
            Console.WriteLine("Error: " + updateInfo.error);
            if (!updateInfo.isUpdateAvailable)
            {
                return;
            }

            // Progress values arrive as plain integers, one per line. The tests look for these
            // numbers, such as 100, in the output.
            Updater.downloadProgressEvent += OnDownloadProgress;
            new Updater().downloadAndInstall(updateInfo);
            Console.WriteLine("Downloading. Press Enter to cancel.");
            Console.ReadLine();
            Updater.cancelDownload();
            Console.WriteLine("Download cancelled. Press Enter to end.");
            Console.ReadLine();
        }

        private static void OnUpdateInfo(object sender, UpdateInfoEventArgs e)
        {
            updateInfo = e;
            checkDone.Set();
        }

        private static void OnDownloadProgress(object sender, int e)
        {
            Console.WriteLine(e);
        }
    }
}
