namespace Utils.Parsing.Ngs.Positions
{
	/// <summary>
	/// Effect of a single-base change on the protein it falls into.
	/// </summary>
	public enum VariantClass
	{
		Synonymous,
		NonSynonymous,
		StopGain
	}
}
