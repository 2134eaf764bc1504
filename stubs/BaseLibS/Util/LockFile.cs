// Stand-in for the outside library's inter-process lock on a folder: a lock file inside it, held open exclusively.
using System;
using System.IO;
using System.Threading;

namespace BaseLibS.Util {
    public class LockFile {
        private readonly string folder;
        private FileStream stream;
        public LockFile(string folder) {
            this.folder = folder;
        }
        /// <summary>Blocks until this process holds the lock; the folder is created if missing.</summary>
        public void Lock() {
            if (stream != null) {
                return;
            }
            Directory.CreateDirectory(folder);
            string lockPath = Path.Combine(folder, ".lock");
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
