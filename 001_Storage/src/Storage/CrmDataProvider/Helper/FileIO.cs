/*
 * Creates a directory path one level at a time, under a static lock shared by every caller in the
 * process.
 */
using System;
using System.IO;
using System.Linq;

namespace Storage.CrmDataProvider.Helper
{
    public class FileIO
    {
    private static Object lockObject = new object();

    public FileIO()
    {
    }

    /// <summary>
    /// Create a Directory Tree from the Path specified.
    /// Format should be x:\x\x...... or \\x\x\x....
    /// </summary>
#pragma warning disable CS1587 // XML comment is not placed on a valid language element
        public static void CreateDirectoryTree(string inPath)
        {
            lock (lockObject)
            {
                // For "C:\a\b" the first backslash is at index 2, giving root "C:\" and parts a
                // and b. With no backslash the root is empty and the path is built as a relative
                // one.
                string[] pathParts = inPath.Substring(inPath.IndexOf(@"\") + 1)
                            .Split(new string[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);
                string rootFolder = inPath.Substring(0, inPath.IndexOf(@"\") + 1);
                if (inPath.StartsWith(@"\\"))
                {
                    // UNC paths search past the two leading backslashes: in "\\srv\share\x" the
                    // next one is at index 5, giving root "\\srv\" and parts share and x.
                    pathParts = inPath.Substring(inPath.IndexOf(@"\", 2) + 1)
                                .Split(new string[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);
                    rootFolder = inPath.Substring(0, inPath.IndexOf(@"\", 2) + 1);
                }
                foreach (string item in pathParts)
                {     
                    rootFolder = Path.Combine(rootFolder, item);
                    if (!Directory.Exists(rootFolder))
                    {
                        Directory.CreateDirectory(rootFolder);
                    }
                }
            }
        }
#pragma warning restore CS1587 // XML comment is not placed on a valid language element
    }
}
