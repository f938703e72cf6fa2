namespace Cache
{
	/// <summary>
	/// The comparison of a field test. Equal is 0, the default of the old QBE format.
	/// </summary>
	public enum TestEnum
	{
		Equal,
		NotEqual,
		Less,
		LessEqual,
		Greater,
		GreaterEqual,
		Null,
		NotNull,
		Starts,
		Ends,
		Contains,
		NotStarts,
		NotEnds,
		NotContains,
		OneOf,
		NotOneOf,
		Pattern
	}
}
