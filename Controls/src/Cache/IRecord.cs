namespace Cache
{
	/// <summary>
	/// What a script function works on: a cached record, or a form showing one.
	/// </summary>
	public interface IRecord
	{
		/// <summary>
		/// The record whose values are read and written.
		/// </summary>
		Record GetRecord();

		/// <summary>
		/// Sets a field's value; a form also shows it.
		/// </summary>
		bool Set(Field f, object value);

		/// <summary>
		/// Makes a field's control read-only or editable; a plain record has no controls.
		/// </summary>
		void SetReadOnly(Field f, bool state);
	}
}
