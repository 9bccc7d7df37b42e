/*
 * Keeps the installer's own state as string values under one registry key in the local machine
 * hive, and holds a description of the build to install, downloaded as JSON. The single instance
 * is built lazily on first access, and its constructor does the download. If the download or the
 * parse fails, the failure is only logged and the build properties stay null. The static get and
 * set pairs all go through the private helpers on the same key. The setters return false until
 * CreateInstallRegistryKeyRoot has created that key. The install location stored there also
 * locates the ini file whose WritePath line this class reads and rewrites.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

#endregion

namespace DeploymentCommon
{
    /// <summary>
    /// The install settings kept in the registry, and the build that the installer installs, as
    /// the build information document on the web describes it.
    /// </summary>
    public class BuildInformation
    {
        /// <summary>
        /// Product identifier used to name the registry key and the default folders; Utils also
        /// uses it for the shortcut and uninstall entry names.
        /// </summary>
        public const string ProductIdentifierDisplay = "Firefall";

        /// <summary>
        /// Relative to Registry.LocalMachine, so writing here needs administrator rights.
        /// </summary>
        private const string sInstallRegistryKeyRoot = @"SOFTWARE\" + ProductIdentifierDisplay;
        /// <summary>
        /// Matched only at the start of a line and case-insensitively, so "writepath=" also counts.
        /// </summary>
        private const string sWritePathPrefix = "WritePath=";
        /// <summary>
        /// Stored value for each installed-component flag; a missing or different value reads as
        /// not installed.
        /// </summary>
        private const string sInstalledFlag = "1";

        /// <summary>
        /// Lazy uses its default thread-safe mode, so the download runs at most once per process,
        /// even if threads race to read Instance.
        /// </summary>
        private static readonly Lazy<BuildInformation> sInstance = new Lazy<BuildInformation>(() => new BuildInformation());

        /// <summary>
        /// Where the build information document is fetched from.
        /// </summary>
        public static string BuildInformationUrl { get; set; } = "http://beta.download-site.example/installer/buildinfo.json";

        /// <summary>
        /// The first read makes a blocking network request, so avoid that first read on a thread
        /// that must stay responsive.
        /// </summary>
        public static BuildInformation Instance
        {
            get { return sInstance.Value; }
        }

        public static string DefaultInstallDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ProductIdentifierDisplay); }
        }

        public static string DefaultSettingsDirectory
        {
            // This is per user, unlike the install directory, which lies under Program Files for
            // all users.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductIdentifierDisplay); }
        }

        /// <summary>
        /// These five properties are null when the document could not be loaded or lacks that
        /// property.
        /// </summary>
        public string BuildIdentifier { get; private set; }
        public string PatchLevel { get; private set; }
        public string InstallerUrl { get; private set; }
        public string InstallerMd5Url { get; private set; }
        public string InstallerPartMd5Url { get; private set; }

        /// <summary>
        /// The WritePath of firefall.ini in the install location, or null when it names none.
        /// </summary>
        public string UserSpecifiedSettingsDirectory
        {
            get
            {
                // The result is null when no install location is recorded, or when the ini file is
                // absent.
                string iniPath = GetFirefallIniPath();
                if (iniPath == null || !File.Exists(iniPath))
                {
                    return null;
                }

                // The first matching line wins. For example, "WritePath= D:\Data " yields
                // "D:\Data". A line reading just "WritePath=" yields an empty string, not null.
                foreach (string line in File.ReadAllLines(iniPath))
                {
                    if (line.StartsWith(sWritePathPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Substring(sWritePathPrefix.Length).Trim();
                    }
                }
                return null;
            }
        }

        private BuildInformation()
        {
            try
            {
                // Network and parse errors both throw here and land in the catch below.
                using (JsonDocument document = JsonDocument.Parse(FileHelper.DownloadFileAsString(BuildInformationUrl)))
                {
                    JsonElement root = document.RootElement;
                    BuildIdentifier = ReadDocumentValue(root, "BuildIdentifier");
                    PatchLevel = ReadDocumentValue(root, "PatchLevel");
                    InstallerUrl = ReadDocumentValue(root, "InstallerUrl");
                    InstallerMd5Url = ReadDocumentValue(root, "InstallerMd5Url");
                    InstallerPartMd5Url = ReadDocumentValue(root, "InstallerPartMd5Url");
                }
                // Logs, for example, build "1.5" with patch level "1234" as "1.5r1234".
                Logger.LogLine(string.Format("Build information: {0}r{1} from {2}", BuildIdentifier, PatchLevel, InstallerUrl));
            }
            catch (Exception ex)
            {
                // Every failure is swallowed, so Instance itself never throws; callers must expect
                // null build properties.
                Logger.LogLine(string.Format("Could not load the build information from {0}: {1}", BuildInformationUrl, ex.Message));
            }
        }

        private static string ReadDocumentValue(JsonElement root, string name)
        {
            JsonElement value;
            // JsonElement.ToString gives a string's unquoted value and the raw text of other
            // kinds, so a number 1234 becomes "1234".
            return root.TryGetProperty(name, out value) ? value.ToString() : null;
        }

        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        public static bool CreateInstallRegistryKeyRoot()
        {
            try
            {
                // CreateSubKey opens the key if it already exists, so calling this again is
                // harmless.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(sInstallRegistryKeyRoot))
                {
                    return key != null;
                }
            }
            catch (Exception ex)
            {
                Logger.LogLine(string.Format("Could not create the registry key {0}: {1}", sInstallRegistryKeyRoot, ex.Message));
                return false;
            }
        }

        public static void RemoveInstallRegistryKeyRoot()
        {
            // The false argument makes a missing key a no-op instead of an exception.
            Registry.LocalMachine.DeleteSubKeyTree(sInstallRegistryKeyRoot, false);
        }

        public static string GetInstallLocation()
        {
            return GetInstallRegistryValue("InstallLocation");
        }

        public static bool SetInstallLocation(string installLocation)
        {
            return SetInstallRegistryValue("InstallLocation", installLocation);
        }

        public static string GetInstalledSettingsDirectory()
        {
            return GetInstallRegistryValue("SettingsDirectory");
        }

        public static bool SetInstalledSettingsDirectory(string settingsDirectory)
        {
            return SetInstallRegistryValue("SettingsDirectory", settingsDirectory);
        }

        public static string GetInstallerTempDownloadDirectory()
        {
            return GetInstallRegistryValue("TempDownloadDirectory");
        }

        public static bool SetInstallerTempDownloadDirectory(string tempDownloadDirectory)
        {
            return SetInstallRegistryValue("TempDownloadDirectory", tempDownloadDirectory);
        }

        public static string GetInstalledVersion()
        {
            return GetInstallRegistryValue("InstalledVersion");
        }

        public static bool SetInstalledVersion(string version)
        {
            return SetInstallRegistryValue("InstalledVersion", version);
        }

        public static string GetInstalledPatchLevel()
        {
            return GetInstallRegistryValue("InstalledPatchLevel");
        }

        public static bool SetInstalledPatchLevel(string patchLevel)
        {
            return SetInstallRegistryValue("InstalledPatchLevel", patchLevel);
        }

        public static bool IsCppRedistX86Installed()
        {
            // Only an exact string "1" counts, so an absent key, an absent value or a non-string
            // value all read as false.
            return GetInstallRegistryValue("CppRedistX86Installed") == sInstalledFlag;
        }

        public static bool SetCppRedistX86Installed()
        {
            // Like every setter here, this returns false unless the root key already exists.
            return SetInstallRegistryValue("CppRedistX86Installed", sInstalledFlag);
        }

        public static bool IsCppRedistX64Installed()
        {
            return GetInstallRegistryValue("CppRedistX64Installed") == sInstalledFlag;
        }

        public static bool SetCppRedistX64Installed()
        {
            return SetInstallRegistryValue("CppRedistX64Installed", sInstalledFlag);
        }

        public static bool IsDirectXInstalled()
        {
            return GetInstallRegistryValue("DirectXInstalled") == sInstalledFlag;
        }

        public static bool SetDirectXInstalled()
        {
            return SetInstallRegistryValue("DirectXInstalled", sInstalledFlag);
        }

        public static bool IsXiphCodecsInstalled()
        {
            return GetInstallRegistryValue("XiphCodecsInstalled") == sInstalledFlag;
        }

        public static bool SetXiphCodecsInstalled()
        {
            return SetInstallRegistryValue("XiphCodecsInstalled", sInstalledFlag);
        }

        /// <summary>
        /// Points the WritePath line of firefall.ini in the install location at the settings
        /// directory, keeping every other line.
        /// </summary>
        public static void UpdateFirefallIni(string settingsDirectory)
        {
            // The path comes from the install location in the registry, so that must be set first.
            string iniPath = GetFirefallIniPath();
            var lines = new List<string>(File.Exists(iniPath) ? File.ReadAllLines(iniPath) : new string[0]);
            // Only the first WritePath line is replaced; every other line, and its order, is kept.
            // With no such line one is appended, and a missing file is created holding only that
            // line.
            int writePathIndex = lines.FindIndex(line => line.StartsWith(sWritePathPrefix, StringComparison.OrdinalIgnoreCase));
            if (writePathIndex >= 0)
            {
                lines[writePathIndex] = sWritePathPrefix + settingsDirectory;
            }
            else
            {
                lines.Add(sWritePathPrefix + settingsDirectory);
            }
            File.WriteAllLines(iniPath, lines);
            Logger.LogLine(string.Format("Set the WritePath of {0} to {1}", iniPath, settingsDirectory));
        }

        private static string GetFirefallIniPath()
        {
            string installLocation = GetInstallLocation();
            // An empty install location is treated like a missing one.
            return string.IsNullOrEmpty(installLocation) ? null : Path.Combine(installLocation, "firefall.ini");
        }

        private static string GetInstallRegistryValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(sInstallRegistryKeyRoot))
            {
                // `as string` turns a value of any other registry type into null. Exceptions from
                // opening the key are not caught here, unlike in the setter.
                return key == null ? null : key.GetValue(name) as string;
            }
        }

        private static bool SetInstallRegistryValue(string name, string value)
        {
            try
            {
                // The second argument opens the key writable. The key is not created here, which
                // is why a missing root returns false below.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(sInstallRegistryKeyRoot, true))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    key.SetValue(name, value);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Failures such as denied access are logged and reported as false rather than
                // thrown.
                Logger.LogLine(string.Format("Could not set the registry value {0}: {1}", name, ex.Message));
                return false;
            }
        }
    }
}
