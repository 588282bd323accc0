using System;
using System.IO;
using System.Threading;

using Melmedex.UI.Toolkit;

namespace Melmedex.Rsm.UI.Common
{
    /// <summary>
    /// File-based request channel between launches. One side creates a marker file, and the running
    /// app's polling thread deletes it to acknowledge the request.
    /// </summary>
    internal static class RsmRequestWatcher
    {
        private const int MillisecondsTimeout = 250;

        private static ApplicationWindow _appWindow;
        private static Thread _watchingThread;

        /// <summary>
        /// Makes the request app and waits for the app to process it. This function waits. Use with care.
        /// </summary>
        public static bool MakeRequest(bool targetConfig, string request, bool delayProcessing)
        {
            if (IsDisabled())
                return false;

            string requestMarker = RsmAppHelper.GetMarkerFilePath(request, targetConfig);

            if (!File.Exists(requestMarker))
            {
                using (FileStream stream = File.Create(requestMarker))
                {
                    stream.Close();
                }
            }

            // Wait for processing
            int timeoutMillisec = 0;
            // Polls every 250 ms. It gives up after the counter passes 5000, which is about 5.25
            // s, and removes its own request so a later instance does not act on it.
            while (File.Exists(requestMarker))
            {
                if (timeoutMillisec > 5000)
                {
                    File.Delete(requestMarker);
                    return false;
                }
                Thread.Sleep(MillisecondsTimeout);
                timeoutMillisec += MillisecondsTimeout;
            }

            return true;
        }

        public static void Start(ApplicationWindow appWindow)
        {
            // Only one watcher thread may run per process. Later calls are ignored until Stop is
            // called.
            if (_watchingThread != null || appWindow == null)
                return;

            _appWindow = appWindow;
            _watchingThread = new Thread(WatchRequest) { Name = "Watch Request Thread" };
            _watchingThread.Start();
        }

        public static void Stop()
        {
            if (_watchingThread == null)
                return;

            // I know this can be ungraceful ... but this is the easisest thing to do and it works ...
            _watchingThread.Abort();
            _watchingThread = null;
        }

        private static bool IsDisabled()
        {
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MISALIX_DISABLERELAUNCH"));
        }

        private static bool IsRequestMade(string request, bool targetConfig)
        {
            string requestMarker = RsmAppHelper.GetMarkerFilePath(request, targetConfig);
            if (!File.Exists(requestMarker))
                return false;
            try
            {
                // The request counts as handled only if the file can be deleted. Deleting it is
                // what releases the requester waiting in MakeRequest.
                File.Delete(requestMarker);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error deleting " + requestMarker + ": " + e.Message);
                // Continue on -- try our best...
                return false; // ... but it may be an error situation if we can't delete the file because we can't respond
            }
            return true;
        }

        private static void WatchRequest()
        {
            double timeItrSec = 1;
            int timeItrInt = (int)TimeSpan.FromSeconds(timeItrSec).TotalMilliseconds;
            // Without a window this defaults to watching the config app's requests.
            bool configUI = _appWindow == null || _appWindow.IsRsmConfigApp;
            while (true)
            {
                Thread.Sleep(timeItrInt);
                if (IsRequestMade("relaunch", configUI))
                {
                    ProcessRelaunchRequest();
                }
            }
        }

        private static void ProcessRelaunchRequest()
        {
            if (_appWindow == null)
                return;
            Thread.Sleep(500); // will wait for 500 ms to make sure ui gets fully shown
            if (_appWindow.InvokeRequired)
            {
                // The window must be brought forward on its UI thread. The direct path below calls
                // Show, not ShowInFront.
                _appWindow.Invoke(new Action(_appWindow.ShowInFront));
            }
            else
            {
                _appWindow.Show();
            }
        }
    }
}
