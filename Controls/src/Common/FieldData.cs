/*
 * Provides small adapters for controls that are not backed by record fields. PropertyFieldData
 * exposes one property of an object through reflection as a read-only field. SimpleField holds a
 * typed value in memory and raises OnSelect when it changes. The action classes wrap a delegate,
 * and DependantAction disables itself while another field is empty.
 */
using System;
using System.Reflection;

namespace Common
{
    public class StaticControlData : IControlData
    {
        private string Label;

        public StaticControlData(string label) { this.Label = label; }
        public StaticControlData() : this(null) { }

        public DisableEnum DisableState() { return DisableEnum.Enabled; }
        public string GetLabel() { return this.Label; }
    }

    public class PropertyFieldData : IFieldData, IControlData
    {
        private object Obj;
        private Type ObjType;
        private string PropName;
        private PropertyInfo Prop;
        private string label;
        private bool AutoLabel;
        private bool LabelAbove;

        public PropertyFieldData(object obj, string prop_name, string label, bool auto_label = true, bool label_above = false)
        {
            this.Obj = obj;
            // A null obj throws here, when GetType is called.
            this.ObjType = this.Obj.GetType();
            this.PropName = prop_name;
            // GetProperty returns null when no public property of that name exists, and GetObj
            // then returns null rather than throwing.
            this.Prop = this.ObjType.GetProperty(this.PropName);
            this.AutoLabel = auto_label;
            this.LabelAbove = label_above;
            this.label = label;
        }
        public PropertyFieldData(object obj, string prop_name) : this(obj, prop_name, null, true, false) { }

        public object GetObj(bool convert_null = false) { return (this.Prop != null) ? this.Prop.GetValue(this.Obj, null) : null; }
        /// <summary>
        /// The wrapped property is never written: SetObj always returns false and IsReadonly is
        /// true.
        /// </summary>
        public bool SetObj(object value) { return false; }
        public bool HasChanged() { return false; }
        public bool IsReadonly() { return true; }
        public DisableEnum DisableState() { return DisableEnum.Enabled; }
        public string GetLabel() { return this.label; }
        public bool IsBoldLabel() { return false; }
        public bool IsLabelAbove() { return this.LabelAbove; }
        /// <summary>
        /// An automatic label is turned off whenever the label is placed above.
        /// </summary>
        public bool IsAutoLabel() { return this.AutoLabel && !this.LabelAbove; }
        public OptionList GetOptions() { return null; }
        public int MaxLength() { return 0; }
    }

    public class SimpleField<T> : IFieldData, IControlData where T : IComparable
    {
        public string Label { get; set; }
        public T Value { get; set; }
        public OptionList Options { get; set; }
        public bool AutoLabel { get; set; }
        public event EventHandler OnSelect;

        public SimpleField(string label, T default_value)
        {
            this.Value = default_value;
            this.Label = label;
            this.AutoLabel = true;
        }
        public SimpleField(string label) : this(label, default(T)) { }
        public SimpleField() : this(null, default(T)) { }

        public virtual object GetObj(bool convert_null = false) { return this.Value; }
        /// <summary>
        /// The incoming value goes through Data.ChangeType, so an unconvertible input becomes
        /// default(T). The return value is true when nothing changed. For a SimpleField&lt;int&gt;
        /// holding 5, SetObj(5) returns true and raises no event; SetObj(7) sets 7, raises OnSelect
        /// after the update, and returns false.
        /// </summary>
        public virtual bool SetObj(object value)
        {
            T new_value = Data.ChangeType<T>(value);
            bool same = object.Equals(new_value, this.Value);
            if (!same)
            {
                this.Value = new_value;
                if (this.OnSelect != null) this.OnSelect(this, EventArgs.Empty);
            }
            return same;
        }
        public bool HasChanged() { return false; }
        public bool IsReadonly() { return false; }
        public DisableEnum DisableState() { return DisableEnum.Enabled; }
        public string GetLabel() { return this.Label; }
        public bool IsBoldLabel() { return false; }
        public bool IsLabelAbove() { return false; }
        public bool IsAutoLabel() { return this.AutoLabel; }
        public OptionList GetOptions() { return this.Options; }
        public int MaxLength() { return 0; }
    }

    public class SimpleAction : StaticControlData, IAction, IControlData
    {
        private Action Func;

        public SimpleAction(string label, Action func) : base(label) { this.Func = func; }
        public SimpleAction(Action func) : base(null) { this.Func = func; }

        public string GetImage() { return null; }
        /// <summary>
        /// Calls the delegate directly, so a null delegate throws only when the action runs.
        /// </summary>
        public void Execute() { this.Func(); }
    }

    public class IconAction : StaticControlData, IAction, IControlData
    {
        private string ImageName;
        private Action Func;

        public IconAction(string imagename, string label, Action func) : base(label)
        {
            this.ImageName = imagename;
            this.Func = func;
        }
        public IconAction(string imagename, Action func) : this(imagename, null, func) { }
        /// <summary>
        /// Uses the image's file name as the icon.
        /// </summary>
        public IconAction(Setup.Image image, Action func) : this(image.Filename, null, func) { }

        public string GetImage() { return this.ImageName; }
        public void Execute() { this.Func(); }
    }

    public class DependantAction : IAction, IControlData
    {
        private string Label;
        private Action Func;
        private IFieldData Dependant;

        public DependantAction(string label, Action func, IFieldData dependant)
        {
            this.Label = label;
            this.Func = func;
            this.Dependant = dependant;
        }

        public string GetLabel() { return this.Label; }
        public string GetImage() { return null; }
        public void Execute() { this.Func(); }

        /// <summary>
        /// Disabled while the dependant's value is null or an empty string. Any other value,
        /// including 0 or false, leaves the action enabled.
        /// </summary>
        public DisableEnum DisableState()
        {
            DisableEnum state = DisableEnum.Enabled;
            if (this.Dependant != null)
            {
                object val = this.Dependant.GetObj(false);
                if (val == null || (val is string && ((string)val).Length == 0)) state = DisableEnum.Disabled;
            }
            return state;
        }
    }
}
