// Stand-in for Pri.LongPath (not served here): the File, FileInfo, DirectoryInfo and Path members
// the add-in calls, handed on to System.IO.
using System.IO;
using System.Linq;

namespace Pri.LongPath
{
    /// <summary>
    /// Every call goes straight to System.IO. Paths past the Windows 260-character limit are
    /// therefore treated as System.IO treats them, without Pri.LongPath's long-path handling.
    /// </summary>
    public static class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(path);
        public static string ReadAllText(string path) => System.IO.File.ReadAllText(path);
        public static void Delete(string path) => System.IO.File.Delete(path);
    }

    public static class Path
    {
        public static string GetTempFileName() => System.IO.Path.GetTempFileName();
        public static string GetFileName(string path) => System.IO.Path.GetFileName(path);
    }

    public class FileInfo
    {
        readonly System.IO.FileInfo info;
        public FileInfo(string fileName) { info = new System.IO.FileInfo(fileName); }
        public string FullName => info.FullName;
        public string Name => info.Name;
        public string DirectoryName => info.DirectoryName;
        public long Length => info.Length;
        public bool Exists { get { info.Refresh(); return info.Exists; } }
        public void Delete() => info.Delete();
    }

    public class DirectoryInfo
    {
        readonly System.IO.DirectoryInfo info;
        public DirectoryInfo(string path) { info = new System.IO.DirectoryInfo(path); }
        public string FullName => info.FullName;
        public string Name => info.Name;
        public DirectoryInfo Parent => info.Parent == null ? null : new DirectoryInfo(info.Parent.FullName);
        public FileInfo[] GetFiles(string searchPattern, SearchOption searchOption) =>
            info.GetFiles(searchPattern, searchOption).Select(f => new FileInfo(f.FullName)).ToArray();
    }
}
