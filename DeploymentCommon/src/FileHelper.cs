#region

using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;

#endregion

namespace DeploymentCommon
{
    public static class FileHelper
    {
        public class ExtractionProgressUpdateEventArgs : EventArgs
        {
            public ExtractionProgressUpdateEventArgs(long percentDone)
            {
                PercentDone = percentDone;
            }

            /// <summary>
            /// 0 to 100, by unpacked bytes.
            /// </summary>
            public long PercentDone { get; private set; }
        }

        /// <summary>
        /// True when the candidate is the folder or lies inside it.
        /// </summary>
        public static bool IsSameOrSubfolder(string folder, string candidate)
        {
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(candidate))
            {
                return false;
            }

            string folderPath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string candidatePath = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return candidatePath.Equals(folderPath, StringComparison.OrdinalIgnoreCase) ||
                   candidatePath.StartsWith(folderPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The file's MD5 as lowercase hex, the form that the checksum files hold.
        /// </summary>
        public static string GetMd5Hash(string path)
        {
            using (var md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return Convert.ToHexStringLower(md5.ComputeHash(stream));
            }
        }

        /// <summary>
        /// The file's whole text, read even while another process has the file open.
        /// </summary>
        public static string ReadFully(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Writes the bytes to a new .exe file in the temp folder and returns its path.
        /// </summary>
        public static string SaveExecutable(byte[] executable)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllBytes(path, executable);
            return path;
        }

        public static string GenerateBuildSpecificFileName(string prefix, string extension, BuildInformation buildInformation)
        {
            return string.Format("{0}_{1}r{2}.{3}", prefix, buildInformation.BuildIdentifier, buildInformation.PatchLevel, extension);
        }

        public static long GetExpectedContentLength(string url)
        {
            using (WebResponse response = GetResponse(url, "HEAD"))
            {
                return response.ContentLength;
            }
        }

        public static string DownloadFileAsString(string url)
        {
            using (WebResponse response = GetResponse(url, "GET"))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The text at the address, or empty when the server has no such file.
        /// </summary>
        public static string DownloadSingleFile(string url)
        {
            try
            {
                return DownloadFileAsString(url);
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    Logger.LogLine(string.Format("No file at {0}", url));
                    return string.Empty;
                }
                throw;
            }
        }

        /// <summary>
        /// The server's response to the request, its request ids written to the log.
        /// </summary>
        internal static WebResponse GetResponse(string url, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            WebResponse response = request.GetResponse();
            string cfId;
            string requestId;
            Logger.LogRequestHeaders(string.Format("{0} {1}", method, url), response, out cfId, out requestId);
            return response;
        }

        /// <summary>
        /// Unpacks the 7z archive into the folder, with its subfolders.
        /// </summary>
        public static void DecompressFilesLzma(string archivePath, string destinationFolder, Action<ExtractionProgressUpdateEventArgs> progress)
        {
            Logger.LogLine(string.Format("Unpacking {0} into {1}", archivePath, destinationFolder));
            var options = new ExtractionOptions
                              {
                                  ExtractFullPath = true,
                                  Overwrite = true
                              };
            using (IArchive archive = SevenZipArchive.OpenArchive(archivePath))
            using (IReader reader = archive.ExtractAllEntries())
            {
                long totalBytes = archive.TotalUncompressedSize;
                long unpackedBytes = 0;
                while (reader.MoveToNextEntry())
                {
                    reader.WriteEntryToDirectory(destinationFolder, options);
                    unpackedBytes += reader.Entry.Size;
                    progress(new ExtractionProgressUpdateEventArgs(totalBytes > 0 ? unpackedBytes * 100 / totalBytes : 100));
                }
            }
        }
    }
}
