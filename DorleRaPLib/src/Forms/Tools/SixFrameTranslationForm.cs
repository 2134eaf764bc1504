using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BaseLibS.Mol;

namespace DorleRaPLib.Forms
{
    /// <summary>
    /// Translates a DNA sequence in all six reading frames: three on the given strand, three on its reverse
    /// complement. Stop codons show as '*', codons with other letters than A, C, G and T as 'X'.
    /// </summary>
    public class SixFrameTranslationForm : ToolForm
    {
        private static readonly Dictionary<string, char> geneticCode = CreateGeneticCode();
        private readonly TextBox dnaBox;

        public SixFrameTranslationForm() : base("Six-frame translation", "Translate")
        {
            dnaBox = AddField("DNA sequence", true);
        }

        /// <summary>The DNA to translate: FASTA header lines, white space and digits are left out, U counts as T.</summary>
        public string Dna
        {
            get { return dnaBox.Text; }
            set { dnaBox.Text = value; }
        }

        private static Dictionary<string, char> CreateGeneticCode()
        {
            var code = new Dictionary<string, char> {{"TAA", '*'}, {"TAG", '*'}, {"TGA", '*'}};
            foreach (AminoAcid aa in AminoAcids.aminoAcids)
            {
                foreach (string codon in aa.Codons)
                {
                    code[codon] = aa.Letter;
                }
            }
            return code;
        }

        /// <summary>Frames +1, +2, +3 of the sequence, then -1, -2, -3 of its reverse complement.</summary>
        public static string[] Translate(string dna)
        {
            string seq = Clean(dna);
            string rev = new string(seq.Reverse().Select(Complement).ToArray());
            var frames = new string[6];
            for (int i = 0; i < 3; i++)
            {
                frames[i] = TranslateFrame(seq, i);
                frames[i + 3] = TranslateFrame(rev, i);
            }
            return frames;
        }

        private static string Clean(string dna)
        {
            IEnumerable<string> lines = (dna ?? "").Split('\n').Where(l => !l.TrimStart().StartsWith(">"));
            return new string(string.Concat(lines).Where(char.IsLetter).Select(c => char.ToUpperInvariant(c) == 'U' ? 'T' : char.ToUpperInvariant(c)).ToArray());
        }

        private static char Complement(char c)
        {
            switch (c)
            {
                case 'A': return 'T';
                case 'T': return 'A';
                case 'C': return 'G';
                case 'G': return 'C';
                default: return 'N';
            }
        }

        private static string TranslateFrame(string seq, int offset)
        {
            var sb = new StringBuilder();
            for (int i = offset; i + 3 <= seq.Length; i += 3)
            {
                sb.Append(geneticCode.TryGetValue(seq.Substring(i, 3), out char aa) ? aa : 'X');
            }
            return sb.ToString();
        }

        protected override string Run()
        {
            string[] frames = Translate(Dna);
            string[] names = {"+1", "+2", "+3", "-1", "-2", "-3"};
            return string.Join("\r\n", frames.Select((f, i) => ">frame " + names[i] + "\r\n" + f));
        }
    }
}
