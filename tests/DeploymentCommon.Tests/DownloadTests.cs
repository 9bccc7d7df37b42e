/*
 * Exercises the download layer against an in-process HTTP server. Each test publishes byte arrays
 * under paths on its LoopbackServer, then either runs a ThreadedFileDownloader against BaseUrl or
 * calls a FileHelper method. It then checks the bytes on disk, the thrown error or the returned
 * string. Catalogs are built as text with one "md5  name" line per part. The Progress callback
 * collects byte counts so a test can check the last reported total.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using DeploymentCommon.Downloads;
using Xunit;

namespace DeploymentCommon.Tests
{
    public class DownloadTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own server with an
        /// empty Files map, and Dispose closes it afterwards.
        /// </summary>
        private readonly LoopbackServer mServer = new LoopbackServer();
        /// <summary>
        /// Created when the instance is built, so each test writes into a folder no other test
        /// sees; the first test relies on this when it counts the files left behind.
        /// </summary>
        private readonly string mFolder = Directory.CreateTempSubdirectory().FullName;
        private readonly List<long> mBytesReported = new List<long>();

        public void Dispose()
        {
            mServer.Dispose();
        }

        private static string Md5(byte[] data)
        {
            return Convert.ToHexStringLower(MD5.HashData(data));
        }

        /// <summary>
        /// Matches the downloader's progress delegate; calls that carry a status message override
        /// are skipped, so the list holds only byte counts.
        /// </summary>
        private void Progress(string url, long totalFileSize, long bytesDownloaded, double kbPerSecond, string statusMessageOverride, bool isIndeterminate)
        {
            if (statusMessageOverride == null)
            {
                mBytesReported.Add(bytesDownloaded);
            }
        }

        [Fact]
        public void CatalogPartsAreJoinedIntoTheBundleInCatalogOrder()
        {
            // 300000 bytes are cut into three 100000-byte parts. The (byte)(i * 7) pattern repeats
            // every 256 bytes, and 100000 is not a multiple of 256, so parts joined out of order
            // would not compare equal.
            byte[] bundle = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
            var catalog = new StringBuilder();
            for (int part = 0; part < 3; part++)
            {
                byte[] partData = bundle.Skip(part * 100000).Take(100000).ToArray();
                mServer.Files["parts/bundle.7z.00" + part] = partData;
                // Each catalog line is the part's MD5, two spaces and the part name, e.g. "<md5>
                // bundle.7z.000"; the part names are the bundle's name plus ".000", ".001",
                // ".002".
                catalog.AppendFormat("{0}  bundle.7z.00{1}\n", Md5(partData), part);
            }
            mServer.Files["parts/bundle.7z"] = bundle;
            string destination = Path.Combine(mFolder, "bundle.7z");

            new ThreadedFileDownloader(mServer.BaseUrl + "parts/bundle.7z", destination, Md5(bundle), catalog.ToString()).DoFileDownload(Progress);

            Assert.Equal(bundle, File.ReadAllBytes(destination));
            // The last byte count reported must be the full 300000, and exactly one file may
            // remain in the folder, so part files must not be left beside the destination.
            Assert.Equal(bundle.Length, mBytesReported.Last());
            Assert.Single(Directory.GetFiles(mFolder));
        }

        [Fact]
        public void PartWithTheWrongChecksumThrowsNamingThePart()
        {
            byte[] bundle = Encoding.ASCII.GetBytes("first part|second part");
            mServer.Files["bundle.7z"] = bundle;
            // "first part|" is 11 characters, so the split gives "first part|" and "second part".
            mServer.Files["bundle.7z.000"] = bundle.Take(11).ToArray();
            mServer.Files["bundle.7z.001"] = bundle.Skip(11).ToArray();
            // The second catalog entry holds the whole bundle's MD5 instead of the second part's,
            // so the first part verifies and the second does not; the error message must name
            // bundle.7z.001.
            string catalog = string.Format("{0}  bundle.7z.000\n{1}  bundle.7z.001\n", Md5(bundle.Take(11).ToArray()), Md5(bundle));
            var downloader = new ThreadedFileDownloader(mServer.BaseUrl + "bundle.7z", Path.Combine(mFolder, "bundle.7z"), Md5(bundle), catalog);

            Exception error = Assert.ThrowsAny<Exception>(() => downloader.DoFileDownload(Progress));

            Assert.Contains("bundle.7z.001", error.Message);
        }

        [Fact]
        public void EmptyCatalogFetchesTheBundleWholeAndAFinishedBundleIsNotFetchedAgain()
        {
            byte[] bundle = Encoding.ASCII.GetBytes("the whole bundle");
            mServer.Files["bundle.7z"] = bundle;
            string destination = Path.Combine(mFolder, "bundle.7z");

            // An empty catalog means no parts, so the bundle is fetched in one piece and checked
            // against the whole MD5.
            new ThreadedFileDownloader(mServer.BaseUrl + "bundle.7z", destination, Md5(bundle), string.Empty).DoFileDownload(Progress);
            Assert.Equal(bundle, File.ReadAllBytes(destination));

            byte[] removed;
            // After removal the server answers 404 for the bundle. The second download can then
            // only succeed by accepting the file already at the destination, even though its
            // expected MD5 carries a trailing newline.
            mServer.Files.TryRemove("bundle.7z", out removed);
            new ThreadedFileDownloader(mServer.BaseUrl + "bundle.7z", destination, Md5(bundle) + "\n", string.Empty).DoFileDownload(Progress);
            Assert.Equal(bundle, File.ReadAllBytes(destination));
        }

        [Fact]
        public void StringDownloadsAndTheMissingCatalog()
        {
            // The served text ends in a newline, and both helpers must return it unchanged.
            mServer.Files["bundle_md5"] = Encoding.ASCII.GetBytes("0123456789abcdef\n");

            Assert.Equal("0123456789abcdef\n", FileHelper.DownloadFileAsString(mServer.BaseUrl + "bundle_md5"));
            Assert.Equal("0123456789abcdef\n", FileHelper.DownloadSingleFile(mServer.BaseUrl + "bundle_md5"));
            // For a missing path, DownloadSingleFile returns an empty string while
            // DownloadFileAsString lets the WebException from the 404 escape.
            Assert.Equal(string.Empty, FileHelper.DownloadSingleFile(mServer.BaseUrl + "bundle_part_md5"));
            Assert.Throws<WebException>(() => FileHelper.DownloadFileAsString(mServer.BaseUrl + "bundle_part_md5"));
        }

        [Fact]
        public void GetExpectedContentLengthIsTheServersSize()
        {
            // Only the length matters here; the server sets ContentLength64 on every file it finds
            // and answers HEAD requests without a body.
            mServer.Files["bundle.7z"] = new byte[12345];

            Assert.Equal(12345L, FileHelper.GetExpectedContentLength(mServer.BaseUrl + "bundle.7z"));
        }

        [Fact]
        public void BuildInformationInstanceReadsTheServedDocument()
        {
            mServer.Files["buildinfo.json"] = Encoding.UTF8.GetBytes("{\"BuildIdentifier\": \"1.2.3\", \"PatchLevel\": 4, \"InstallerUrl\": \"http://127.0.0.1/b.7z\", \"InstallerMd5Url\": \"http://127.0.0.1/b_md5\", \"InstallerPartMd5Url\": \"http://127.0.0.1/b_part_md5\"}");
            // The static URL is set before Instance is read so that the document comes from this
            // test's server.
            BuildInformation.BuildInformationUrl = mServer.BaseUrl + "buildinfo.json";

            BuildInformation information = BuildInformation.Instance;

            Assert.Equal("1.2.3", information.BuildIdentifier);
            // PatchLevel is a JSON number in the document but is read back as the string "4".
            Assert.Equal("4", information.PatchLevel);
            Assert.Equal("http://127.0.0.1/b.7z", information.InstallerUrl);
            Assert.Equal("http://127.0.0.1/b_md5", information.InstallerMd5Url);
            Assert.Equal("http://127.0.0.1/b_part_md5", information.InstallerPartMd5Url);
            // The name is built as prefix, "_", build identifier, "r", patch level, "." and
            // extension, which gives "_1.2.3" + "r4" + ".7z" after the prefix.
            Assert.Equal("FirefallInstaller_1.2.3r4.7z", FileHelper.GenerateBuildSpecificFileName("FirefallInstaller", "7z", information));
        }
    }
}
