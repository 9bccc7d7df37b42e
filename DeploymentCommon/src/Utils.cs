/*
 * Holds static helpers for the installer's machine-level work: the admin check, process-wide
 * networking settings, diagnostics such as traceroute and DNS logging, install-folder permissions,
 * shortcuts, the uninstall entry, launching the launcher, and checks for mutexes and running
 * processes. The shortcut and uninstall helpers read the install location, version and patch level
 * from BuildInformation's registry values, so those values must be stored before these helpers are
 * called.
 */
#region

using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

#endregion

namespace DeploymentCommon
{
    public static class Utils
    {
        /// <summary>
        /// The launcher file name is joined to the install location both for shortcut targets and
        /// for StartLauncher.
        /// </summary>
        private const string sLauncherExecutable = "FirefallLauncher.exe";
        /// <summary>
        /// The trailing backslash lets the product identifier be appended directly to form the
        /// entry's key.
        /// </summary>
        private const string sUninstallRegistryKeyRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const int sMaxTracerouteHops = 30;
        /// <summary>
        /// Each hop waits up to this timeout, so a route that never answers takes at most 30 × 3 s
        /// = 90 s.
        /// </summary>
        private const int sTracerouteTimeoutMilliseconds = 3000;

        /// <summary>
        /// One identifier for this run, written into the log and sent with every event.
        /// </summary>
        public static readonly string LogIdentifier = Guid.NewGuid().ToString();

