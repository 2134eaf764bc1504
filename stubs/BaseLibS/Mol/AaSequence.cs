// Stand-in for BaseLibS.Mol.AaSequence: an amino acid sequence in binary form.
using System.IO;
using System.Text;

namespace BaseLibS.Mol {
	public class AaSequence {
		private readonly string sequence;
		public AaSequence(string sequence) {
			this.sequence = sequence;
		}
		/// <summary>Reads what Write wrote; at the end of the stream this throws EndOfStreamException.</summary>
		public AaSequence(BinaryReader reader) {
			int n = reader.ReadInt32();
			byte[] b = reader.ReadBytes(n);
			if (b.Length < n) throw new EndOfStreamException();
			sequence = Encoding.ASCII.GetString(b);
		}
		public void Write(BinaryWriter writer) {
			writer.Write(sequence.Length);
			writer.Write(Encoding.ASCII.GetBytes(sequence));
		}
		public override string ToString() => sequence;
	}
}
