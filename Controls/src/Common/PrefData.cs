/*
 * Binds one preference, named by section and name, to form controls through IFieldData and
 * IControlData. Values are stored as strings in the Preferences singleton and are converted to
 * DataType by Data.ChangeType when read. A field is disabled when it was built disabled, when its
 * preference is locked, or when its dependant's current value equals that dependant's
 * disable_value. PrefStr, PrefInt and PrefBool fix the data type, and PrefBool stores true and
 * false as 1 and 0.
 */
using System;

namespace Common
{
	class PrefData : IFieldData, IControlData
	{
		protected string section;
		protected string name;
		protected string label;
		protected bool Disabled;
		protected object default_value;
		protected object disable_value;
		protected Type DataType;
		public bool AutoLabel { get; set; }
		public bool LabelAbove { get; set; }

		protected OptionList options;
		protected PrefData Dependant;

		public PrefData( string section, string name, string label, Type data_type, object default_value = null, bool disabled = false, object disable_value = null, PrefData dependant = null, bool auto_label=true, bool label_above=false)
		{
			this.section = section;
			this.name = name;
			this.label = label;
			this.DataType = data_type;
			// The lock state is read only once, at construction, so a lock set later is not seen
			// by this instance.
			this.Disabled = disabled || Preferences.IsLocked( section, name );
			this.default_value = default_value;
			this.disable_value = disable_value;
			this.Dependant = dependant;
			this.AutoLabel = auto_label;
			this.LabelAbove = label_above;
		}

		public virtual object GetObj( bool convert_null = false )
		{
			var value = Preferences.Instance[section, name];
			// An empty stored value, including one never set, makes GetObj write the default back
			// and return the default unconverted.
			if ( string.IsNullOrEmpty( value ) ) {
				SetObj( default_value );
				return default_value;
			}

			return Data.ChangeType( value, DataType );
		}

		public virtual bool SetObj( object value )
		{
			var new_value = Data.ChangeType<string>( value ) ?? "";
			var old_value = Preferences.Instance[section, name] ?? "";
			// Returns true when the value was already the same and nothing was written, and false
			// when the value changed.
			bool same = new_value.Equals( old_value );
			if( !same ) {
				Preferences.Instance[section, name] = new_value;
			}

			return same;
		}

		public bool HasChanged()
		{
			return Preferences.Instance.HasChanged( section, name );
		}

		public bool IsReadonly()
		{
			return false;
		}

		public DisableEnum DisableState()
		{
			var disabled = DisableEnum.Enabled;

			if( Disabled ) {
				disabled = DisableEnum.Disabled;
			} else if ( this.Dependant != null && this.Dependant.disable_value != null ) {
				object dep_value = Dependant.GetObj();
				if ( dep_value == null ) {
					disabled = DisableEnum.Disabled;
				} else if ( dep_value.Equals( Dependant.disable_value ) ) {
					disabled = DisableEnum.Disabled;
				}
			}

			return disabled;
		}

		public string GetLabel()
		{
			return label;
		}

		public bool IsBoldLabel()
		{
			return false;
		}

		public bool IsLabelAbove()
		{
			return LabelAbove;
		}

		public bool IsAutoLabel()
		{
			return AutoLabel;
		}

		public OptionList GetOptions()
		{
			return options;
		}

		public int MaxLength()
		{
			return 0;
		}
	}

	class PrefStr: PrefData
	{
		public PrefStr( string section, string name, string label, string default_value = "", bool disabled = false, string disable_value = "", PrefData dependant = null, bool auto_label = true, bool label_above = false, OptionList options = null ) :
			base( section, name, label, typeof( System.String ), default_value, disabled, disable_value, dependant, auto_label, label_above )
		{
			if ( options != null ) {
				this.options = options;
			}
		}
	}

	class PrefInt: PrefData
	{
		public PrefInt( string section, string name, string label, int default_value = 0, bool disabled = false, int disable_value = 0, PrefData dependant = null, bool auto_label = true, bool label_above = false ) :
			base( section, name, label, typeof( System.Int32 ), default_value, disabled, disable_value, dependant, auto_label, label_above )
		{
		}
	}

	class PrefBool: PrefInt
	{
		/// <summary>
		/// With disable_value false stored as 0, a PrefBool used as a dependant disables the fields
		/// that depend on it while its stored value is 0.
		/// </summary>
		public PrefBool( string section, string name, string label, bool default_value = false, bool disabled = false, bool disable_value = false, PrefData dependant = null, bool auto_label = true, bool label_above = false ) :
			base( section, name, label, default_value ? 1 : 0, disabled, disable_value ? 1 : 0, dependant, auto_label, label_above )
		{
		}
	}
}
