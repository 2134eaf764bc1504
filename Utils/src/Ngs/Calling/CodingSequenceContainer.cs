namespace Utils.Ngs.Calling
{
	/// <summary>
	/// A transcript with its exons over a stretch of genome sequence that starts at globalOffset.
	/// </summary>
	class CodingSequenceContainer
	{
		public Transcript0 Transcript { get; }
		public char[] Sequence { get; }
		public Exon[] Exons { get; }
		public uint GlobalOffset { get; }

		public CodingSequenceContainer(Transcript0 transcript, char[] sequence, Exon[] exons, uint globalOffset)
		{
			Transcript = transcript;
			Sequence = sequence;
			Exons = exons;
			GlobalOffset = globalOffset;
		}
	}
}
