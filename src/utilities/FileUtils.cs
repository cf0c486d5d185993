/*
 * Moves a file after deleting any file already at the destination, because File.Move throws if the
 * target exists.
 */
using System.IO;

namespace utilities
{
    public static class FileUtils
    {
        public static void MoveFile(string srcFilePath, string dstFilePath)
        {
            if (File.Exists(dstFilePath))
            {
                File.Delete(dstFilePath);
            }
            File.Move(srcFilePath, dstFilePath);
        }
    }
}