        public static bool IsAdmin
        {
            // This checks the current token, so it stays false under UAC until the process runs
            // elevated.
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        /// <summary>
        /// Process-wide web settings: enough connections per host for the parallel part downloads,
        /// and no "Expect: 100-continue" round trip.
        /// </summary>
        public static void InitializeNetworking()
        {
            // The limit of 16 is well above the four part downloads that can run at once.
            ServicePointManager.DefaultConnectionLimit = 16;
            ServicePointManager.Expect100Continue = false;
        }

        public static BitmapSource ConvertBitmap(Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                // The stream is rewound so the decoder reads the PNG from its start. OnLoad
                // decodes the pixels at once, so the stream can be disposed right after.
                stream.Position = 0;
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }

        /// <summary>
        /// A report with one line per hop on the way to the host, ending when the host answers.
        /// </summary>
        public static string Traceroute(string host)
        {
            var report = new StringBuilder();
            report.AppendLine(string.Format("Traceroute to {0}", host));
            try
            {
                using (var ping = new Ping())
                {
                    byte[] buffer = new byte[32];
                    for (int ttl = 1; ttl <= sMaxTracerouteHops; ttl++)
                    {
                        // Each probe allows one more hop. The second PingOptions argument sets
                        // don't-fragment.
                        PingReply reply = ping.Send(host, sTracerouteTimeoutMilliseconds, buffer, new PingOptions(ttl, true));
                        // TtlExpired means the router at that hop answered, and Success means the
                        // host itself answered. Any other status is written as "*" with the status
                        // name.
                        if (reply.Status == IPStatus.Success || reply.Status == IPStatus.TtlExpired)
                        {
                            report.AppendLine(string.Format("{0}\t{1}\t{2} ms", ttl, reply.Address, reply.RoundtripTime));
                        }
                        else
                        {
                            report.AppendLine(string.Format("{0}\t*\t{1}", ttl, reply.Status));
                        }

                        if (reply.Status == IPStatus.Success)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure, such as a host that does not resolve, ends the report but keeps the
                // hops already written.
                report.AppendLine(string.Format("Traceroute failed: {0}", ex.Message));
            }
            return report.ToString();
        }

        public static void LogResolverIdentity()
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only interfaces that are up are listed, with one log line per DNS server.
                if (networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (IPAddress dnsAddress in networkInterface.GetIPProperties().DnsAddresses)
                    {
                        Logger.LogLine(string.Format("DNS server on {0}: {1}", networkInterface.Name, dnsAddress));
                    }
                }
            }
        }

        /// <summary>
        /// Gives the built-in Users group inherited modify rights on the install folder, so the
        /// game can be updated there without elevation.
        /// </summary>
        public static void ResetInstallFolderPermissions(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                // A missing path is silently ignored.
                return;
            }

            try
            {
                var directory = new DirectoryInfo(path);
                DirectorySecurity security = directory.GetAccessControl();
                // The rule is added to the existing ACL rather than replacing it, and its flags
                // make subfolders and files inherit it.
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                                                                FileSystemRights.Modify,
                                                                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                                PropagationFlags.None,
                                                                AccessControlType.Allow));
                directory.SetAccessControl(security);
                Logger.LogLine(string.Format("Reset the permissions of {0}", path));
            }
            catch (Exception ex)
            {
                // Failures are logged, never thrown, so installation goes on without the change.
                Logger.LogLine(string.Format("Could not reset the permissions of {0}: {1}", path, ex.Message));
            }
        }

        public static void CreateShortcut()
        {
            string installLocation = BuildInformation.GetInstallLocation();
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            // WScript.Shell is a COM object reached through late binding with dynamic.
            dynamic shell = Activator.CreateInstance(shellType);
            foreach (string shortcutPath in GetShortcutPaths())
            {
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                // Both shortcut locations get the same target and working folder.
                shortcut.TargetPath = Path.Combine(installLocation, sLauncherExecutable);
                shortcut.WorkingDirectory = installLocation;
                shortcut.Save();
                Logger.LogLine(string.Format("Created the shortcut {0}", shortcutPath));
            }
        }

        public static void RemoveShortcuts()
        {
            foreach (string shortcutPath in GetShortcutPaths())
            {
                // Only shortcuts that exist are deleted, so this can run after a partial install.
                if (File.Exists(shortcutPath))
                {
                    File.Delete(shortcutPath);
                    Logger.LogLine(string.Format("Removed the shortcut {0}", shortcutPath));
                }
            }
        }

        private static string[] GetShortcutPaths()
        {
            string shortcutName = BuildInformation.ProductIdentifierDisplay + ".lnk";
            // Create and remove share these two all-users paths, one on the desktop and one in the
            // Start menu programs folder, so the two methods stay in step.
            return new[]
                       {
                           Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), shortcutName),
                           Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), shortcutName)
                       };
        }

        /// <summary>
        /// The entry in the Windows "Uninstall a program" list, which runs this installer with
        /// /uninstall.
        /// </summary>
        public static void RegisterUninstaller()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(sUninstallRegistryKeyRoot + BuildInformation.ProductIdentifierDisplay))
            {
                key.SetValue("DisplayName", BuildInformation.ProductIdentifierDisplay);
                // For example, version "1.5" with patch level "1234" shows as "1.5r1234".
                key.SetValue("DisplayVersion", string.Format("{0}r{1}", BuildInformation.GetInstalledVersion(), BuildInformation.GetInstalledPatchLevel()));
                key.SetValue("InstallLocation", BuildInformation.GetInstallLocation());
                // Quoting the current executable's path keeps the command valid when the path
                // contains spaces.
                key.SetValue("UninstallString", string.Format("\"{0}\" /uninstall", Environment.ProcessPath));
            }
            Logger.LogLine("Registered the uninstaller");
        }

        public static void UnregisterUninstaller()
        {
            // The false argument makes a missing entry a no-op.
            Registry.LocalMachine.DeleteSubKeyTree(sUninstallRegistryKeyRoot + BuildInformation.ProductIdentifierDisplay, false);
            Logger.LogLine("Unregistered the uninstaller");
        }

        public static void StartFirefallLauncher(string installPath)
        {
            string launcherPath = Path.Combine(installPath, sLauncherExecutable);
            Logger.LogLine(string.Format("Starting {0}", launcherPath));
            // With UseShellExecute off, the executable starts directly, with the install folder as
            // its working directory.
            Process.Start(new ProcessStartInfo(launcherPath)
                              {
                                  WorkingDirectory = installPath,
                                  UseShellExecute = false
                              });
        }

        public static bool MutexExists(string name)
        {
            Mutex existing;
            if (Mutex.TryOpenExisting(name, out existing))
            {
                // The opened handle is released at once, so this only tests whether the mutex
                // exists and never holds it.
                existing.Dispose();
                return true;
            }
            return false;
        }

        /// <summary>
        /// A named mutex that this process holds for as long as it keeps it.
        /// </summary>
        public static Mutex CreateNamedMutex(string name)
        {
            // With true as its first argument, the calling thread gets ownership only if this call
            // created the mutex. This overload does not report which happened, so MutexExists is
            // the way to tell beforehand.
            return new Mutex(true, name);
        }

        public static bool AreProcessesRunning(bool logRunningProcesses, string[] processNames)
        {
            bool anyRunning = false;
            foreach (string processName in processNames)
            {
                // The loop does not stop at the first match, so every running instance gets
                // logged, and each Process object is disposed.
                foreach (Process process in Process.GetProcessesByName(processName))
                {
                    anyRunning = true;
                    if (logRunningProcesses)
                    {
                        Logger.LogLine(string.Format("{0} is running (process id {1})", processName, process.Id));
                    }
                    process.Dispose();
                }
            }
            return anyRunning;
        }
    }
}
