// Stand-in for the outside library's inter-process lock on a path (a ".lock" file held open exclusively).
using System;
using System.IO;
using System.Threading;

namespace BaseLibS.Util {
    public class LockFile {
        private readonly string lockPath;
        private FileStream stream;
        public LockFile(string path) {
            lockPath = path + ".lock";
        }
        /// <summary>Blocks until this process holds the lock; the lock file is created if missing.</summary>
        public void Lock() {
            if (stream != null) {
                return;
            }
            string dir = Path.GetDirectoryName(Path.GetFullPath(lockPath));
            if (!string.IsNullOrEmpty(dir)) {
                Directory.CreateDirectory(dir);
            }
            while (true) {
                try {
                    stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1,
                        FileOptions.DeleteOnClose);
                    return;
                } catch (IOException) {
                    Thread.Sleep(50);
                } catch (UnauthorizedAccessException) {
                    Thread.Sleep(50);
                }
            }
        }
        public void Release() {
            stream?.Dispose();
            stream = null;
        }
    }
}
