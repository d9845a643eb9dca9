/*
 * Checks a remote XML document for a newer version of the application and, on request, downloads
 * and launches the installer. checkForUpdate runs the check on a BackgroundWorker and raises
 * updateInfoEvent with the result, while IsNewVersionAvailable runs it on the calling thread and
 * returns the newer version string. Both store their inputs in static fields that
 * checkNewVersionAvailable reads, and each check rebuilds the shared static args.
 * downloadAndInstall works out a file name, downloads into the temp folder and reports progress
 * through downloadProgressEvent; on success the completion handler starts the file and exits the
 * process, and cancelDownload stops a pending download.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Xml;
using Wellarex.Utils;

namespace TelraVan
{
    public class Updater
    {
        /// <summary>
        /// Inputs of the latest check, set by checkForUpdate or IsNewVersionAvailable before the
        /// check reads them.
        /// </summary>
        private static string xmlUrl;
        private static Version installedVersion, latestVersion;
        private static string downloadURL;        
        private static string applicationName;

        /// <summary>
        /// Result of the most recent check; replaced at the start of every check and filled in by
        /// checkNewVersionAvailable and getVersionInfoStream.
        /// </summary>
        private static UpdateInfoEventArgs args;
        /// <summary>
        /// Set by downloadAndInstall to the result it was given.
        /// </summary>
        private static UpdateInfoEventArgs updateInfoArgs;

        /// <summary>
        /// Kept so cancelDownload can reach the download started by downloadAndInstall; null until
        /// the first download.
        /// </summary>
        private static WebClient webClient;

        /// <summary>
        /// Full path of the downloaded file, written by downloadAndInstall and read by
        /// OnDownloadComplete to start it.
        /// </summary>
        private static string _tempPath;

        /// <summary>
        /// Fallback file name used when no usable name can be taken from the server response or the
        /// URL.
        /// </summary>
        private static string WELLAREX_SETUP_FILE = "WellarexSetup.msi";

        public delegate void UpdateInfoEventHandler(object sender, UpdateInfoEventArgs e);
        public static event UpdateInfoEventHandler updateInfoEvent;

        /// <summary>
        /// Reports download progress as a percentage from 0 to 100.
        /// </summary>
        public delegate void DownloadProgressHandler(object sender, int e);
        public static event DownloadProgressHandler downloadProgressEvent;

        public static void checkForUpdate(string url, string appName, Version currentVersion)
        {
            xmlUrl = url;
            applicationName = appName;
            installedVersion = currentVersion;

            // The check runs on a worker thread, and its result reaches subscribers only through
            // backgroundWorker_RunWorkerCompleted.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(BackgroundWorkerDoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
            worker.RunWorkerAsync();
        }

        public static string IsNewVersionAvailable(string url, string appName, Version currentVersion)
        {
            xmlUrl = url;
            applicationName = appName;
            installedVersion = currentVersion;

            // Runs on the calling thread, so network delays block the caller and any exception not
            // caught inside the check reaches it.
            checkNewVersionAvailable();
            if (args.isUpdateAvailable)
            {
                return args.latestVersion.ToString();
            }
            return null;
        }
        
        private static void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {                        
            // An exception thrown during the check, such as an XML parse error, arrives here; its
            // message is copied into the shared result so subscribers still get an event.
            if (e.Error != null)
            {
                Logger.getInstance().log("Exception occurred during checking for update. " + e.Error.Message);
                args.error = e.Error.Message;
            }
            if (updateInfoEvent != null)
            {
                updateInfoEvent(sender, args);
            }
        }

        private static void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            checkNewVersionAvailable();
        }

        private static void checkNewVersionAvailable()
        {
            // Starts from a fresh result and clears the previous version and URL so nothing from
            // an earlier check carries into this one.
            args = new UpdateInfoEventArgs();
            latestVersion = null;
            downloadURL = null;

            WebRequest webRequest = WebRequest.Create(xmlUrl);
            // Bypasses caches so a newly published version file is seen at once.
            webRequest.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            XmlDocument receivedDocument = new XmlDocument();

            // On failure the helper has already recorded the error in args, so returning here
            // leaves isUpdateAvailable false.
            WebResponse webResponse = getVersionInfoStream(webRequest, receivedDocument);
            if (webResponse == null)
            {
                return;
            }

            // applicationName is used as an XPath expression against the document, so a plain name
            // matches only a root element with that name; if several nodes match, the last one
            // with a version element wins.
            XmlNodeList myNodeList = receivedDocument.SelectNodes(applicationName);
            if (myNodeList != null)
                foreach (XmlNode myXmlNode in myNodeList)
                {
                    XmlNode latestVersionNode = myXmlNode.SelectSingleNode("version");
                    if (latestVersionNode != null)
                    {
                        // TryParse sets latestVersion to null when the text is not a valid
                        // version, which the next check catches.
                        Version.TryParse(latestVersionNode.InnerText, out latestVersion);

                        if (latestVersion == null)
                        {
                            Logger.getInstance().log("Could not get version info.");
                            args.error = "Could not get version info.";
                            return;
                        }

                        XmlNode urlNode = myXmlNode.SelectSingleNode("url");
                        // ResponseUri is the address the response actually came from, so a
                        // relative url element is resolved against it.
                        downloadURL = GetURL(webResponse.ResponseUri, urlNode);
                    }
                }

            args.downloadUrl = downloadURL;
            args.latestVersion = latestVersion;
            args.installedVersion = installedVersion;

            // Only a strictly higher version counts: latest 1.2.0 against installed 1.1.5 sets the
            // flag, while equal versions leave it false.
            if (latestVersion > installedVersion)
            {
                args.isUpdateAvailable = true;
            }
        }

        private static WebResponse getVersionInfoStream(WebRequest webRequest, XmlDocument receivedDocument)
        {
            WebResponse webResponse = null;
            try
            {
                webResponse = webRequest.GetResponse();
            }
            catch (Exception e)
            {
                // Network and HTTP errors are logged and stored in args instead of thrown;
                // returning null tells the caller to stop.
                Logger.getInstance().log("Exception occurred during fetching update details. " + e.Message);
                args.error = e.Message;
                return null;
            }

            using Stream receiveStream = webResponse.GetResponseStream();
            if (receiveStream != null)
            {
                // The stream is disposed when this method returns, so the document must be loaded
                // here; a parse error is not caught and reaches the caller.
                receivedDocument.Load(receiveStream);
            }
            else
            {
                Logger.getInstance().log("Could not get version info stream.");
                args.error = "Could not get version info stream.";
                return null;
            }
            // The response is returned instead of the document because the caller needs its
            // ResponseUri.
            return webResponse;
        }

        private static string GetURL(Uri baseUri, XmlNode xmlNode)
        {
            // A missing url element yields an empty string.
            var downloadUri = xmlNode != null ? xmlNode.InnerText : "";
            // Absolute addresses fail the relative check and are returned as written, while a
            // relative path such as setup.msi is resolved against the folder of the version file's
            // address.
            if (!string.IsNullOrEmpty(downloadUri) && Uri.IsWellFormedUriString(downloadUri, UriKind.Relative))
            {
                var uri = new Uri(baseUri, downloadUri);
                if (uri.IsAbsoluteUri)
                    downloadUri = uri.AbsoluteUri;
            }
            return downloadUri;
        }

        /// <summary>
        /// A HEAD request without automatic redirects follows Location headers itself, then prefers
        /// the Content-Disposition file name and falls back to the last segment of the URL path. A
        /// WebException retries once with GET, and a failure with GET gives an empty string.
        /// </summary>
        private static string GetFileName(string url, string httpWebRequestMethod = "HEAD")
        {
            try
            {
                String result = String.Empty;
                Uri uri = new Uri(url);
                if (uri.Scheme.Equals(Uri.UriSchemeHttp) ||
                    uri.Scheme.Equals(Uri.UriSchemeHttps))
                {
                    HttpWebRequest webRequest = (HttpWebRequest) WebRequest.Create(uri);
                    webRequest.CachePolicy =
                        new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                    webRequest.Method = httpWebRequestMethod;
                    // With redirects off, a 301, 302, 303 or 307 answer comes back here and its
                    // Location is followed by the recursive call below.
                    webRequest.AllowAutoRedirect = false;

                    using HttpWebResponse response = (HttpWebResponse) webRequest.GetResponse();

                    if (response.StatusCode.Equals(HttpStatusCode.Found) ||
                        response.StatusCode.Equals(HttpStatusCode.MovedPermanently) ||
                        response.StatusCode.Equals(HttpStatusCode.SeeOther) ||
                        response.StatusCode.Equals(HttpStatusCode.TemporaryRedirect))
                    {
                        if (response.Headers["Location"] != null)
                        {
                            // Location may be relative, so it is resolved against the current URI;
                            // the recursive call starts again with HEAD.
                            return GetFileName(new Uri(uri, response.Headers["Location"]).AbsoluteUri);
                        }
                    }

                    string contentDisposition = response.Headers["content-disposition"];
                    if (!string.IsNullOrEmpty(contentDisposition))
                    {
                        const string lookForFileName = "filename=";
                        int index = contentDisposition.IndexOf
                            (lookForFileName, StringComparison.CurrentCultureIgnoreCase);

                        // Takes everything after filename=, so attachment; filename="App.msi"
                        // gives "App.msi" in quotes, which the next step strips to App.msi.
                        if (index >= 0)
                            result = contentDisposition.Substring(index + lookForFileName.Length);
                        if (result.StartsWith("\"") && result.EndsWith("\""))
                            result = result.Substring(1, result.Length - 2);
                    }
                }

                if (string.IsNullOrEmpty(result))
                {
                    // Non-HTTP schemes and responses without a file name use the last path
                    // segment, giving App.msi for a path ending in /files/App.msi.
                    result = Path.GetFileName(uri.LocalPath);
                }
                return result;
            }
            catch (WebException)
            {
                if (httpWebRequestMethod == "GET")
                {
                    return String.Empty;
                }
                return GetFileName(url, "GET");
            }
        }
        
        /// <summary>
        /// The download runs asynchronously: the method returns once the transfer has started, and
        /// the completion handler decides whether to install.
        /// </summary>
        public void downloadAndInstall(UpdateInfoEventArgs args)
        {
            updateInfoArgs = args;

            webClient = new WebClient();
            // Throws UriFormatException when downloadUrl is empty or not an absolute address,
            // before any request is made.
            Uri downloadUrl = new Uri(args.downloadUrl);
            String filename = GetFileName(args.downloadUrl);
            if (filename != null)
            {
                // Keeps only the part after the last slash or backslash, so any directory part in
                // the name is dropped.
                filename = filename.Substring(filename.LastIndexOfAny(new[] { '/', '\\' }) + 1).Trim();
            }
            // Empty names, names made only of dots and names with characters invalid in file names
            // fall back to the fixed setup name.
            if (filename == null || filename.Equals("") || filename.Trim('.').Length == 0 ||
                filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                filename = WELLAREX_SETUP_FILE;
            }
            _tempPath = Path.Combine(Path.GetTempPath(), filename);
            // Handlers are attached before the download starts so no progress or completion notice
            // is missed.
            webClient.DownloadProgressChanged += OnDownloadProgressChanged;
            webClient.DownloadFileCompleted += OnDownloadComplete;
            webClient.DownloadFileAsync(downloadUrl, _tempPath);
        }

        private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (downloadProgressEvent != null)
            {
                downloadProgressEvent(sender, e.ProgressPercentage);
            }
        }

        private void OnDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            // A cancelled or failed download does nothing further: no event is raised and the file
            // is not started.
            if (!e.Cancelled && e.Error == null)
            {
                // UseShellExecute opens the file through its registered handler, which lets an
                // installer package such as an .msi run.
                var proc = new Process
                {
                    StartInfo = { FileName = _tempPath, UseShellExecute = true }
                };
                proc.Start();
                
                Process currentProcess = Process.GetCurrentProcess();
                // Other processes with the same name as this one are killed, then this process
                // exits with code 0; the installer, started first, keeps running.
                foreach (var process in Process.GetProcessesByName(currentProcess.ProcessName))
                {
                    if (process.Id != currentProcess.Id)
                    {
                        process.Kill();
                    }
                }
                
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Cancelling makes the completion handler see Cancelled, so nothing is installed; before
        /// any download webClient is null and the call does nothing.
        /// </summary>
        public static void cancelDownload()
        {
            if (webClient != null)
            {
                webClient.CancelAsync();
            }
        }
    }
}
