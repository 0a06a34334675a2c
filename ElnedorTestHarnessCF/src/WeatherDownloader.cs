/*
 * Controls a separate downloader executable through named events. It treats the start/stop event's
 * existence as "running", sets that event to ask for a stop, sets the get-now event to ask for an
 * immediate fetch, and polls the busy event's state without waiting. Each handle is opened by name
 * on demand and closed right after use, so no handle is kept between calls. A log file next to
 * this assembly is read or deleted, and any failure is returned as text instead of thrown.
 */
using System;
using System.IO;

using AAD.Utility;
using Threading = AAD.Utility.CF.Threading;
using Diagnostics = System.Diagnostics;

namespace ElnedorTestHarnessCF
{
    public class WeatherDownloader
    {
        #region Members
        private const string C_DOWNLOADER_EVENT_START_STOP = "ELNEDOR_WEATHERDOWNLOADER_STARTSTOP";
        private const string C_DOWNLOADER_EVENT_GET_NOW = "ELNEDOR_WEATHERDOWNLOADER_GETNOW";
        private const string C_DOWNLOADER_EVENT_BUSY = "ELNEDOR_WEATHERDOWNLOADER_BUSY";
        private const string C_DOWNLOADER_EXEFILE = "WeatherDownloaderCF.exe";
        private const string C_DOWNLOADER_LOGFILE = "WeatherDownloader.txt";

        public bool DownloaderBusy
        {
            get
            {
                lock (this)
                {
                    Threading.EventWaitHandle busy = GetEvent(C_DOWNLOADER_EVENT_BUSY);
                    try
                    {
                        // WaitOne with a zero timeout tests the signalled state without blocking;
                        // a missing event counts as not busy.
                        if (busy != null && busy.WaitOne(0, false))
                            return true;
                        else
                            return false;
                    }
                    finally
                    {
                        if (busy != null)
                            busy.Close();
                    }
                }
            }
        }

        #endregion

        public WeatherDownloader()
        {
        }

        /// <summary>
        /// Returns null instead of throwing when the named event is absent (FileNotFoundException),
        /// so every caller must null-check the result and close what it gets.
        /// </summary>
        private Threading.EventWaitHandle GetEvent(string eventName)
        {
            try
            {
                return Threading.EventWaitHandle.OpenExisting(eventName);
            }
            catch (FileNotFoundException) { }
            return null;
        }

        /// <summary>
        /// Setting an event that does not exist is silently skipped, so StopDownloader and
        /// GetWeatherNow do nothing when the downloader is not running.
        /// </summary>
        private void SignalEvent(string eventName)
        {
            Threading.EventWaitHandle ewh = null;
            try
            {
                ewh = GetEvent(eventName);
                if (ewh != null)
                    ewh.Set();
            }
            finally
            {
                if (ewh != null)
                    ewh.Close();
            }
        }

        /// <summary>
        /// Running is judged only by whether the start/stop event can be opened; the handle is
        /// released at once.
        /// </summary>
        public bool IsDownloaderRunning()
        {
            Threading.EventWaitHandle startstop = null;
            try
            {
                startstop = GetEvent(C_DOWNLOADER_EVENT_START_STOP);
                return (startstop != null);
            }
            finally
            {
                if (startstop != null)
                    startstop.Close();
            }
        }

        public bool IsDownloaderBusy()
        {
            return DownloaderBusy;
        }

        public void StartDownloader()
        {
            string exefile = Path.Combine(AssemblyResources.GetAssemblyLocation(), C_DOWNLOADER_EXEFILE);
            Diagnostics.Process p = Diagnostics.Process.Start(exefile);
            // A null process or a zero handle counts as a failed launch; otherwise only the local
            // Process object is closed, without waiting on the started program.
            if (p == null || p.Handle.ToInt32() == 0)
            {
                throw new Exception(string.Format("Error starting process: {0}", exefile));
            }
            p.Close();
        }

        public void StopDownloader()
        {
            SignalEvent(C_DOWNLOADER_EVENT_START_STOP);
        }

        public void GetWeatherNow()
        {
            SignalEvent(C_DOWNLOADER_EVENT_GET_NOW);
        }

        /// <summary>
        /// Errors come back as "Error: " plus the message, so a caller cannot tell them apart from
        /// log text that starts the same way.
        /// </summary>
        public string GetLogfile()
        {
            try
            {
                string logfile = Path.Combine(AssemblyResources.GetAssemblyLocation(), C_DOWNLOADER_LOGFILE);
                using(StreamReader sr = File.OpenText(logfile))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                return string.Format("Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns a status string instead of throwing; any exception becomes an "Error: " message.
        /// </summary>
        public string DeleteLogfile()
        {
            try
            {
                string logfile = Path.Combine(AssemblyResources.GetAssemblyLocation(), C_DOWNLOADER_LOGFILE);
                File.Delete(logfile);
                return "Log Deleted";
            }
            catch (Exception ex)
            {
                return string.Format("Error: {0}", ex.Message);
            }
        }
    }
}
