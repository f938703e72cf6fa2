/*
 * Exposes a fixed string value and an optional label through the field and control interfaces, so
 * it can be displayed but never edited. Writes are always refused and no change is ever reported.
 */
using Common;

namespace Common
{
    public class StaticFieldData : IFieldData, IControlData
    {
        private string Value;
        private string label;

        public bool LabelAbove { get; set; }

        public StaticFieldData(string value, string label)
        {
            Value = value;
            this.label = label;
        }

        public StaticFieldData(string value) : this(value, null)
        {
        }

        /// <summary>
        /// convert_null is ignored, so the stored string is returned as given, including null.
        /// </summary>
        public object GetObj(bool convert_null=false)
        {
            return Value;
        }

        /// <summary>
        /// Nothing is stored and false is returned, so Value keeps its constructor value for the
        /// object's lifetime.
        /// </summary>
        public bool SetObj(object value)
        {
            return false;
        }

        public bool HasChanged()
        {
            return false;
        }

        public bool IsReadonly()
        {
            return true;
        }

        public DisableEnum DisableState()
        {
            return DisableEnum.Enabled;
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

        /// <summary>
        /// This is always the inverse of LabelAbove, so setting LabelAbove to true turns
        /// auto-labelling off.
        /// </summary>
        public bool IsAutoLabel()
        {
            return !LabelAbove;
        }

        public OptionList GetOptions()
        {
            return null;
        }

        public int MaxLength()
        {
            return 0;
        }
    }
}
