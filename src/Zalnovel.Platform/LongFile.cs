using System.IO;

namespace Zalnovel.Platform
{
    /// <summary>
    /// The file operations of the compiler, handed on to System.IO.
    /// </summary>
    public static class LongFile
    {
        public static void Copy(string source, string destination, bool overwrite)
        {
            File.Copy(source, destination, overwrite);
        }

        public static void WriteAllBytes(string path, byte[] bytes)
        {
            File.WriteAllBytes(path, bytes);
        }
    }
}
