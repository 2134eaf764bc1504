// Stand-in for the outside library's reader that returns the lines of a text file from the last to the first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BaseLibS.Util {
    public class StreamBackwardReader : IDisposable {
        private const int bufferSize = 4096;
        private readonly FileStream stream;
        private long position;
        private readonly List<byte> pending = new List<byte>();

        public StreamBackwardReader(string path) {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            position = stream.Length;
        }

        /// <summary>The line before the last one returned (line ends not included), or null at the start of the file.</summary>
        public string ReadLine() {
            if (position <= 0 && pending.Count == 0) return null;
            List<byte> line = new List<byte>();
            byte[] buffer = new byte[bufferSize];
            while (true) {
                if (pending.Count == 0) {
                    if (position <= 0) break;
                    int n = (int) Math.Min(bufferSize, position);
                    position -= n;
                    stream.Seek(position, SeekOrigin.Begin);
                    int read = 0;
                    while (read < n) read += stream.Read(buffer, read, n - read);
                    for (int i = 0; i < n; i++) pending.Add(buffer[i]);
                }
                byte b = pending[pending.Count - 1];
                pending.RemoveAt(pending.Count - 1);
                if (b == '\n') {
                    if (line.Count > 0 || !atFileEnd) break;
                    atFileEnd = false;
                    continue;
                }
                atFileEnd = false;
                if (b != '\r') line.Add(b);
            }
            line.Reverse();
            return Encoding.UTF8.GetString(line.ToArray());
        }

        private bool atFileEnd = true;

        public void Dispose() {
            stream.Dispose();
        }
    }
}
