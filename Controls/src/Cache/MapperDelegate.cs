namespace Cache
{
	/// <summary>
	/// Looks up the value for one {key} of a template, as display text when formatted.
	/// </summary>
	public delegate string MapperDelegate(string key, bool formatted);
}
