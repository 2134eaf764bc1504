using System.Collections.Generic;
using Utils.Parsing.Ngs.Positions;

namespace Utils.Ngs.Calling
{
	/// <summary>
	/// A transcript of the genome annotation with the variants called inside its coding sequence.
	/// Orient is true on the forward strand.
	/// </summary>
	public class Transcript0
	{
		public string Id { get; }
		public string ProteintId { get; }
		public bool Orient { get; }
		public List<(string Id, AaChange Variant)> Variants { get; } = new List<(string, AaChange)>();

		public Transcript0(string id, string proteinId, bool orient)
		{
			Id = id;
			ProteintId = proteinId;
			Orient = orient;
		}
	}

	/// <summary>
	/// Change of one residue, written as e.g. A123T (1-based protein position).
	/// </summary>
	public class AaChange
	{
		public VariantClass VarClass { get; }
		public string Variant { get; }

		public AaChange(VariantClass varClass, string variant)
		{
			VarClass = varClass;
			Variant = variant;
		}
	}
}
