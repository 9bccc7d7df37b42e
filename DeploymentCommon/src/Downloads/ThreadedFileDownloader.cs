/*
 * Downloads one file to a destination path. With a catalog it fetches the named parts in parallel,
 * checks each part's MD5, and joins them in catalog order. With no catalog it fetches the file
 * whole. Each part runs on its own thread, and a semaphore lets only a few transfer at once. The
 * threads add to one shared byte counter, which the calling thread samples for progress while it
 * waits for them. The first failure on any thread is rethrown on the caller once every thread has
 * ended.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading;

#endregion

namespace DeploymentCommon.Downloads
{
    /// <summary>
    /// Downloads a file whole, or in the parts that a catalog names, several parts at a time.
    /// </summary>
    public class ThreadedFileDownloader
    {
        /// <summary>
        /// This caps simultaneous transfers, not threads: every part gets a thread, and the extra
        /// threads wait on the semaphore.
        /// </summary>
        private const int sMaxConcurrentParts = 4;
        /// <summary>
        /// Sets how often progress is reported while the calling thread waits on the part threads.
        /// </summary>
        private const int sProgressIntervalMilliseconds = 100;

        private readonly string mUrl;
        private readonly string mDestinationPath;
        private readonly string mExpectedChecksum;
        private readonly List<string> mPartNames = new List<string>();
        private readonly List<string> mPartChecksums = new List<string>();
        /// <summary>
        /// All part threads add to this with Interlocked, and reads go through Interlocked.Read.
        /// </summary>
        private long mBytesDownloaded = 0L;

        /// <summary>
        /// The catalog holds one "md5  part name" line per part, in md5sum form; the parts sit
        /// beside the file's address. An empty catalog means the file is fetched whole.
        /// </summary>
        public ThreadedFileDownloader(string url, string destinationPath, string expectedChecksum, string catalogFileContents)
        {
            mUrl = url;
            mDestinationPath = destinationPath;
            // Trimmed but not lowercased, and compared exactly against the lowercase hex that
            // GetMd5Hash returns.
            mExpectedChecksum = expectedChecksum == null ? null : expectedChecksum.Trim();

            // Splitting on '\n' leaves '\r' at line ends, which Trim removes. Lines with fewer
            // than two fields, such as blank ones, are skipped.
            foreach (string line in (catalogFileContents ?? string.Empty).Split('\n'))
            {
                string[] fields = line.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 2)
                {
                    // Lowercased so it matches the lowercase hex of GetMd5Hash. A '*' before the
                    // name is md5sum's binary-mode marker. For example, "0a1b  *bundle.001" gives
                    // checksum "0a1b" and name "bundle.001".
                    mPartChecksums.Add(fields[0].ToLowerInvariant());
                    mPartNames.Add(fields[1].Trim().TrimStart('*'));
                }
            }
        }

        /// <summary>
        /// Returns when the file is complete and throws when it can't be. Progress is reported as
        /// (url, totalFileSize, bytesDownloaded, kbPerSecond, statusMessageOverride, isIndeterminate).
        /// </summary>
        public void DoFileDownload(Action<string, long, long, double, string, bool> progress)
        {
            // An existing file whose hash already equals the expected checksum skips the whole
            // download.
            if (!string.IsNullOrEmpty(mExpectedChecksum) && File.Exists(mDestinationPath) && FileHelper.GetMd5Hash(mDestinationPath) == mExpectedChecksum)
            {
                Logger.LogLine(string.Format("{0} is already downloaded", mDestinationPath));
                return;
            }

            // The HEAD request sizes the whole file, even when it arrives in parts.
            long totalFileSize = FileHelper.GetExpectedContentLength(mUrl);
            DateTime startTime = DateTime.Now;

            var partUrls = new List<Uri>();
            var partPaths = new List<string>();
            if (mPartNames.Count == 0)
            {
                // The whole-file case writes straight to the destination, and no checksum is
                // checked afterwards.
                partUrls.Add(new Uri(mUrl));
                partPaths.Add(mDestinationPath);
            }
            for (int i = 0; i < mPartNames.Count; i++)
            {
                // A relative Uri replaces the last path segment, so parts resolve in the same
                // folder as the file. For example, ".../installer/setup.7z" with "bundle.001"
                // gives ".../installer/bundle.001".
                partUrls.Add(new Uri(new Uri(mUrl), mPartNames[i]));
                // Parts go to numbered files beside the destination, such as "setup.7z.part0" and
                // "setup.7z.part1", numbered by catalog order.
                partPaths.Add(string.Format("{0}.part{1}", mDestinationPath, i));
            }

            Exception failure = null;
            var slots = new SemaphoreSlim(sMaxConcurrentParts);
            var threads = new List<Thread>();
            for (int i = 0; i < partUrls.Count; i++)
            {
                Uri partUrl = partUrls[i];
                string partPath = partPaths[i];
                var thread = new Thread(() =>
                                            {
                                                slots.Wait();
                                                try
                                                {
                                                    DownloadPart(partUrl, partPath);
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Only the first exception is kept; the null
                                                    // comparand stops later ones from overwriting it.
                                                    Interlocked.CompareExchange(ref failure, ex, null);
                                                }
                                                finally
                                                {
                                                    slots.Release();
                                                }
                                            })
                                 {
                                     // Background threads do not keep the process alive on exit.
                                     Name = "Download " + partUrl,
                                     IsBackground = true
                                 };
                threads.Add(thread);
                thread.Start();
            }

            foreach (Thread thread in threads)
            {
                // Threads are joined in start order. While a thread is still running, progress is
                // reported every interval.
                while (!thread.Join(sProgressIntervalMilliseconds))
                {
                    ReportBytesDownloaded(progress, totalFileSize, startTime);
                }
            }
            // This final report shows the total after the last thread ends.
            ReportBytesDownloaded(progress, totalFileSize, startTime);

            if (failure != null)
            {
                // ExceptionDispatchInfo keeps the original stack trace when rethrowing on this
                // thread.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }

            if (mPartNames.Count > 0)
            {
                // A zero rate with the indeterminate flag tells the caller to show this status
                // text instead of a byte count.
                progress(mUrl, totalFileSize, mBytesDownloaded, 0.0, "Checking the installer bundle parts...", true);
                for (int i = 0; i < mPartNames.Count; i++)
                {
                    string partChecksum = FileHelper.GetMd5Hash(partPaths[i]);
                    // Every part is checked before any joining, so a bad part throws before the
                    // destination is created.
                    if (partChecksum != mPartChecksums[i])
                    {
                        throw new Exception(string.Format("The downloaded part {0} is corrupt.  Expected MD5 is {1}, but we got {2}", mPartNames[i], mPartChecksums[i], partChecksum));
                    }
                }

                progress(mUrl, totalFileSize, mBytesDownloaded, 0.0, "Joining the installer bundle parts...", true);
                using (FileStream output = File.Create(mDestinationPath))
                {
                    // Parts are appended in catalog order, and each is deleted once copied.
                    foreach (string partPath in partPaths)
                    {
                        using (FileStream input = File.OpenRead(partPath))
                        {
                            input.CopyTo(output);
                        }
                        File.Delete(partPath);
                    }
                }
            }
            Logger.LogLine(string.Format("Downloaded {0} to {1}", mUrl, mDestinationPath));
        }

        private void ReportBytesDownloaded(Action<string, long, long, double, string, bool> progress, long totalFileSize, DateTime startTime)
        {
            long bytesDownloaded = Interlocked.Read(ref mBytesDownloaded);
            double seconds = (DateTime.Now - startTime).TotalSeconds;
            // The rate is in KB per second since start. For example, 5,120,000 bytes after 10 s
            // gives 500.0.
            progress(mUrl, totalFileSize, bytesDownloaded, seconds > 0 ? bytesDownloaded / 1024.0 / seconds : 0.0, null, false);
        }

        private void DownloadPart(Uri partUrl, string partPath)
        {
            using (WebResponse response = FileHelper.GetResponse(partUrl.AbsoluteUri, "GET"))
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(partPath))
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    // The counter is updated after each chunk, so progress moves while a part is
                    // still downloading.
                    Interlocked.Add(ref mBytesDownloaded, read);
                }
            }
        }
    }
}
