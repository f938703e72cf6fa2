using System;
using System.Collections.Generic;
using System.Reflection;

namespace Common
{
	/// <summary>
	/// Dynamically generate any registered class that inherits a specified object
	/// </summary>
	public class DynamicCreator<T> where T : class
	{
		public string Prefix { get; private set; }

		Dictionary<string, Type> objects = new Dictionary<string, Type>();
		
		/// <summary>
		/// Create a dynamic class generator with an optional prefix
		/// </summary>
		public DynamicCreator (string prefix)
		{
			// Throws if prefix is null; the parameterless constructor passes an empty prefix,
			// which matches every subclass name.
			Prefix = prefix.ToLower();

			// gather all the subclasses with a prefix
			foreach(Type type in GetType().GetTypeInfo().Assembly.GetTypes())
			{
				var typeInfo = type.GetTypeInfo();

				// Only concrete types deriving from T are kept; T itself is never registered
				// because IsSubclassOf excludes the type itself.
				if (typeInfo.IsSubclassOf(typeof(T)) && !typeInfo.IsAbstract) {
	
					var name = type.Name.ToLower();
					// Names differing only in case collapse to one key; the first type found wins
					// and later ones are skipped.
					if (name.StartsWith (Prefix) && !objects.ContainsKey (name)) {
						// add the object (key is lower case to ensure we can match it later)
						objects.Add (name, type);
					}
				}
				
			}
		}
		
		/// <summary>
		/// Create a dynamic class gernerator
		/// </summary>
		public DynamicCreator() : this ("") {}

		/// <summary>
		/// Create a dynamic class generator for the listed types only, keyed like the others by
		/// lower-case class name
		/// </summary>
		public DynamicCreator(params Type[] types)
		{
			Prefix = "";
			foreach (Type type in types)
				if (!objects.ContainsKey(type.Name.ToLower()))
					objects.Add(type.Name.ToLower(), type);
		}
		
		/// <summary>
		/// Create an object that matching the specified name
		/// </summary>
		public T Create(string name, params object[] args) {
			
			// Callers pass the name without the prefix, so "Bar" with prefix "foo" looks up
			// "foobar".
			var key = Prefix + name.ToLower();
			
			if (!objects.ContainsKey(key))
				return null;
			
			// Throws if args match no constructor of the registered type.
			return (T) Activator.CreateInstance(objects[key], args);
			
		}
		
		/// <summary>
		/// Create an object that is cast to a particular type matching the specified name
		/// </summary>
		public T2 Create<T2>(string name, params object[] args) where T2 : class {
			
			var key = Prefix + name.ToLower();
			
			if (!objects.ContainsKey(key))
				return null;
			
			var type = objects[key];
			// A registered type that is exactly T2, rather than a subclass of it, also returns
			// null here.
			if (!type.GetTypeInfo().IsSubclassOf(typeof(T2)))
				return null;
			
			return (T2) Activator.CreateInstance(type, args);
			
		}
	}
}
