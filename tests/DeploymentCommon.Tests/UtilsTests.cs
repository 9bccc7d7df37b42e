/*
 * Checks Utils and Specs against the running machine: a traceroute to loopback, named mutex
 * visibility, process lookup by name, starting a launcher from an install folder, and hardware
 * details compared with Environment. The results depend on the host, and the launcher test writes
 * a shell script and sets Unix file modes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SpecChecker;
using Xunit;

namespace DeploymentCommon.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void TracerouteToLoopbackEndsAtTheFirstHop()
        {
            string report = Utils.Traceroute("127.0.0.1");

            // The report is a header line followed by one tab-separated line per hop; loopback is
            // reached at hop 1, so exactly two lines remain.
            string[] lines = report.Trim().Split('\n');
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("1\t127.0.0.1\t", lines[1]);
        }

        [Fact]
        public void NamedMutexIsSeenOnceCreated()
        {
            string name = "DeploymentCommonTests_" + Guid.NewGuid().ToString("N");
            Assert.False(Utils.MutexExists(name));

            using (Mutex mutex = Utils.CreateNamedMutex(name))
            {
                Assert.True(Utils.MutexExists(name));
            }
        }

        [Fact]
        public void AreProcessesRunningFindsOnlyRunningNames()
        {
            string ownName = Process.GetCurrentProcess().ProcessName;

            // One running name in the list is enough for true, even next to a name that matches no
            // process.
            Assert.True(Utils.AreProcessesRunning(true, new[] { "NoSuchProcess_" + Guid.NewGuid().ToString("N"), ownName }));
            Assert.False(Utils.AreProcessesRunning(true, new[] { "NoSuchProcess_" + Guid.NewGuid().ToString("N") }));
        }

        [Fact]
        public void StartFirefallLauncherRunsTheLauncherInTheInstallFolder()
        {
            string installPath = Directory.CreateTempSubdirectory().FullName;
            string launcherPath = Path.Combine(installPath, "FirefallLauncher.exe");
            // The launcher is a shell script that writes its working directory to started.txt, so
            // the test can tell whether it ran in the install folder.
            File.WriteAllText(launcherPath, "#!/bin/sh\npwd > started.txt\n");
            File.SetUnixFileMode(launcherPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            Utils.StartFirefallLauncher(installPath);

            string startedPath = Path.Combine(installPath, "started.txt");
            // The launcher runs in its own process, so the test polls up to 100 times at 50 ms,
            // about five seconds, until started.txt exists and is not empty.
            for (int i = 0; i < 100 && (!File.Exists(startedPath) || new FileInfo(startedPath).Length == 0); i++)
            {
                Thread.Sleep(50);
            }
            Assert.Equal(installPath, File.ReadAllText(startedPath).Trim());
        }

        [Fact]
        public void GetSpecInfoReadsThisMachine()
        {
            // The "autodetect" argument must come back unchanged as AutodetectPath.
            SpecInfo info = Specs.GetSpecInfo("autodetect");

            Assert.Equal(Environment.ProcessorCount, info.ProcessorCount);
            Assert.Equal(Environment.Is64BitOperatingSystem, info.Is64BitOperatingSystem);
            Assert.Equal(Environment.OSVersion.VersionString, info.OperatingSystem);
            Assert.Equal("autodetect", info.AutodetectPath);
        }
    }
}
