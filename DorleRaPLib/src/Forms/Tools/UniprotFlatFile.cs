/*
 * Parses UniProt flat-file text lazily, line by line, into UniprotEntry objects, which the UniProt
 * tools write out. Each line is dispatched on its two-letter code into the current entry's fields.
 * An "SQ" line switches to sequence mode, where every following line up to "//" is sequence. "//"
 * yields the entry and starts a fresh one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DorleRaPLib.Forms
{
    /// <summary>One entry of a UniProt text file (the .dat flat file layout).</summary>
    internal class UniprotEntry
    {
        public string EntryName = "";
        public readonly List<string> Accessions = new List<string>();
        public string ProteinName = "";
        public readonly List<string> GeneNames = new List<string>();
        public string Organism = "";
        public string TaxonomyId = "";
        public readonly StringBuilder Sequence = new StringBuilder();

        /// <summary>
        /// Falls back to the entry name when no AC line gave an accession.
        /// </summary>
        public string Accession => Accessions.Count > 0 ? Accessions[0] : EntryName;

        /// <summary>Reads the entries of a UniProt text file: two-letter line codes, "//" ending each entry.</summary>
        public static IEnumerable<UniprotEntry> Read(string path)
        {
            // An entry is yielded only at a "//" line, so lines after the last "//" produce no
            // entry.
            var entry = new UniprotEntry();
            bool inSequence = false;
            // File.ReadLines streams the file: it is opened when enumeration starts and closed
            // when it ends.
            foreach (string line in File.ReadLines(path))
            {
                if (line.StartsWith("//"))
                {
                    yield return entry;
                    entry = new UniprotEntry();
                    inSequence = false;
                    continue;
                }
                if (inSequence)
                {
                    // Only letters are kept, so the spaces and position numbers of sequence lines
                    // drop out.
                    entry.Sequence.Append(new string(line.Where(char.IsLetter).ToArray()));
                    continue;
                }
                string code = line.Length >= 2 ? line.Substring(0, 2) : line;
                // The text starts at column 5, after the two-letter code and its padding; a line
                // of five characters or fewer gives "".
                string text = line.Length > 5 ? line.Substring(5).Trim() : "";
                switch (code)
                {
                    case "ID":
                        // For example, "CYC_HUMAN Reviewed; 105 AA." gives "CYC_HUMAN".
                        entry.EntryName = text.Split(' ')[0];
                        break;
                    case "AC":
                        // Several AC lines add up in file order.
                        entry.Accessions.AddRange(text.Split(';').Select(a => a.Trim()).Where(a => a.Length > 0));
                        break;
                    case "DE":
                        // Only the first RecName full name counts; AltName lines and later
                        // RecNames are skipped.
                        if (entry.ProteinName.Length == 0 && text.StartsWith("RecName: Full="))
                        {
                            entry.ProteinName = Value(text.Substring("RecName: Full=".Length));
                        }
                        break;
                    case "GN":
                        foreach (string part in text.Split(';').Select(p => p.Trim()).Where(p => p.StartsWith("Name=")))
                        {
                            entry.GeneNames.Add(Value(part.Substring("Name=".Length)));
                        }
                        break;
                    case "OS":
                        // Continued OS lines are joined with a space and the final '.' trimmed, so
                        // "Homo sapiens (Human)." gives "Homo sapiens (Human)".
                        entry.Organism = (entry.Organism + " " + text).Trim().TrimEnd('.');
                        break;
                    case "OX":
                        if (text.StartsWith("NCBI_TaxID="))
                        {
                            entry.TaxonomyId = Value(text.Substring("NCBI_TaxID=".Length));
                        }
                        break;
                    case "SQ":
                        inSequence = true;
                        break;
                }
            }
        }

        /// <summary>The value up to its first ';' or evidence tag ('{').</summary>
        private static string Value(string s)
        {
            // For example, "9606;" gives "9606" and "Cytochrome c {ECO:0000269};" gives
            // "Cytochrome c".
            int end = s.IndexOfAny(new[] {';', '{'});
            return (end < 0 ? s : s.Substring(0, end)).Trim();
        }
    }
}
