/*
 * Carries an update check's result to subscribers: the latest and installed versions, whether an
 * update exists, the download address and any error text, all given empty defaults by the
 * constructor.
 */
using System;

namespace TelraVan
{
    public class UpdateInfoEventArgs : EventArgs
    {
        public Version latestVersion { get; set; }
        public Version installedVersion { get; set; }
        public bool isUpdateAvailable { get; set; }
        public string downloadUrl { get; set; }
        public string error { get; set; }
        public UpdateInfoEventArgs()
        {
            latestVersion = new Version();
            installedVersion = new Version();
            isUpdateAvailable = false;
            downloadUrl = "";
            error = "";
        }
    }
}
