// Stand-in for the outside library's FASTA reader: hands each entry's header and sequence to a callback.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace BaseLibS.Parse.Misc {
    public class FastaParser {
        private readonly string path;
        private readonly Func<string, string, bool> handle;

        /// <summary>
        /// handle gets each entry's header line without its '>' and its sequence; returning true
        /// stops the parsing.
        /// </summary>
        public FastaParser(string path, Func<string, string, bool> handle) {
            this.path = path;
            this.handle = handle;
        }

        public void Parse() {
            string header = null;
            var seq = new StringBuilder();
            foreach (string line in File.ReadLines(path).Concat(new[] { ">" })) {
                if (!line.StartsWith(">")) {
                    seq.Append(line.Trim());
                    continue;
                }
                if (header != null && handle(header, seq.ToString())) {
                    return;
                }
                header = line.Length > 1 ? line.Substring(1) : null;
                seq.Clear();
            }
        }
    }
}
