/*
 * Writes timestamped lines to a per-application log file in the temp directory and posts
 * categorized events as JSON to a telemetry endpoint over HTTP. SetApplicationName opens the file
 * and sets the application name that each event carries; until then, or after it fails, lines
 * reach only the console, and only while a debugger is attached. Every event overload funnels into
 * LogPersistentEvents, which skips sending entirely while debugging. Writes to the shared static
 * writer are serialized through sWriterLock.
 */
#region

using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Threading;

#endregion

namespace DeploymentCommon
{
    public static class Logger
    {
        /// <summary>
        /// Guards sOutputStream so lines written from different threads do not interleave.
        /// </summary>
        private static readonly object sWriterLock = new object();
        private static StreamWriter sOutputStream;
        private static string sLogFilePath;
        private static string sApplicationName;
        private static readonly Uri sTelemetryUri = new Uri("http://telemetry.example/api/v1/events");

        public static void SetApplicationName(string applicationName)
        {
            if (string.IsNullOrEmpty(applicationName))
                return;

            try
            {
                // Removing slashes keeps the name from adding directory levels to the log path.
                applicationName = applicationName.Replace("/", "").Replace(@"\", "");
                sApplicationName = applicationName;
                string logPath = Path.GetTempPath();
                if (!Directory.Exists(logPath))
                {
                    Console.Out.WriteLine("Could not find system temp directory, using desktop as fallback:");
                    logPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }
                sLogFilePath = Path.Combine(logPath, applicationName + ".log");
                // Passing false truncates any log left by an earlier run. AutoFlush pushes each
                // line to disk as it is written.
                sOutputStream = new StreamWriter(sLogFilePath, false)
                                    {
                                        AutoFlush = true
                                    };

                LogLine(string.Format("Initializing log file for {0}", applicationName));
                LogLine(string.Format ("Log Identifier: {0}", Utils.LogIdentifier));
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while trying to initialize the logger: {0}", ex.Message);
                // The file could not be opened, so the failure is reported as a telemetry event
                // instead.
                LogPersistentEvent("Logger", string.Format("An error occurred while trying to initialize the logger: {0}", ex.Message));
                // Nulling the writer makes later LogLine calls skip the file.
                sOutputStream = null;
            }
        }

        public static void LogLine(string logMessage)
        {
            // A null category means the line is written locally and no event is sent.
            LogLineAndPersistentEvent(null, logMessage);
        }

        public static void LogLineAndPersistentEvent(string category, string logMessage)
        {
            LogLineAndPersistentEvent(category, logMessage, true);
        }

        /// <summary>
        /// With sendAsynchronously false the event is sent, or its failure logged, before this
        /// returns.
        /// </summary>
        public static void LogLineAndPersistentEvent(string category, string logMessage, bool sendAsynchronously)
        {
            if (sOutputStream != null)
            {
                lock (sWriterLock)
                {
                    // Placeholders are ordered thread id, thread name, time, message, so a line
                    // reads "(TID:5/Worker) <time> UTC - text". An unnamed thread leaves the part
                    // after the slash empty.
                    sOutputStream.WriteLine("(TID:{2}/{3}) {0} UTC - {1}", DateTime.Now.ToUniversalTime(), logMessage, Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Name);
                }
            }
            if (Debugger.IsAttached)
            {
                Console.Out.WriteLine("{0} UTC - {1}", DateTime.Now.ToUniversalTime(), logMessage);
            }

            // Only a non-empty category turns a log line into a telemetry event.
            if (!string.IsNullOrEmpty (category))
            {
                LogPersistentEvent(category, logMessage, sendAsynchronously);
            }
        }

        public static void LogPersistentEvent (string category, string persistentMessage)
        {
            LogPersistentEvent(category, persistentMessage, true);
        }

        public static void LogPersistentEvent (string category, string persistentMessage, bool sendAsynchronously)
        {
            // A single event is wrapped into one-element arrays so it shares the batch path.
            string[] categories = { category };
            string[] messages = { persistentMessage };
            LogPersistentEvents(categories, messages, sendAsynchronously);
        }

        public static void LogPersistentEvents(string[] categories, string[] persistentMessages)
        {
            LogPersistentEvents(categories, persistentMessages, true);
        }

        public static void LogPersistentEvents(string[] categories, string[] persistentMessages, bool sendAsynchronously)
        {
            // Categories and messages are paired by index, so unequal lengths cannot be matched
            // and nothing is sent.
            if (categories.Length != persistentMessages.Length)
            {
                LogLine("Got a mismatch between categories and messages length");
                return;
            }

            if (categories.Length == 0)
            {
                return;
            }

            // While debugging, events are not sent; LogLine already echoes to the console in that
            // case.
            if (Debugger.IsAttached)
            {
                return;
            }

            string jsonData = string.Empty;
            try
            {
                var hashTables = new ArrayList();
                for (int i = 0; i < categories.Length; i++)
                {
                    // Each pair becomes one object with the shared log identifier and application
                    // name, and the whole batch is posted as a single JSON array.
                    var table = new Hashtable()
                                    {
                                        { "log_id", Utils.LogIdentifier },
                                        { "application", sApplicationName },
                                        { "name", categories[i] },
                                        { "value", persistentMessages[i] }
                                    };

                    hashTables.Add(table);
                }
                jsonData = JSON.JsonEncode (hashTables);
                using (var wc = new WebClient())
                {
                    // The synchronous path blocks until the server answers.
                    if (!sendAsynchronously)
                    {
                        // A failure here reaches the catch below, which logs it.
                        wc.UploadString(sTelemetryUri, "POST", jsonData);
                        return;
                    }
                    wc.UploadStringCompleted += WcOnUploadStringCompleted;
                    // The JSON is passed as the user state so that the completion handler can
                    // quote it if the upload fails.
                    wc.UploadStringAsync(sTelemetryUri, "POST", jsonData, jsonData);
                }
            }
            catch (Exception ex)
            {
                LogLine(string.Format("Failed to submit log event \"{0}\" due to: {1}", jsonData, ex.Message));
            }
        }

        /// <summary>
        /// Runs when an asynchronous upload finishes. Only failures are logged, and LogLine is used
        /// with no category so that a failed event does not trigger another upload.
        /// </summary>
        private static void WcOnUploadStringCompleted(object sender, UploadStringCompletedEventArgs uploadStringCompletedEventArgs)
        {
            if (uploadStringCompletedEventArgs.Error != null)
            {
                LogLine(string.Format("Failed to submit log event \"{0}\" due to: {1}", uploadStringCompletedEventArgs.UserState, uploadStringCompletedEventArgs.Error.Message));
            }
        }

        /// <summary>
        /// Walks the InnerException chain from the outermost exception inward. For an outer "A"
        /// wrapping "B" without stack traces, the result is "A\n\nInner Exception:\nB\n".
        /// </summary>
        public static string GetExceptionInfo(Exception exc, bool includeStackTraces)
        {
            var sb = new StringBuilder();
            sb.Append(exc.Message);
            sb.Append("\n");
            if (includeStackTraces)
            {
                sb.Append(exc.StackTrace);
                sb.Append("\n");
            }

            while (exc.InnerException != null)
            {
                exc = exc.InnerException;
                sb.Append("\nInner Exception:\n");
                sb.Append(exc.Message);
                sb.Append("\n");
                if (includeStackTraces)
                {
                    sb.Append(exc.StackTrace);
                    sb.Append("\n");
                }
            }
            return sb.ToString();
        }

        public static void LogRequestHeaders(string prependedLogText, WebResponse response, out string cfId, out string requestId)
        {
            // Logs the headers locally without sending an event.
            LogRequestHeaders(prependedLogText, response, false, null, out cfId, out requestId);
        }

        public static void LogRequestHeaders(string prependedLogText, WebResponse response, bool submitToMelmetia, string eventCategory, out string cfId, out string requestId)
        {
            // WebHeaderCollection.Get returns null for a missing header, so an absent id shows as
            // blank in the message and is returned as null.
            requestId = response.Headers.Get("x-edge-request-id");
            cfId = response.Headers.Get("x-amz-cf-id");

            string logMessage;
            // The prefix and its comma are added only when text is supplied, e.g. "Download,
            // Request ID x, CF ID y".
            if (!string.IsNullOrEmpty (prependedLogText))
            {
                logMessage = string.Format("{0}, Request ID {1}, CF ID {2}", prependedLogText, requestId, cfId);
            }
            else
            {
                logMessage = string.Format("Request ID {0}, CF ID {1}", requestId, cfId);
            }

            LogLine(logMessage);
            // With submitToMelmetia set, the same message is also sent asynchronously as an event
            // under eventCategory.
            if (submitToMelmetia)
            {
                LogPersistentEvent(eventCategory, logMessage);
            }
        }
    }
}
