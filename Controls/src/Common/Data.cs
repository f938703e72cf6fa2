/*
 * Gives IFieldData typed readers and writers. A reader takes the raw object from GetObj and, when
 * it is not already the wanted type, converts it through Data.ChangeType. ChangeType delegates to
 * Cache.Field.Convert and returns the default value on null input or on any failed conversion. The
 * writers pass straight to SetObj, with booleans stored as 1 or 0.
 */
using System;
using System.Text;

namespace Common
{
    public static class IFieldDataExtensions
    {
        public static string Str(this IFieldData data, bool convert_null = false)
        {
            object o = data.GetObj(convert_null);
            // A null object stays null, since ChangeType<string> returns default(string).
            if (!(o is string)) o = Data.ChangeType<string>(o);
            return (string)o;
        }
        public static int Int(this IFieldData data, bool convert_null = false)
        {
            object o = data.GetObj(convert_null);
            if (!(o is int)) o = Data.ChangeType<int>(o);
            return (int)o;
        }
        public static double Real(this IFieldData data, bool convert_null = false)
        {
            object o = data.GetObj(convert_null);
            if (!(o is double)) o = Data.ChangeType<double>(o);
            return (double)o;
        }
        /// <summary>
        /// Any nonzero integer is true. A failed or null conversion gives 0, so it reads false.
        /// </summary>
        public static bool Bool(this IFieldData data, bool convert_null = false) { return Int(data, convert_null) != 0; }

        public static bool Set(this IFieldData data, string val) { return data.SetObj(val); }
        public static bool Set(this IFieldData data, int val) { return data.SetObj(val); }
        public static bool Set(this IFieldData data, float val) { return data.SetObj(val); }
        public static bool Set(this IFieldData data, double val) { return data.SetObj(val); }
        /// <summary>
        /// Storing 1 or 0 lets Bool read the value back through Int.
        /// </summary>
        public static bool Set(this IFieldData data, bool val) { return data.SetObj(val ? 1 : 0); }
    }

    public static class Data
    {
        /// <summary>
        /// Every exception is swallowed, so a failed conversion yields default(T), for example 0
        /// for int, which can't be told apart from a real zero.
        /// </summary>
        public static T2 ChangeType<T2>(object input)
        {
            T2 output = default(T2);
            try
            {
                if (input != null) output = (T2)Cache.Field.Convert(input, typeof(T2), true);
            }
            catch (Exception) { }
            return output;
        }
        /// <summary>
        /// Returns null on failure even when T2 is a value type, unlike the generic overload, which
        /// returns default(T2).
        /// </summary>
        public static Object ChangeType(object input, Type T2)
        {
            Object output = null;
            try
            {
                if (input != null) output = Cache.Field.Convert(input, T2, true);
            }
            catch (Exception) { }
            return output;
        }
    }
}
