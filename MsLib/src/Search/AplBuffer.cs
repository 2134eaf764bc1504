/*
 * Gathers output lines in memory and writes them to a StreamWriter in insertion order on Flush,
 * then empties itself so it can be reused.
 */
using System.Collections.Generic;
using System.IO;

namespace MsLib.Search
{
    public class AplBuffer
    {
        private readonly List<string> lines = new List<string>();

        public void AppendLine(string s)
        {
            lines.Add(s);
        }

        /// <summary>
        /// The list is cleared after writing, so a second Flush without new lines writes nothing.
        /// </summary>
        public void Flush(StreamWriter writer)
        {
            foreach (var line in lines)
            {
                writer.WriteLine(line);
            }

            lines.Clear();
        }
    }
}
