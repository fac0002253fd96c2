using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalvoNo.Tests
{
    // Points the drive library's stand-in and the WMI stand-in at a drive file holding the given text.
    static class Drives
    {
        private static readonly string path = Path.Combine(Path.GetTempPath(), "talvono-tests-drives.txt");

        public static void Use(string text)
        {
            File.WriteAllText(path, text);
            Environment.SetEnvironmentVariable("FENLENO_DRIVES", path);
        }
    }
}
