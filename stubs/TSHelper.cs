// Stand-in for NationalInstruments.TestStand.Utility.TSHelper, a helper library that the test
// executive engine ships and that can't be had here. Only the member the library calls.
using System.IO;

namespace NationalInstruments.TestStand.Utility
{
    public static class TSHelper
    {
        /// <summary>
        /// Creates an empty file named baseName + extension in the directory, with a number added
        /// to the name when that name is taken, and returns its full path.
        /// </summary>
        public static string CreateUniqueFile(string directory, string baseName, string extension)
        {
            string path = Path.GetFullPath(Path.Combine(directory, baseName + extension));
            for (int number = 1; File.Exists(path); number++)
            {
                path = Path.GetFullPath(Path.Combine(directory, baseName + number + extension));
            }
            File.Create(path).Dispose();
            return path;
        }
    }
}
