/*
 * Defines the row types the cache stores through the SQLite mapping. DataTable holds one record's
 * key, modification stamp, status and error, and any other column values reach it through
 * IFieldObject and sit in a ValueMap keyed by column name. GroupTable and KeyTable pair group
 * names with a query and with record keys. InfoTable, FragmentTable, FieldTable and OptionTable
 * hold checksums, named XML text, field metadata and option rows. The constructors taking Record,
 * Recordset or Field copy those objects' values into the row, casting enum members to int for
 * storage.
 */
using System.Runtime.CompilerServices;
using SQLite;

namespace Cache
{
    /// <summary>
    /// Values carries [Ignore], so the map itself is not a mapped column. Column values passed
    /// through SetFieldValue and GetFieldValue are stored in it under the column's name.
    /// </summary>
    public class DataTable : SQLite.TableMapping.IFieldObject
    {
        [PrimaryKey]
        public string Key { get; set; }

        public int Modified { get; set; }

        public int Status { get; set; }

        public string ErrorMsg { get; set; }

        public override string ToString()
        {
            return string.Format("DataTable {0}", Key);
        }

        [Ignore]
        public ValueMap Values { get; set; }

        /// <summary>
        /// SetFieldValue writes into Values, so every constructor creates an empty map first.
        /// </summary>
        public DataTable()
        {
            Values = new ValueMap();
        }

        public DataTable(Record r)
        {
            Key = r.Key;
            Modified = r.Modified;
            // The int column keeps the status enum's numeric value.
            Status = (int)r.Status;
            ErrorMsg = r.ErrorMsg;
            Values = new ValueMap();
        }
        public void SetFieldValue(SQLite.TableMapping.Column col, object value)
        {
            Values[col.Name] = value;
        }
        public object GetFieldValue(SQLite.TableMapping.Column col)
        {
            return Values[col.Name];
        }


        /// <summary>
        /// Names the four mapped scalar columns of this class as one comma-separated string, in
        /// declaration order.
        /// </summary>
        public static string FieldList = "Key, Modified, Status, ErrorMsg";
    }

    public class KeyTable
    {
        /// <summary>
        /// Neither property is a primary key, so one group name and one key can each appear on many
        /// rows; both are indexed so either side can be looked up.
        /// </summary>
        [Indexed]
        public string GroupName { get; set; }

        [Indexed]
        public string Key { get; set; }

        public override string ToString()
        {
            return string.Format("KeyTable {0} => {1}", GroupName, Key);
        }


        public KeyTable()
        { }
    }

    public class GroupTable
    {
        [PrimaryKey]
        public string GroupName { get; set; }

        public string Query { get; set; }

        public override string ToString()
        {
            return string.Format("GroupTable {0} => {1}", GroupName, Query);
        }


        public GroupTable()
        { }

        public GroupTable(Recordset rset)
        {
            GroupName = rset.GroupName;
            Query = rset.Query;
        }
    }

    public class InfoTable
    {
        public int StructureChecksum { get; set; }
        public int InfoChecksum { get; set; }
        public int FragmentChecksum { get; set; }

        public InfoTable()
        { }

        public override string ToString()
        {
            return "InfoTable " + StructureChecksum.ToString() + ", " + InfoChecksum.ToString() + ", " + FragmentChecksum.ToString();
        }
    }

    public class FragmentTable
    {
        [PrimaryKey]
        public string Name { get; set; }

        public string Xml { get; set; }

        public FragmentTable()
        { }

        public override string ToString()
        {
            return "FragmentTable " + Name;
        }
    }

    public class FieldTable
    {
        [PrimaryKey]
        public int ID { get; set; }

        public int Size { get; set; }
        public int DataType { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }

        public bool IsRequired { get; set; }
        public bool IsDiary { get; set; }
        public bool IsIndexed { get; set; }

        public string Name { get; set; }
        public string Label { get; set; }
        public string DependentOn { get; set; }
        public string Reference { get; set; }

        public FieldTable()
        { }

        public FieldTable(Field f)
        {
            ID = f.ID;
            Size = f.Size;
            // Datatype is an enum on Field and is stored by its numeric value.
            DataType = (int)f.Datatype;
            Min = f.Min;
            Max = f.Max;
            IsRequired = f.IsRequired;
            IsDiary = f.IsDiary;
            IsIndexed = f.IsIndexed;
            Name = f.Name;
            Label = f.Label;
            DependentOn = f.DependentOn;
            Reference = f.Reference;
        }

        public override string ToString()
        {
            return string.Format("FieldTable {0} = {1}/{2}", ID, Name, Label);
        }
    }

    public class OptionTable
    {
        /// <summary>
        /// The auto-incremented Key is the row identity, so several rows can share the same ID, one
        /// per option.
        /// </summary>
        [AutoIncrement, PrimaryKey]
        public int Key { get; set; }

        public int ID { get; set; }
        public string Option { get; set; }
        public string Value { get; set; }
        public string Dependent { get; set; }

        public OptionTable()
        { }

        public OptionTable(int id, string option, string value, string dependent)
        {
            ID = id;
            Option = option;
            Value = value;
            Dependent = dependent;
        }

        public override string ToString()
        {
            return string.Format("OptionTable {0}: {1} => {2}", ID, Option, Value);
        }
    }
}
