using System;
using System.Collections.Generic;

namespace Common
{
	/// <summary>
	/// A simpler way to access a dictionary, where the index operator returns null/default
	/// if the object isn't in the dictionary
	/// </summary>
    public class Map<T1, T2> : Dictionary<T1, T2>
    {
		/// <summary>
		/// Index operator to provide lookup
		/// </summary>
		new public T2 this[T1 key]
		{
			// Missing keys give default(T2), so for value types a stored zero and an absent key
			// read the same.
			get
			{
				// if the mapping exists, return it
				if (ContainsKey(key))
					return base[key];
				
				// else return default
				return default(T2);
			}
			set
			{
				// if the new value is null, remove the mapping
				if (value == null) {
					// Assigning null deletes the key, so a stored null is never visible through
					// this indexer and reads of it yield default.
					if (ContainsKey (key))
						this.Remove(key);
					return;
				} 
				
				// else set the value
				base[key] = value;
				
			}
		}

    }
	
	/// <summary>
	/// A simpler way to access a dictionary, where the index operator returns string.Empty instead of null
	/// </summary>
	public class MapToString<T> : Dictionary<T, string>
	{
		
		/// <summary>
		/// Index operator to provide lookup
		/// </summary>
		new public string this[T key]
		{
			get
			{
				// if the mapping exists, return it
				if (ContainsKey(key))
					return base[key];
				
				// else return empty
				return "";
			}
			set
			{
				// if the new value is null, remove the mapping
				if (string.IsNullOrEmpty(value)) {
					if (ContainsKey (key))
						this.Remove(key);
					return;
				} 
				
				// else set the value
				base[key] = value;
				
			}
		}
		
		
	}

    public class StringMap : MapToString<string>
    {
		/// <summary>
		/// Find a mapping value based on the key (and formatting)
		/// </summary>
		public string FindMapping(string key, bool formatted)
        {
			// The formatted flag is not used; lookup is the plain forgiving indexer returning ""
			// when absent.
			return this[key];
        }
    }
}
