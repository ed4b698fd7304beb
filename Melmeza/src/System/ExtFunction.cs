/*
 * Static extension helpers for null-tolerant conversion, configuration lookup, cached values,
 * range replacement and length-limited truncation. The file-config methods forward to
 * KeyValueDal.Instance. The Memer* and generic cached methods go through the ST<...>.Obj instances
 * of KeyValueT<T>, KeyValueInt or KeyValueStr, and the generic ones pass a factory that builds the
 * value when the cache calls it. The conversion helpers first run the input through ToStringTry,
 * so null becomes an empty string before any parsing. The Group-based ReplaceGroup(s) overloads
 * only extract Index and Length and then defer to the index/length forms, which rebuild the text
 * around the given ranges.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using UitilityFrameX.Config;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace System
{
    /// <summary>
    /// 扩展函数大杂烩
    /// </summary>
    public static class ExtFunction
    {

        /// <summary>
        /// 转化为字符串，不抛出异常，空则返回空。
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ToStringTry(this Object str)
        {
            // Null becomes an empty string, so helpers such as ToIntTry and ToDateTimeTry built on
            // this never call ToString on null.
            return str == null ? "" : str.ToString();
        }
        /// <summary>
        /// 检查字符串是否为空
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsEmpty(this string str)
        {
            return string.IsNullOrEmpty(str);
        }
        /// <summary>
        /// 检查字符串是否为空
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsEmpty(this StringBuilder str)
        {
            // A null builder counts as empty, matching string.IsNullOrEmpty for strings.
            return (str == null || str.Length == 0) ? true : false;
        }
        /// <summary>
        /// 配置key值是true或者是1,
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="keyType"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsKeyNameChecked(this string keyName, string keyType = "default")
        {
            // How the stored value becomes a boolean is decided by KeyValueDal; keyType is passed
            // through unchanged and defaults to "default".
            return KeyValueDal.Instance.GetBoolValueByKeyAndType(keyName, keyType);
        }
        /// <summary>
        /// 配置文件中keyName里面的值是true或者是1,";"分割,默认".txt"文件类型
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="keyType"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsFileKeyNameChecked(this string keyName, string keyType = ".txt")
        {
            return KeyValueDal.Instance.GetFileBoolValueByKeyAndType(keyName, keyType);
        }

        /// <summary>
        /// 从".txt"文件中取key的value
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="keyType"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string FileKeyValue(this string keyName, string keyType = ".txt")
        {
            // Goes through KeyValueDal, unlike RealFileKeyValue below, which opens the file itself
            // on every call.
            return KeyValueDal.Instance.GetFileValueByKeyAndType(keyName, keyType);
        }

        /// <summary>
        ///直接从文件读取，可以即时更新
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="keyType"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string RealFileKeyValue(this string keyName, string keyType = ".txt")
        {
            try
            {
                // The file name is the key with keyType appended as its extension, inside the
                // directory KeyValueDal reports; for example, key "port" with ".txt" gives
                // <dir>/port.txt.
                var fullname = Path.Combine(KeyValueDal.Instance.GetDir(), keyName + keyType);
                if (File.Exists(fullname))
                {
                    // The file is read on every call with Nat123Encoding.Default, with no caching,
                    // so edits to it are seen immediately.
                    return File.ReadAllText(fullname, Nat123Encoding.Default);
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a bad path or an I/O error, is only written to debug
                // output, and the method then falls through to the empty result.
                Debug.Write("updateFileValue" + e.Message);
            }
            // Returned both when the file is missing and when reading failed, so callers cannot
            // tell these cases apart.
            return "";
        }
        /// <summary>
        /// 清除内存参数，再按默认值重新取,min最小刷新时间，单位分钟，默认2
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defauleValue"></param>
        /// <param name="min"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void MemerKeyValueSave<T>(this string keyName, string defauleValue, int min = 2)
        {

            //取不到第一次去取，取到也要尝试刷新;

            ST<Melmeza.UitilityFrame.Config.KeyValueT<T>>.Obj.RemoveKeyInlock(keyName);
            // The key is removed first so that this lookup runs with no entry for keyName and can
            // store the value built from defauleValue; the value returned by the lookup is
            // discarded.
            ST<Melmeza.UitilityFrame.Config.KeyValueT<T>>.Obj.GetValueByKeyCommon(keyName, () =>
            {
                // Convert.ChangeType turns the string into T; for example, "5" with T=int gives 5.
                // Text that does not fit T throws FormatException, and T must be a type Convert
                // can produce from a string.
                return (T)Convert.ChangeType(defauleValue, typeof(T));
            }, min);


        }

        /// <summary>
        /// 从内存取参数，不存在则从默认值中提取,min最小刷新时间，单位分钟，默认2
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defauleValue"></param>
        /// <param name="min"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T MemerKeyValueGet<T>(this string keyName, string defauleValue, int min = 2)
        {
            //取不到第一次去取，取到也要尝试刷新;
            var p= ST<Melmeza.UitilityFrame.Config.KeyValueT<T>>.Obj.GetValueByKeyCommon(keyName, () =>
            {
                // The conversion sits inside the factory, so defauleValue is parsed only if
                // GetValueByKeyCommon calls it.
                return (T)Convert.ChangeType(defauleValue, typeof(T));
            }, min);
            return p;
        }



        /// <summary>
        /// 保存内存参数INT
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defauleValue"></param>
        /// <param name="seconds"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void MemerKeyValueSaveInt(this string keyName,int defauleValue,int seconds = 2)
        {
            // The int and seconds are forwarded as they are; this path does no string conversion,
            // unlike the generic Memer methods.
            ST<Melmeza.UitilityFrame.Config.KeyValueInt>.Obj.SaveValue(keyName, defauleValue, seconds);
        }

        /// <summary>
        ///取出内存参数INT
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defauleValue"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int MemerKeyValueGetInt(this string keyName, int defauleValue)
        {
            // The int default is passed directly to KeyValueInt.GetValue, with no parsing.
            var r = ST<Melmeza.UitilityFrame.Config.KeyValueInt>.Obj.GetValue(keyName, defauleValue);
            return r;
        }
        /// <summary>
        /// 保存内存参数
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defauleValue"></param>
        /// <param name="seconds"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void MemerKeyValueSaveStr(this string keyName,string defauleValue,int seconds=2)
        {
            // String counterpart of MemerKeyValueSaveInt, backed by the separate KeyValueStr
            // instance, so int and string keys do not share storage.
            ST<Melmeza.UitilityFrame.Config.KeyValueStr>.Obj.SaveValue(keyName, defauleValue, seconds);
        }

        /// <summary>
        ///取出内存参数
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defauleValue"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string MemerKeyValueGetStr(this string keyName, string defauleValue)
        {
            // Reads from the same KeyValueStr instance that MemerKeyValueSaveStr writes to.
            var r = ST<Melmeza.UitilityFrame.Config.KeyValueStr>.Obj.GetValue(keyName, defauleValue);
            return r;
        }
        /// <summary>
        /// 配置文件中keyName取值，不存在则使用默认值"
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="keyType"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string FileKeyValueEx(this string keyName, string defauleValue, string keyType = ".txt")
        {
            // Non-generic variant: it reads the file value with defauleValue as the fallback and
            // does no caching of its own.
            return KeyValueDal.Instance.GetFileValueByKeyAndTypeEx(keyName, defauleValue, keyType);
        }

        /// <summary>
        /// 配置文件中keyName取值并缓存在内存，不存在则使用默认值,min最小刷新时间，单位分钟，默认2
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defauleValue"></param>
        /// <param name="keyType"></param>
        /// <param name="min"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T FileKeyValueEx<T>(this string keyName, string defauleValue, string keyType = ".txt", int min = 2)
        {
            // The cache key is keyName alone, so calls with the same key and T but a different
            // keyType or default share one entry.
            var p = ST<Melmeza.UitilityFrame.Config.KeyValueT<T>>.Obj.GetValueByKeyCommon(keyName, () =>
            {
                // The file is read only inside the factory, then converted to T; a file value that
                // cannot convert to T makes Convert.ChangeType throw.
                var fileValue = KeyValueDal.Instance.GetFileValueByKeyAndTypeEx(keyName, defauleValue, keyType);
                return (T)Convert.ChangeType(fileValue, typeof(T));
            }, min);
            return p;
        }

        /// <summary>
        /// 按时间间隔缓存数据,min最小刷新时间，单位分钟
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="funct"></param>
        /// <param name="min"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T GetCacheDataByIntevalT<T>(this string keyName, Func<object> funct, int min)
        {
            // funct is passed unchanged with its object return type; this method adds no
            // conversion of its own.
            var p = ST<Melmeza.UitilityFrame.Config.KeyValueT<T>>.Obj.GetValueByKeyCommon(keyName, funct, min);
            return p;
        }


        /// <summary>
        /// 保存配置
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="keyValue"></param>
        /// <param name="keyType"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string SaveFileValueByKeyAndType(this string keyName, string keyValue, string keyType = ".txt")
        {
            // Returns whatever string KeyValueDal's update call produces.
            return KeyValueDal.Instance.UpdateFileValueByKeyAndType(keyName, keyValue, keyType);
        }
        /// <summary>  
        /// 批量设置表的列的默认值，之前是""
        /// </summary>  
        /// <param name="dt"></param>
        /// <param name="columnName"></param>  
        /// <param name="value"></param>  
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DataTable SetColumnDefaultValue(this DataTable dt, string columnName, object value)
        {
            // Rows are changed in place and the same table is returned for chaining; a columnName
            // the table lacks throws from the DataRow indexer.
            foreach (DataRow dr in dt.Rows)
            {
                // DBNull.Value.ToString() is empty, so both DBNull and "" cells are filled; for
                // example, cells DBNull, "", "a" become value, value, "a".
                if (dr[columnName].ToStringTry() == "")
                {
                    dr[columnName] = value;
                }
            }
            return dt;
        }

        /// <summary>
        /// 转化为整数，失败返回0
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ToIntTry(this Object str)
        {
            int value;
            var hdvalue = str.ToStringTry();
            if (hdvalue == "")
            {
                return 0;
            }
            // int.TryParse leaves value at 0 on failure, so bad text also yields 0; for example,
            // "12" gives 12, while "1.5" and "abc" give 0.
            int.TryParse(str.ToStringTry(), out value);
            return value;
        }

        /// <summary>
        /// 用于真假测试
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ToBoolTry(this Object str)
        {
            try
            {
                // Null and empty give false without parsing; bool.Parse accepts only "true" or
                // "false", ignoring case and surrounding whitespace, so "1" or "yes" throw and are
                // caught as false.
                if (str.ToStringTry().IsEmpty())
                {
                    return false;
                }
                return bool.Parse(str.ToString()); 
            }
            catch 
            {
                return false;
            }
        }
        /// <summary>
        /// 用于真假测试
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ToYesNo(this Object str)
        {
            // Because this goes through ToBoolTry, "True" gives the yes text while "1" gives the
            // no text.
            bool value = str.ToBoolTry();
            return value ? "是" : "否";
        }
        /// <summary>
        /// 用于真假测试
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ToYesNoNum(this Object str)
        {
            // Only a value that parses to the integer 1 gives the yes text; "true", "2" or
            // unparsable input give the no text.
            return str.ToIntTry() == 1 ? "是" : "否";
        }
        /// <summary>
        /// 转化为时间，失败返回最小值
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DateTime ToDateTimeTry(this Object str)
        {
            try
            {
                // Null or empty returns DateTime.MinValue directly; other text is parsed with the
                // current culture, and any parse failure is caught and turned into the same
                // MinValue.
                if (str.ToStringTry() == "")
                {
                    return DateTime.MinValue;
                }
                return DateTime.Parse(str.ToString());
            }
            catch
            {
                return DateTime.MinValue;
            }
        }
        /// <summary>
        /// 转化为浮点数，失败返回0
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float ToFloatTry(this Object str)
        {
            float value;
            var hdvalue = str.ToStringTry();
            if (hdvalue == "")
            {
                return 0;
            }
            // float.TryParse leaves value at 0 on failure and uses the current culture's decimal
            // separator, so "1.5" can fail and return 0 under a comma-decimal culture.
            float.TryParse(str.ToStringTry(), out value);
            return value;
        }
        /// <summary>
        /// 用于yyyymmdd显示
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ToyyyyMMddTry(this DateTime str)
        {

            // Eight digits with no separators: four for the year, then two each for the month and
            // the day.
            return str.ToString("yyyyMMdd");
        }

        /// <summary>
        /// 用于html头中的值
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ToHtmlDateTimeTry(this DateTime str)
        {
            // The "R" format is RFC 1123 and always labels the time GMT, so the value is converted
            // to UTC first; a DateTime of kind Unspecified is treated as local by ToUniversalTime.
            var hd = string.Format("{0:R}", str.ToUniversalTime());
            return hd;
        }

        /// <summary>
        /// 正则表达式替换
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ReplaceRegEx(this string from, string pattern, string to, bool notdo = true)
        {
            // With the default notdo=true the input comes back unchanged; callers must pass false
            // for any replacement to happen.
            if (notdo)
            {
                return from;
            }
            // Matching ignores case, so the pattern "abc" also replaces "ABC".
            var r = System.Text.RegularExpressions.Regex.Replace(from.ToString(), pattern, to, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return r;
        }
        /// <summary>
        /// 正则表达式替换
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ReplaceGroup(this string from, Group g, string to)
        {
            return from.ReplaceGroup(g.Index, g.Length, to);
        }
        /// <summary>
        /// 正则表达式替换
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ReplaceGroup(this string from, int startIndex, int length, string to)
        {
            // Keeps the text before startIndex, inserts to, then adds the text after
            // startIndex+length; for example, "abcdef", 1, 2, "X" gives "aXdef". Substring throws
            // if startIndex is negative or past the end.
            string top = from.Substring(0, startIndex);
            int ib = startIndex + length;
            string last = "";
            // When the range reaches or passes the end, nothing follows it, so an overlong length
            // cuts the tail instead of throwing.
            if (ib < from.Length)
            {
                last = from.Substring(ib);
            }
            string finish = top + to + last;
            return finish;
        }

        /// <summary>
        /// 按Group从左到右替换，Group必须排序，不能重叠
        /// </summary>
        /// <param name="from"></param>
        /// <param name="g"></param>
        /// <param name="to"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ReplaceGroups(this string from, List<Group> g, List<string> to)
        {
            // Group positions are copied into index/length pairs in list order; the groups must be
            // ascending and non-overlapping, and the to list needs at least as many entries.
            List<KeyValuePair<int, int>> indexLength = new List<KeyValuePair<int, int>>();
            foreach (Group m in g)
            {
                KeyValuePair<int, int> newPair = new KeyValuePair<int, int>(m.Index, m.Length);
                indexLength.Add(newPair);
            }
            return from.ReplaceGroups(indexLength, to);
        }
        /// <summary>
        /// indexLength 里的索引，必须从左到右排序，不能重叠
        /// </summary>
        /// <param name="from"></param>
        /// <param name="indexLength"></param>
        /// <param name="to"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ReplaceGroups(this string from, List<KeyValuePair<int, int>> indexLength, List<string> to)
        {
            /*
             * 1,构建上下文；
             * 2 添加替换；
             * 3 添加上下文
             */

            StringBuilder newString = new StringBuilder();
            // ia marks the end of the last replaced range. Each step copies the text from ia up to
            // the next range start, then the replacement; for example, "abcdef" with ranges
            // (1,1),(3,2) and to ["X","Y"] gives "aXcYf". Ranges out of order make p - ia
            // negative, and Substring then throws.
            int ia = 0;
            for (int i = 0; i < indexLength.Count; i++)
            {
                int p = indexLength[i].Key;
                int k = indexLength[i].Value;
                string cc = from.Substring(ia, p - ia);
                newString.Append(cc);
                newString.Append(to[i]);
                ia = indexLength[i].Key + indexLength[i].Value;
            }
            // Copies any text after the last range; with an empty range list the whole string is
            // copied unchanged.
            if (ia < from.Length)
            {
                string last = from.Substring(ia);
                newString.Append(last);
            }
            return newString.ToString();
        }

        /// <summary>
        /// replace one group, returns a new StringBuilder
        /// </summary>
        /// <param name="from"></param>
        /// <param name="g"></param>
        /// <param name="to"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static StringBuilder ReplaceGroup(this StringBuilder from, Group g, string to)
        {
            return from.ReplaceGroup(g.Index, g.Length, to);
        }
        /// <summary>
        /// replace one range, returns a new StringBuilder
        /// </summary>
        /// <param name="from"></param>
        /// <param name="startIndex"></param>
        /// <param name="length"></param>
        /// <param name="to"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static StringBuilder ReplaceGroup(this StringBuilder from, int startIndex, int length, string to)
        {
            // Works on a snapshot string and returns a new builder, leaving from unchanged.
            string s = from.ToString();
            string top = s.Substring(0, startIndex);
            int ib = startIndex + length;
            string last = "";
            if (ib < from.Length)
            {
                last = s.Substring(ib);
            }

            var sb = new StringBuilder();
            sb.Append(top);
            sb.Append(to);
            sb.Append(last);
            return sb;
        }

        /// <summary>
        /// left to right replace ,index must order!
        /// </summary>
        /// <param name="from"></param>
        /// <param name="g"></param>
        /// <param name="to"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static StringBuilder ReplaceGroups(this StringBuilder from, List<Group> g, List<string> to)
        {
            // Same conversion of groups to index/length pairs as the string overload, with the
            // same ordering requirement.
            List<KeyValuePair<int, int>> indexLength = new List<KeyValuePair<int, int>>();
            foreach (Group m in g)
            {
                KeyValuePair<int, int> newPair = new KeyValuePair<int, int>(m.Index, m.Length);
                indexLength.Add(newPair);
            }
            return from.ReplaceGroups(indexLength, to);
        }

        /// <summary>
        /// indexLength 里的索引，必须从左到右排序，不能重叠
        /// </summary>
        /// <param name="from"></param>
        /// <param name="indexLength"></param>
        /// <param name="to"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static StringBuilder ReplaceGroups(this StringBuilder from, List<KeyValuePair<int, int>> indexLength, List<string> to)
        {
            /*
             * 1,构建上下文；
             * 2 添加替换；
             * 3 添加上下文
             */

            string s = from.ToString();
            // Same algorithm as the string overload; the result is a new builder, and from is not
            // modified.
            var newString = new StringBuilder();
            int ia = 0;
            for (int i = 0; i < indexLength.Count; i++)
            {
                int p = indexLength[i].Key;
                int k = indexLength[i].Value;
                string cc = s.Substring(ia, p - ia);
                newString.Append(cc);
                newString.Append(to[i]);
                ia = indexLength[i].Key + indexLength[i].Value;
            }
            if (ia < from.Length)
            {
                string last = s.Substring(ia);
                newString.Append(last);
            }
            return newString;
        }
       

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static StringBuilder ReplaceRegEx(this StringBuilder from, string pattern, string to, bool notdo = true)
        {
            // Unlike the other StringBuilder overloads, this one changes and returns the same
            // builder; with notdo=true it comes back untouched.
            if (notdo)
            {
                return from;
            }
            // notdo is false at this point, so the string overload performs the case-insensitive
            // replace.
            var r = from.ToString().ReplaceRegEx(pattern, to, notdo);
            // Clearing and then appending replaces the content in place, so every reference to
            // from sees the result.
            from.Clear();
            from.Append(r);
            return from;
        }

        /// <summary>
        /// 截取指定字节长度的字符串2个英文字母带.（后面能带出来）
        /// </summary>
        /// <param name="stringToSub"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetFirstString(this string stringToSub, int length)
        {
            // Characters in the Unicode range U+4E00 to U+9FA5 count as 2 units, and every other
            // char counts as 1.
            Regex regex = new Regex("[\u4e00-\u9fa5]+", RegexOptions.Compiled);
            char[] stringChar = stringToSub.ToCharArray();
            StringBuilder sb = new StringBuilder();
            int nLength = 0;
            for (int i = 0; i < stringChar.Length; i++)
            {
                if (regex.IsMatch((stringChar[i]).ToString()))
                {
                    nLength += 2;
                }
                else
                {
                    nLength = nLength + 1;
                }
                // Chars are kept while the running count stays within length; for example, "ab中文"
                // with length 4 counts 1, 2, 4, 6 and keeps "ab中".
                if (nLength <= length)
                {
                    sb.Append(stringChar[i]);
                }
                else
                {
                    break;
                }


            }
            // The ellipsis is added only when something was cut, so a string that fits is returned
            // as it is.
            if (sb.ToString() != stringToSub)
            {
                sb.Append("...");
            }

            return sb.ToString();
        }

        /// <summary>
        /// 截取指定字节长度的字符串2个英文字母不带.
        /// </summary>
        /// <param name="stringToSub">要截取的字符串</param>
        /// <param name="length">截取的字节长度</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetFirstStringEx(this string stringToSub, int length)
        {
            Regex regex = new Regex("[\u4e00-\u9fa5]+", RegexOptions.Compiled);
            char[] stringChar = stringToSub.ToCharArray();
            StringBuilder sb = new StringBuilder();
            int nLength = 0;
            for (int i = 0; i < stringChar.Length; i++)
            {
                string sss = stringChar[i].ToString();
                // These full-width punctuation marks count as 2 units, the same as CJK characters.
                if ("【】：，。；".Contains(sss))
                {
                    nLength += 2;//统一按照2个算，
                }
                else if (regex.IsMatch((stringChar[i]).ToString()))
                {
                    nLength += 2;
                }
                else
                {
                    nLength = nLength + 1;
                }

                // The strict comparison keeps one unit less than GetFirstString; for example,
                // "ab中文" with length 4 counts 1, 2, 4 and keeps only "ab".
                if (nLength < length)
                {
                    sb.Append(stringChar[i]);
                }
                else
                {
                    break;
                }


            }
            if (sb.ToString() != stringToSub)
            {
                sb.Append("");
            }

            return sb.ToString();
        }
        /// <summary>
        /// 截取指定字节长度的字符串
        /// </summary> 
        /// <param name="strText">源字符串</param> 
        /// <param name="count">字节长度 2个英文为一个</param> 
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetFirstStringExEx(this string strText, int count)
        {
            double length = 0;
            // Strings with no more chars than count are returned without weighing; this check
            // counts chars, not weights.
            if (strText.Length <= count)
            {
                return strText;
            }
            // Matches a single char in the CJK range; with the anchors, the test applies to the
            // whole one-char string.
            Regex regex1 = new Regex("^[\u4e00-\u9fa5]{0,}$");
            int i = 0;
            foreach (char c in strText)
            {
                i++;
                // Weights are 0.75 for uppercase A to Z, 0.5 for any other char with code up to
                // 255, 1.0 for CJK, and 0 for anything else; i counts the chars visited, including
                // the one that reached the limit.
                if ((c >= 65) && (c <= 90))
                {
                    length += 0.75d;
                }
                if (((c >= 0) && (c < 65)) || ((c > 90) && (c <= 255)))
                {
                    length += 0.5d;
                }
                if (regex1.IsMatch(c.ToString()))
                {
                    length += 1.0d;
                }
                if (length >= count)
                {
                    break;
                }
            }

            // Substring(0, i - 1) drops the char that made the total reach count; for example,
            // "ABCDEF" with count 3 reaches 3.0 at the fourth char, so "ABC" is returned.
            if (length >= count)
            {
                return strText.Substring(0, i - 1);
            }
            else
            {
                // Every char was weighed without the total reaching count; for example, lowercase
                // text adds only 0.5 per char.
                return strText;
            }
        } 
    }
}
