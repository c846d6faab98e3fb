// Stand-in for the Java side of the Android platform that src/ calls: files and streams over
// this machine's file system, with Android's meanings, and the cast of a system service.
using System.IO;
using System.Linq;

namespace Java.Util { }

namespace Java.Interop
{
    public static class JavaObjectExtensions
    {
        public static T JavaCast<T>(this object instance)
        {
            return (T)instance;
        }
    }
}

namespace Java.IO
{
    public class File
    {
        public string AbsolutePath { get; private set; }

        public File(string parent, string child)
        {
            this.AbsolutePath = Path.GetFullPath(Path.Combine(parent, child));
        }

        public File(File parent, string child) : this(parent.AbsolutePath, child)
        {
        }

        /// <summary>
        /// False when the directory already exists or its parent does not.
        /// </summary>
        public bool Mkdir()
        {
            if (Directory.Exists(this.AbsolutePath) || !Directory.Exists(Path.GetDirectoryName(this.AbsolutePath)))
            {
                return false;
            }
            Directory.CreateDirectory(this.AbsolutePath);
            return true;
        }

        /// <summary>
        /// The names in this directory, or null when this is not a directory.
        /// </summary>
        public string[] List()
        {
            if (!Directory.Exists(this.AbsolutePath))
            {
                return null;
            }
            return Directory.GetFileSystemEntries(this.AbsolutePath).Select(Path.GetFileName).ToArray();
        }

        public long Length()
        {
            return System.IO.File.Exists(this.AbsolutePath) ? new FileInfo(this.AbsolutePath).Length : 0;
        }

        /// <summary>
        /// Removes a file or an empty directory; false for anything else.
        /// </summary>
        public bool Delete()
        {
            if (System.IO.File.Exists(this.AbsolutePath))
            {
                System.IO.File.Delete(this.AbsolutePath);
                return true;
            }
            if (Directory.Exists(this.AbsolutePath) && !Directory.EnumerateFileSystemEntries(this.AbsolutePath).Any())
            {
                Directory.Delete(this.AbsolutePath);
                return true;
            }
            return false;
        }
    }

    public class FileOutputStream
    {
        private readonly FileStream mStream;

        public FileOutputStream(string path, bool append)
        {
            this.mStream = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write);
        }

        public void Write(byte[] buffer)
        {
            this.mStream.Write(buffer, 0, buffer.Length);
        }

        public void Close()
        {
            this.mStream.Dispose();
        }
    }

    public class FileInputStream
    {
        private readonly FileStream mStream;

        public FileInputStream(string path)
        {
            this.mStream = new FileStream(path, FileMode.Open, FileAccess.Read);
        }

        public int Read(byte[] buffer)
        {
            return this.mStream.Read(buffer, 0, buffer.Length);
        }

        public void Close()
        {
            this.mStream.Dispose();
        }
    }
}
