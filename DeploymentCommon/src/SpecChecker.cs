/*
 * Gathers the operating system version string, bitness and processor count of this machine,
 * together with an autodetect path the caller passes in, into a plain object with settable
 * properties.
 */
#region

using System;

#endregion

namespace SpecChecker
{
    /// <summary>
    /// What the installer reads of this machine.
    /// </summary>
    public class SpecInfo
    {
        public string OperatingSystem { get; set; }
        public bool Is64BitOperatingSystem { get; set; }
        public int ProcessorCount { get; set; }
        public string AutodetectPath { get; set; }
    }

    public static class Specs
    {
        /// <summary>
        /// Values are read at call time, and each call returns a new object.
        /// </summary>
        public static SpecInfo GetSpecInfo(string autodetectPath)
        {
            return new SpecInfo
                       {
                           OperatingSystem = Environment.OSVersion.VersionString,
                           Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
                           ProcessorCount = Environment.ProcessorCount,
                           AutodetectPath = autodetectPath
                       };
        }
    }
}
