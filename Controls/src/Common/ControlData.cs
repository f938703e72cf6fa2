namespace Common
{
    /// <summary>
    /// How a control bound to script or preference data is shown: editable, greyed out, or not at
    /// all.
    /// </summary>
    public enum DisableEnum
    {
        Enabled,
        Disabled,
        Hidden
    }

    /// <summary>
    /// What every control asks of the object it shows: its label and whether it is enabled.
    /// </summary>
    public interface IControlData
    {
        DisableEnum DisableState();
        string GetLabel();
    }

    /// <summary>
    /// A value a field control reads and writes, with the hints the control needs to lay itself
    /// out. SetObj returns true when the value was unchanged.
    /// </summary>
    public interface IFieldData : IControlData
    {
        object GetObj(bool convert_null = false);
        bool SetObj(object value);
        bool HasChanged();
        bool IsReadonly();
        bool IsBoldLabel();
        bool IsLabelAbove();
        bool IsAutoLabel();
        OptionList GetOptions();
        int MaxLength();
    }

    /// <summary>
    /// What a button runs when pressed; GetImage names its icon, or is null for a text button.
    /// </summary>
    public interface IAction : IControlData
    {
        string GetImage();
        void Execute();
    }
}
