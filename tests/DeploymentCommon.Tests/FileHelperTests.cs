/*
 * Checks FileHelper's local-file helpers: unpacking a checked-in 7z archive from TestData with
 * progress callbacks, folder containment tests on paths, and MD5 digests of files. Each test works
 * on its own temporary folder or file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace DeploymentCommon.Tests
{
    public class FileHelperTests
    {
        [Fact]
        public void DecompressFilesLzmaUnpacksFoldersAndReportsUpTo100()
        {
            string destination = Directory.CreateTempSubdirectory().FullName;
            var percents = new List<long>();

            // The callback receives every progress event; the test requires the percentages never
            // to decrease and to end at exactly 100.
            FileHelper.DecompressFilesLzma(Path.Combine("TestData", "bundle.7z"), destination, args => percents.Add(args.PercentDone));

            Assert.Equal("Bundle readme\n", File.ReadAllText(Path.Combine(destination, "readme.txt")));
            // The nested file is checked by digest, so data/values.bin must be restored under its
            // subfolder with its content intact.
            Assert.Equal("2bcd3c4de20c918e19fab5c36249c70d", FileHelper.GetMd5Hash(Path.Combine(destination, "data", "values.bin")));
            Assert.Equal(percents.OrderBy(percent => percent), percents);
            Assert.Equal(100L, percents.Last());
        }

        [Fact]
        public void IsSameOrSubfolderComparesWholeFolderNames()
        {
            string game = Path.Combine(Path.GetTempPath(), "Game");

            // An upper-cased path with a trailing separator must still count as the same folder,
            // so the comparison ignores case and a trailing separator.
            Assert.True(FileHelper.IsSameOrSubfolder(game, game.ToUpperInvariant() + Path.DirectorySeparatorChar));
            Assert.True(FileHelper.IsSameOrSubfolder(game, Path.Combine(game, "settings")));
            // "Game2" begins with the same text as "Game" but is a sibling, so matching must stop
            // at folder boundaries rather than at a plain text prefix; an empty path is never
            // inside.
            Assert.False(FileHelper.IsSameOrSubfolder(game, Path.Combine(Path.GetTempPath(), "Game2")));
            Assert.False(FileHelper.IsSameOrSubfolder(game, string.Empty));
        }

        [Fact]
        public void GetMd5HashIsLowercaseHex()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "hello world");

            Assert.Equal("5eb63bbbe01eeed093cb22bb8f5acdc3", FileHelper.GetMd5Hash(path));
        }
    }
}
