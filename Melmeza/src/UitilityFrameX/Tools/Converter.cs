/*
 * Reads values from DataRow cells or plain objects as strings, ints, floats or doubles, and
 * converts full-width characters to half-width. Every typed getter goes through
 * GetStringValueByObject, so null or DBNull becomes an empty string and then zero, while any other
 * text is parsed with the current culture and throws if it does not parse.
 */
using System;

namespace UitilityFrameX.Tools
{
    /// <summary>
    /// 数据类型转换
    /// </summary>
    public class Converter
    {
        public static Converter Instance = ST<Converter>.Obj;
        /// <summary>
        /// 根据记录与表名取字值
        /// </summary>
        public string GetStringByRowAndColumn(System.Data.DataRow dr, string columnName)
        {
            // Indexing by a column name the table lacks throws ArgumentException.
            object o = dr[columnName];
            string result = GetStringValueByObject(o);
            return result;
        }
        /// <summary>
        /// 由于DataReader经常会有返回<>System.DBnULL类型的值导致不能进行强类型转换的问题，此方法用于返回DataReader中读取到的值
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public string GetStringValueByObject(object obj)
        {
            // DBNull.Value.ToString() is empty, so database nulls also give an empty string;
            // TrimEnd drops trailing padding, e.g. a fixed-width value "ab   " becomes "ab".
            return(obj!=null?obj.ToString().TrimEnd():"");
        }
       /// <summary>
        /// 根据记录与表名取整型值
       /// </summary>
        public int GetIntValue(System.Data.DataRow dr, string columnName)
        {
            string value = this.GetStringByRowAndColumn(dr, columnName);
            // Only the empty case maps to 0; text that is not an integer, such as 12.5, makes
            // int.Parse throw FormatException.
            if (!string.IsNullOrEmpty(value))
                return(int.Parse(value));
            else
                return(0);
                
        }
        /// <summary>
        /// 根据记录与表名取浮点型值
        /// </summary>
        public float GetFloatValue(System.Data.DataRow dr, string columnName)
        {
            string value = this.GetStringByRowAndColumn(dr, columnName);
            // float.Parse uses the current culture's decimal separator, so 1.5 may fail or read
            // differently under a culture that uses a comma.
            if (!string.IsNullOrEmpty(value))
                return(float.Parse(value));
            else
                return(0);
                
        }
        /// <summary>
        /// 根据记录与表名取浮点型值
        /// </summary>
        public double GetDoubleValue(System.Data.DataRow dr, string columnName)
        {
            string value = this.GetStringByRowAndColumn(dr, columnName);
            // As in GetFloatValue, empty gives 0 and any other text must parse under the current
            // culture.
            if (!string.IsNullOrEmpty(value))
                return (double.Parse(value));
            else
                return (0);
        }
        /// <summary>
        /// 根据对象取整型值
        /// </summary>
        public int GetIntValueByObject(object o)
        {
            // Same rules as GetIntValue, but for a value already in hand instead of a row cell.
            string value = GetStringValueByObject(o);
            if (!string.IsNullOrEmpty(value))
                return (int.Parse(value));
            else
                return(0);
                
        }
        /// <summary>
        /// 根据对象取浮点型值
        /// </summary>
        public float GetFloatValueByObject(object o)
        {
            string value = GetStringValueByObject(o);
            if (!string.IsNullOrEmpty(value))
                return(float.Parse(value));
            else
                return(0);
                
        }
        /// <summary>
        /// 根据对象取双精度浮点型值
        /// </summary>
        public double GetDoubleValueByObject(object o)
        {
           string value = GetStringValueByObject(o);
            if (!string.IsNullOrEmpty(value))
                return(double.Parse(value));
            else
                return(0);
                
        }
        /// <summary>
        /// 将字符串全角转半角
        /// </summary>
        public string ToDBC(string input)
        {
            char[] c = input.ToCharArray();
            for(int i=0;i<c.Length;i++)
            {
                // U+3000, the ideographic space, becomes an ordinary space.
                if(c[i]==12288)//空格
                {
                    c[i] = (char)32;
                    continue;
                }
                // Full-width forms U+FF01 to U+FF5E shift down by 65248 onto ASCII 33 to 126, e.g.
                // full-width A (65313) becomes A (65); other characters are kept, and null input
                // throws.
                if(c[i]>65280&&c[i]<65375)
                    c[i] = (char)(c[i]-65248);
            }
            return new String(c);
        }
    }
}
