namespace Utils.Ngs.Calling
{
	/// <summary>
	/// Exon of a transcript in 0-based genome coordinates, End exclusive.
	/// </summary>
	public class Exon
	{
		public uint Start { get; }
		public uint End { get; }

		public Exon(uint start, uint end)
		{
			Start = start;
			End = end;
		}
	}
}
